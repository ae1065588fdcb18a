/*
 * Tracks, for each catalog image, a submission status per stock platform and turns it into panel
 * state for display. The read paths and the write path all map a file path into the open catalog
 * in the same way. The full path must lie under the catalog folder; it is converted to a
 * forward-slash relative path and looked up through the catalog service to get a file id. Statuses
 * are rows in the catalog's own database, keyed by file id and stock platform id. A platform
 * without a row reads as "not_uploaded", and setting that status deletes the row.
 */
using Microsoft.Extensions.Logging;
using SytaRio.Core.Constants;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Repositories;

namespace SytaRio.Services;

/// <summary>
/// Apart from its injected services it holds no state; each call reads the current catalog from the
/// catalog service, so results follow whichever catalog is open at call time.
/// </summary>
public sealed class ImageStockService : IImageStockService
{
    private readonly ICatalogService _catalogService;
    private readonly IStockLibraryService _stockLibraryService;
    private readonly ImageStockStateRepository _imageStockStateRepository;
    private readonly ILogger<ImageStockService> _logger;
    private readonly ILocalizationService _localization;

    public ImageStockService(
        ICatalogService catalogService,
        IStockLibraryService stockLibraryService,
        ImageStockStateRepository imageStockStateRepository,
        ILogger<ImageStockService> logger,
        ILocalizationService localizationService)
    {
        _catalogService = catalogService;
        _stockLibraryService = stockLibraryService;
        _imageStockStateRepository = imageStockStateRepository;
        _logger = logger;
        _localization = localizationService;
    }

    /// <summary>
    /// Shorthands for localized strings by key; the second form fills format arguments, used here
    /// to put the file name into the summary.
    /// </summary>
    private string L(string key) => _localization.GetString(key);
    private string L(string key, params object[] args) => _localization.GetString(key, args);

