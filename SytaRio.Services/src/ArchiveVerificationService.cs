using Dapper;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Confirms that the archive still holds what was recorded about it, and names what has changed since - which happens
/// legitimately outside SytaRio, from a copy, a transfer, a restore, or bit rot. Every difference left on the table
/// is yours to judge; nothing here writes a file or moves one.
/// </summary>
public sealed class ArchiveVerificationService : IArchiveVerificationService
{
    private readonly IFileHashService _fileHashService;
    private readonly ILogger<ArchiveVerificationService> _logger;

    public ArchiveVerificationService(
        IFileHashService fileHashService,
        ILogger<ArchiveVerificationService> logger)
    {
        _fileHashService = fileHashService;
        _logger = logger;
    }

    /// <summary>
    /// Walks every catalogued file in relative-path order. Each file lands in exactly one bucket:
    /// not yet hashed, missing, unreadable, intact, or one divergent finding. So FilesChecked
    /// equals Intact + NotYetHashed + the number of findings.
    /// </summary>
    public async Task<ArchiveVerificationReport> VerifyAsync(
        string catalogFolderPath,
        IProgress<ArchiveVerificationProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);

        var databasePath = CatalogStoragePathResolver.ResolveDatabasePath(catalogFolderPath, createIfMissing: false);
        // With no catalogue database there is no reference to compare against. The result is an
        // empty report rather than an error, and no database is created, because createIfMissing
        // is false.
        if (!StorageAvailabilityHelper.FileExistsSafe(databasePath))
        {
            return new ArchiveVerificationReport
            {
                CatalogFolderPath = catalogFolderPath,
                FilesChecked = 0,
                Intact = 0,
                NotYetHashed = 0,
                Findings = Array.Empty<ArchiveVerificationFinding>()
            };
        }

        var rows = await LoadRowsAsync(databasePath, ct).ConfigureAwait(false);
        var findings = new List<ArchiveVerificationFinding>();
        var intact = 0;
        var notYetHashed = 0;
        var checkedCount = 0;

        foreach (var row in rows)
        {
            ct.ThrowIfCancellationRequested();

            // Catalogue paths are stored with forward slashes. They are converted to the platform
            // separator before being joined to the catalogue folder.
            var filePath = Path.Combine(catalogFolderPath,
                row.RelativePath.Replace('/', Path.DirectorySeparatorChar));

            checkedCount++;
            // Progress is reported before any skip, so the count reaches rows.Count even when
            // files are skipped. For example, 3 of 10 means the third file is being examined now.
            progress?.Report(new ArchiveVerificationProgress(checkedCount, rows.Count, row.RelativePath));

            // A row with no content hash has no reference yet. It is counted apart and never
            // reported as changed or missing, even if the file is gone.
            if (string.IsNullOrWhiteSpace(row.ContentSha256))
            {
                notYetHashed++;
                continue;
            }

            if (!StorageAvailabilityHelper.FileExistsSafe(filePath))
            {
                findings.Add(Finding(row, ArchiveVerificationFindingKind.Missing));
                continue;
            }

            var currentHash = await _fileHashService.ComputeContentHashAsync(filePath, ct).ConfigureAwait(false);
            // A null hash means the file exists but could not be read. That is reported as
            // Unreadable, not Changed, because no content was compared.
            if (currentHash is null)
            {
                findings.Add(Finding(row, ArchiveVerificationFindingKind.Unreadable));
                continue;
            }

            // Hashes are compared case-insensitively, so upper- and lower-case hex spellings of
            // the same digest still count as intact.
            if (string.Equals(currentHash, row.ContentSha256, StringComparison.OrdinalIgnoreCase))
            {
                intact++;
                continue;
            }

            // Only a real content mismatch reaches here. The newly observed content hash is
            // attached so the finding shows what is on disk now.
            findings.Add(Finding(row, await ClassifyDivergenceAsync(row, filePath, ct).ConfigureAwait(false), currentHash));
        }

        return new ArchiveVerificationReport
        {
            CatalogFolderPath = catalogFolderPath,
            FilesChecked = checkedCount,
            Intact = intact,
            NotYetHashed = notYetHashed,
            Findings = findings
        };
    }

    /// <summary>
    /// Separates a rewrite of the pixels from a change the file format never carried.
    /// Only decodable formats carry a pixel identity, so a conclusion is drawn only between
    /// values computed the same way. The value computed here is not stored: it is of the
    /// changed file, so as a reference it would pass the change off as the normal state.
    /// </summary>
    private async Task<ArchiveVerificationFindingKind> ClassifyDivergenceAsync(
        FileRow row,
        string filePath,
        CancellationToken ct)
    {
        string? currentPixelHash;
        try
        {
            // Failing to compute a pixel hash is not fatal here. Any failure other than
            // cancellation gives the plain Changed verdict, because nothing finer can be shown.
            currentPixelHash = await _fileHashService.ComputePixelHashAsync(filePath, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "Could not compute the pixel hash while verifying '{FilePath}'.", filePath);
            return ArchiveVerificationFindingKind.Changed;
        }

        if (currentPixelHash is null)
        {
            return ArchiveVerificationFindingKind.Changed;
        }

        // With no stored pixel hash, or one produced a different way, no pixel verdict can be
        // drawn, and this run says Changed.
        if (string.IsNullOrWhiteSpace(row.PixelSha256) ||
            !FileHashService.ArePixelHashesComparable(row.PixelSha256, currentPixelHash))
        {
            return ArchiveVerificationFindingKind.Changed;
        }

        return string.Equals(currentPixelHash, row.PixelSha256, StringComparison.OrdinalIgnoreCase)
            ? ArchiveVerificationFindingKind.MetadataOnly
            : ArchiveVerificationFindingKind.PixelsChanged;
    }

    private static ArchiveVerificationFinding Finding(
        FileRow row,
        ArchiveVerificationFindingKind kind,
        string? observedSha256 = null)
        => new()
        {
            RelativePath = row.RelativePath,
            Kind = kind,
            ReferenceTakenAtUtc = ParseUtc(row.HashedAtUtc),
            ObservedSha256 = observedSha256
        };

    private static DateTime? ParseUtc(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // RoundtripKind keeps the Utc kind of an ISO timestamp such as "2020-01-01T00:00:00Z"
        // instead of converting it to local time. Text that cannot be parsed gives null rather
        // than an exception.
        return DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;
    }

    private static async Task<List<FileRow>> LoadRowsAsync(string databasePath, CancellationToken ct)
    {
        using var connection = new SqliteConnection($"Data Source={databasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        // The shared connection setup is applied here too, so this reader follows the same
        // connection settings the catalogue's writers use.
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        var rows = await connection.QueryAsync<FileRow>(new CommandDefinition(
            """
            SELECT relative_path AS RelativePath,
                   content_sha256 AS ContentSha256,
                   pixel_sha256 AS PixelSha256,
                   hashed_at_utc AS HashedAtUtc
            FROM files
            ORDER BY relative_path
            """,
            cancellationToken: ct)).ConfigureAwait(false);

        // The rows are materialised so the count is known for progress and the connection can
        // close before any hashing starts.
        return rows.ToList();
    }

    private sealed class FileRow
    {
        public string RelativePath { get; set; } = string.Empty;
        public string? ContentSha256 { get; set; }
        public string? PixelSha256 { get; set; }
        public string? HashedAtUtc { get; set; }
    }
}