    /// <summary>
    /// Resolves the path to a catalog file, then builds one entry per stock platform from the
    /// library service, sorted by display name. Any resolution failure (blank path, no catalog,
    /// outside the catalog, not yet indexed) comes back as a panel state with that failure's texts
    /// and no entries, not as an exception.
    /// </summary>
    public async Task<ImageStockPanelState> GetImageStockStateAsync(string filePath, CancellationToken ct = default)
    {
        var resolution = await ResolveFileAsync(filePath, ct);
        // A pending-index result carries CatalogState but no File, so both are checked along with
        // Success.
        if (!resolution.Success || resolution.CatalogState is null || resolution.File is null)
        {
            return new ImageStockPanelState
            {
                FilePath = filePath,
                HasIndexedCatalogEntry = false,
                StatusText = resolution.StatusText,
                SummaryText = resolution.SummaryText
            };
        }

        var stocks = await _stockLibraryService.GetStockPlatformsAsync(false, ct);
        var states = await _imageStockStateRepository.GetStatesAsync(resolution.CatalogState.DatabasePath, resolution.File.FileId, ct);
        // ToDictionary throws on duplicate keys, so this relies on at most one state row per stock
        // platform for the file.
        var statesByStockId = states.ToDictionary(state => state.StockPlatformId);
        var entries = stocks
            .OrderBy(stock => stock.EffectiveDisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(stock =>
            {
                // A platform with no stored row reads as "not_uploaded"; stored codes go through
                // Normalize, the same step SetStockStatusAsync applies before writing.
                var statusCode = statesByStockId.TryGetValue(stock.StockPlatformId, out var stateRecord)
                    ? StockStatusCodes.Normalize(stateRecord.StatusCode)
                    : "not_uploaded";
                return new ImageStockEntryView
                {
                    StockPlatformId = stock.StockPlatformId,
                    StockName = stock.EffectiveDisplayName,
                    StatusCode = statusCode,
                    StatusText = StockStatusCodes.GetDisplayText(statusCode)
                };
            })
            .ToList();

        return new ImageStockPanelState
        {
            FilePath = resolution.NormalizedFullPath ?? filePath,
            HasIndexedCatalogEntry = true,
            StatusText = L("ImageStockService_Status_StockStatuses"),
            SummaryText = entries.Count == 0
                ? L("ImageStockService_Summary_NoStockPlatforms")
                : L("ImageStockService_Summary_ManageForFileFormat", Path.GetFileName(resolution.NormalizedFullPath ?? filePath)),
            Entries = entries
        };
    }

    /// <summary>
    /// Builds per-path panel states like GetImageStockStateAsync, but with one catalog lookup and
    /// one state query for the whole batch. The output has one state per input, in input order,
    /// duplicates and blank paths included.
    /// </summary>
    public async Task<IReadOnlyList<ImageStockPanelState>> GetImageStockStatesBatchAsync(
        IReadOnlyList<string> filePaths,
        CancellationToken ct = default)
    {
        var current = _catalogService.Current;
        // With no usable catalog, every input, blank or not, gets the catalog-unavailable state;
        // the blank-path handling below is never reached.
        if (current is null || string.IsNullOrWhiteSpace(current.FolderPath) || string.IsNullOrWhiteSpace(current.DatabasePath))
        {
            return filePaths.Select(path => new ImageStockPanelState
            {
                FilePath = path,
                HasIndexedCatalogEntry = false,
                StatusText = L("ImageStockService_Status_CatalogUnavailable"),
                SummaryText = L("ImageStockService_Summary_OpenCatalogFirst")
            }).ToList();
        }

        // Trailing separators are trimmed so the prefix test can append exactly one: root
        // "C:\Photos\" becomes "C:\Photos", and files must then start with "C:\Photos\".
        var catalogRootFull = Path.GetFullPath(current.FolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var validPaths = new List<(string NormalizedFullPath, string RelativePath)>();
        // Keyed case-insensitively by normalized full path, so inputs that differ only in case or
        // relative form share one result; GetBatchResult looks entries up by the same key.
        var results = new Dictionary<string, ImageStockPanelState>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in filePaths)
        {
            // Blank paths get no entry here; GetBatchResult builds their no-image state at the
            // end.
            if (string.IsNullOrWhiteSpace(path))
                continue;

            var normalizedFullPath = Path.GetFullPath(path);
            // Appending the separator stops a sibling such as "C:\Photos2\a.jpg" from matching
            // root "C:\Photos"; the second test accepts the root folder itself.
            if (normalizedFullPath.StartsWith(catalogRootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedFullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), catalogRootFull, StringComparison.OrdinalIgnoreCase))
            {
                // Root "C:\Photos" and file "C:\Photos\trips\a.jpg" give "trips/a.jpg"; for the
                // root itself GetRelativePath returns ".".
                var relativePath = Path.GetRelativePath(current.FolderPath, normalizedFullPath)
                    .Trim()
                    .Replace('\\', '/');
                validPaths.Add((normalizedFullPath, relativePath));
            }
            else
            {
                // Outside-catalog results keep the caller's original string as FilePath, while
                // indexed and pending results below use the normalized full path.
                results[normalizedFullPath] = new ImageStockPanelState
                {
                    FilePath = path,
                    HasIndexedCatalogEntry = false,
                    StatusText = L("ImageStockService_Status_OutsideCurrentCatalog"),
                    SummaryText = L("ImageStockService_Summary_OutsideCurrentCatalog")
                };
            }
        }

        // Every remaining input is blank or already has an outside-catalog result, so the catalog
        // and repository calls are skipped.
        if (validPaths.Count == 0)
            return filePaths.Select(p => GetBatchResult(results, p)).ToList();

        var relativePaths = validPaths.Select(p => p.RelativePath).ToList();
        
        // Fetch files by relative paths
        var files = await _catalogService.GetFilesByRelativePathsAsync(relativePaths, ct);
        // The case-insensitive match lets an input whose casing differs from the returned relative
        // path still find its file.
        var filesByRelativePath = files.ToDictionary(f => f.RelativePath, f => f, StringComparer.OrdinalIgnoreCase);

        // Get stocks and states
        var stocks = await _stockLibraryService.GetStockPlatformsAsync(false, ct);
        var fileIds = files.Select(f => f.FileId).ToList();
        var allStates = await _imageStockStateRepository.GetStatesBatchAsync(current.DatabasePath, fileIds, ct);
        
        var statesByFileId = allStates
            .GroupBy(s => s.FileId)
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var (normalizedFullPath, relativePath) in validPaths)
        {
            if (filesByRelativePath.TryGetValue(relativePath, out var file))
            {
                // An empty list makes every platform fall back to "not_uploaded" for a file with
                // no stored rows.
                var fileStates = statesByFileId.TryGetValue(file.FileId, out var states) ? states : new List<ImageStockStateRecord>();
                var fileStatesByStockId = fileStates.ToDictionary(st => st.StockPlatformId);

                // Same entry construction as GetImageStockStateAsync; a change to status
                // defaulting or ordering has to be made in both places.
                var entries = stocks
                    .OrderBy(stock => stock.EffectiveDisplayName, StringComparer.OrdinalIgnoreCase)
                    .Select(stock =>
                    {
                        var statusCode = fileStatesByStockId.TryGetValue(stock.StockPlatformId, out var stateRecord)
                            ? StockStatusCodes.Normalize(stateRecord.StatusCode)
                            : "not_uploaded";
                        return new ImageStockEntryView
                        {
                            StockPlatformId = stock.StockPlatformId,
                            StockName = stock.EffectiveDisplayName,
                            StatusCode = statusCode,
                            StatusText = StockStatusCodes.GetDisplayText(statusCode)
                        };
                    })
                    .ToList();

                results[normalizedFullPath] = new ImageStockPanelState
                {
                    FilePath = normalizedFullPath,
                    HasIndexedCatalogEntry = true,
                    StatusText = L("ImageStockService_Status_StockStatuses"),
                    SummaryText = entries.Count == 0
                        ? L("ImageStockService_Summary_NoStockPlatforms")
                        : L("ImageStockService_Summary_ManageForFileFormat", Path.GetFileName(normalizedFullPath)),
                    Entries = entries
                };
            }
            else
            {
                 // The path is inside the catalog folder but the catalog returned no file for it,
                 // so it is reported as pending indexing rather than as an error.
                 results[normalizedFullPath] = new ImageStockPanelState
                {
                    FilePath = normalizedFullPath,
                    HasIndexedCatalogEntry = false,
                    StatusText = L("ImageStockService_Status_PendingIndex"),
                    SummaryText = L("ImageStockService_Summary_PendingIndex")
                };
            }
        }

        return filePaths.Select(p => GetBatchResult(results, p)).ToList();
    }

    /// <summary>
    /// Maps each input back to its result by recomputing the same full-path key. Each non-blank
    /// input got an entry above (outside the catalog, indexed or pending), so the indexer lookup
    /// finds it.
    /// </summary>
    private ImageStockPanelState GetBatchResult(Dictionary<string, ImageStockPanelState> results, string path) =>
        string.IsNullOrWhiteSpace(path)
            ? new ImageStockPanelState
            {
                FilePath = path,
                HasIndexedCatalogEntry = false,
                StatusText = L("ImageStockService_Status_NoImageSelected"),
                SummaryText = L("ImageStockService_Summary_SelectSingleImage")
            }
            : results[Path.GetFullPath(path)];

    /// <summary>
    /// Throws instead of returning a panel state when the path does not resolve to an indexed
    /// catalog file, because there is no file id to attach a status to.
    /// </summary>
    public async Task SetStockStatusAsync(string filePath, Guid stockPlatformId, string statusCode, CancellationToken ct = default)
    {
        var resolution = await ResolveFileAsync(filePath, ct);
        if (!resolution.Success || resolution.CatalogState is null || resolution.File is null)
            throw new InvalidOperationException(L("ImageStockService_Error_IndexedCatalogRequired"));

        var normalizedStatusCode = StockStatusCodes.Normalize(statusCode);
        // "not_uploaded" is stored as the absence of a row, which matches how the read paths
        // default a missing platform.
        if (string.Equals(normalizedStatusCode, "not_uploaded", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("[Stock] Deleting status for {FilePath}, Stock {StockPlatformId}", filePath, stockPlatformId);
            await _imageStockStateRepository.DeleteAsync(resolution.CatalogState.DatabasePath, resolution.File.FileId, stockPlatformId, ct);
            return;
        }

        _logger.LogInformation("[Stock] Setting status to {Status} for {FilePath}, Stock {StockPlatformId}", normalizedStatusCode, filePath, stockPlatformId);
        // CreatedUtc and UpdatedUtc start equal and every call makes a new ImageStockStateId; how
        // an existing row for the same file and platform is treated is up to UpsertAsync.
        var now = DateTime.UtcNow;
        await _imageStockStateRepository.UpsertAsync(
            resolution.CatalogState.DatabasePath,
            new ImageStockStateRecord
            {
                ImageStockStateId = Guid.NewGuid(),
                FileId = resolution.File.FileId,
                StockPlatformId = stockPlatformId,
                StatusCode = normalizedStatusCode,
                CreatedUtc = now,
                UpdatedUtc = now
            },
            ct);
    }

    /// <summary>
    /// Checks run from cheapest to costliest: blank input, catalog availability, folder
    /// containment, and only then the catalog lookup. Each failure returns its own localized status
    /// and summary.
    /// </summary>
    private async Task<FileResolutionResult> ResolveFileAsync(string filePath, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return new FileResolutionResult
            {
                Success = false,
                StatusText = L("ImageStockService_Status_NoImageSelected"),
                SummaryText = L("ImageStockService_Summary_SelectSingleImage")
            };
        }

        var current = _catalogService.Current;
        if (current is null || string.IsNullOrWhiteSpace(current.FolderPath) || string.IsNullOrWhiteSpace(current.DatabasePath))
        {
            return new FileResolutionResult
            {
                Success = false,
                StatusText = L("ImageStockService_Status_CatalogUnavailable"),
                SummaryText = L("ImageStockService_Summary_OpenCatalogFirst")
            };
        }

        // Same containment test as the batch method; the separator after the trimmed root keeps
        // sibling folders with a shared prefix out.
        var normalizedFullPath = Path.GetFullPath(filePath);
        var catalogRootFull = Path.GetFullPath(current.FolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!normalizedFullPath.StartsWith(catalogRootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(normalizedFullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), catalogRootFull, StringComparison.OrdinalIgnoreCase))
        {
            return new FileResolutionResult
            {
                Success = false,
                StatusText = L("ImageStockService_Status_OutsideCurrentCatalog"),
                SummaryText = L("ImageStockService_Summary_OutsideCurrentCatalog")
            };
        }

        var relativePath = Path.GetRelativePath(current.FolderPath, normalizedFullPath)
            .Trim()
            .Replace('\\', '/');
        // Uses the batch lookup with a one-element list; the first match, if any, is the file.
        var files = await _catalogService.GetFilesByRelativePathsAsync([relativePath], ct);
        var file = files.FirstOrDefault();
        if (file is null)
        {
            return new FileResolutionResult
            {
                Success = false,
                CatalogState = current,
                NormalizedFullPath = normalizedFullPath,
                StatusText = L("ImageStockService_Status_PendingIndex"),
                SummaryText = L("ImageStockService_Summary_PendingIndex")
            };
        }

        return new FileResolutionResult
        {
            Success = true,
            CatalogState = current,
            File = file,
            NormalizedFullPath = normalizedFullPath,
            StatusText = "Stock statuses",
            SummaryText = "Manage stock submission states for " + Path.GetFileName(normalizedFullPath) + "."
        };
    }

    /// <summary>
    /// Result of ResolveFileAsync: File and CatalogState are usable only when Success is true, and
    /// the text fields are what a failed lookup shows.
    /// </summary>
    private sealed class FileResolutionResult
    {
        public bool Success { get; init; }

        public string StatusText { get; init; } = string.Empty;

        public string SummaryText { get; init; } = string.Empty;

        public CatalogState? CatalogState { get; init; }

        public CatalogFile? File { get; init; }

        public string? NormalizedFullPath { get; init; }
    }
}
