/*
 * Reads image records from the library's SQLite catalogs for duplicate search, and loads one
 * file's details on demand. ReadAsync walks every catalog, filters it by scope and exclusions,
 * opens its database read-only and pages through the files table by rowid. Usable rows become
 * DuplicateImageFile entries, and problems become issue codes rather than exceptions. Each page
 * then goes through CatalogDuplicateSignatures before it joins the result. ReadDetailsAsync
 * reopens one file's catalog, checks that the record still maps to the same existing file, and
 * adds metadata, thumbnail, release, stock, version and sidecar data, probing the schema before
 * each query.
 */
using System.Data;
using System.Globalization;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;
namespace SytaRio.Data;

public sealed partial class DuplicateImageCatalogReader : IDuplicateImageCatalogReader
{
    /// <summary>
    /// Path comparer for de-duplication and equality: case-insensitive on Windows and ordinal
    /// elsewhere.
    /// </summary>
    private static readonly StringComparer Paths = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    /// <summary>
    /// Rows fetched per query; a page shorter than this ends the paging loop for a catalog.
    /// </summary>
    private const int PageSize = 256;
    private ILibraryService library;
    private IThumbnailService? thumbnails;
    private IStoragePathCanonicalizer? pathCanonicalizer;
    /// <summary>
    /// Both optional services may be null; without thumbnails, ReadDetailsAsync leaves
    /// ThumbnailPath null.
    /// </summary>
    public DuplicateImageCatalogReader(ILibraryService library, IThumbnailService? thumbnails = null, IStoragePathCanonicalizer? pathCanonicalizer = null) { this.library = library; this.thumbnails = thumbnails; this.pathCanonicalizer = pathCanonicalizer; }
    public async Task<DuplicateImageCatalogSnapshot> ReadAsync(DuplicateImageSearchRequest request, CancellationToken ct = default)
    {
        var files = new List<DuplicateImageFile>(); var issues = new List<DuplicateImageSearchIssue>(); var seen = new HashSet<string>(Paths); int read = 0; var exclusions = new DuplicateImageResourceExclusions(request.ExcludedResourcePaths, pathCanonicalizer, request.IncludedResourcePaths);
        // Outside AllCatalogs scope a folder is required; if it can't be normalized, the snapshot
        // holds only an invalid-path issue and no catalog is opened.
        string? scope = request.Scope == DuplicateImageSearchScope.AllCatalogs ? null : Full(request.FolderPath); if (request.Scope != DuplicateImageSearchScope.AllCatalogs && scope is null) return new() { Issues = [new(request.FolderPath ?? string.Empty, "invalid-path")] };
        foreach (var catalog in await library.GetCatalogsAsync(ct).ConfigureAwait(false))
        {
            // Cancellation is checked once per catalog here, and the database calls below also
            // take the token.
            ct.ThrowIfCancellationRequested(); string? root = Full(catalog.FolderPath);
            if (root is null || CatalogStoragePathResolver.IsManagedSidecarPath(root)) continue;
            // CurrentFolder needs root equal to scope, while CurrentFolderAndSubFolders also
            // accepts roots beneath it; for example, scope C:\Photos accepts C:\Photos\2020 but
            // not C:\PhotosOld.
            if (scope is not null && !Paths.Equals(root, scope) && !(request.Scope == DuplicateImageSearchScope.CurrentFolderAndSubFolders && IsBelow(scope, root))) continue;
            if (exclusions.ExcludesSubtreeNormalized(root)) continue;
            // Catalogs that share a database path are read once, because the first Add claims the
            // path and later ones are skipped.
            string? db = Full(catalog.DbPath); if (db is null || !seen.Add(db)) continue;
            // A missing database is reported as catalog-unavailable and does not count toward
            // CatalogsRead.
            if (!File.Exists(db)) { issues.Add(new(db, "catalog-unavailable")); continue; }
            try
            {
                await using var connection = await OpenReadOnlyAsync(db, ct).ConfigureAwait(false);
                var columns = await ColumnsAsync(connection, "files", ct).ConfigureAwait(false);
                // Both key columns are required; without them the catalog is reported and skipped.
                if (!columns.Contains("file_id") || !columns.Contains("relative_path")) { issues.Add(new(db, "catalog-schema")); continue; }
                // Only the columns this table actually has are selected, so older schemas don't
                // fail the query; the row loop indexes relative_path and file_id directly, so it
                // relies on RevisionColumns naming them.
                string[] selected = CatalogDuplicateSignatures.RevisionColumns.Concat(["content_sha256", "pixel_sha256", "hashed_at_utc"]).Where(columns.Contains).ToArray();
                // One deferred transaction covers every page query and the signature reads that
                // use this connection.
                using var transaction = connection.BeginTransaction(true);
                var signatureColumns = await CatalogDuplicateSignatures.AvailableAsync(connection, transaction, ct).ConfigureAwait(false);
                // Keyset paging starts below any rowid and advances to the last rowid read, so
                // each page continues where the previous one stopped.
                long after = long.MinValue;
                while (true)
                {
                    await using var command = connection.CreateCommand(); command.Transaction = transaction;
                    command.CommandText = $"SELECT rowid, {string.Join(',', selected.Select(Quote))} FROM files WHERE rowid > $after ORDER BY rowid LIMIT $limit";
                    command.Parameters.AddWithValue("$after", after); command.Parameters.AddWithValue("$limit", PageSize);
                    // count includes rows skipped in the loop, so paging stops on the number of
                    // rows read, not files kept. Rows whose path won't resolve add invalid-path,
                    // and a bad GUID adds catalog-schema. Sidecar, excluded, non-previewable and
                    // video paths are dropped silently. A missing size becomes -1 and an
                    // unparseable modified time becomes DateTime.MinValue, with the current values
                    // seeded from the indexed ones.
                    int count = 0; var page = new List<DuplicateImageFile>(); await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    while (await reader.ReadAsync(ct).ConfigureAwait(false)) { count++; after = reader.GetInt64(0); var values = new Dictionary<string,string?>(StringComparer.OrdinalIgnoreCase); for (int i=0;i<selected.Length;i++) values[selected[i]] = reader.IsDBNull(i + 1) ? null : Convert.ToString(reader.GetValue(i + 1), CultureInfo.InvariantCulture); string relative = values["relative_path"]!; if (!TryResolvePath(root, relative, out string path)) { issues.Add(new(relative ?? db, "invalid-path")); continue; } if (CatalogStoragePathResolver.IsManagedSidecarPath(path) || exclusions.ContainsNormalized(path) || !MediaFileSupport.IsPreviewableImagePath(path) || MediaFileSupport.IsVideoPath(path)) continue; if (!Guid.TryParse(values["file_id"], out var id)) { issues.Add(new(path, "catalog-schema")); continue; } long size = long.TryParse(values.GetValueOrDefault("size"), out long n) ? n : -1; var utc = Utc(values.GetValueOrDefault("modified")); var indexedModified = utc ?? DateTime.MinValue; page.Add(new(){CatalogId=catalog.CatalogId, CatalogFolderPath=root, CatalogDatabasePath=db, FileId=id, RelativePath=relative!, FullPath=path, CatalogRevision=CatalogDuplicateSignatures.Revision(after, values), PreviousSignatures=CatalogDuplicateSignatures.LegacyBaseline(size, indexedModified, values.GetValueOrDefault("content_sha256"), values.GetValueOrDefault("hashed_at_utc")), CachedSignatures=CatalogDuplicateSignatures.LegacyReusable(size, indexedModified, values), IndexedSize=size, IndexedModifiedUtc=indexedModified, Size=size, ModifiedUtc=indexedModified });
                    }
                    // The page's files are returned by ReadPageAsync, and those results, not the
                    // raw page, are what is collected.
                    files.AddRange(await CatalogDuplicateSignatures.ReadPageAsync(connection, transaction, page, signatureColumns.Item1, signatureColumns.Item2, signatureColumns.Item3, ct).ConfigureAwait(false));
                    // Example: 600 rows give pages of 256, 256 and 88, and the third page ends the
                    // loop.
                    if (count < PageSize) break;
                }
                // Counts only catalogs paged to the end; a SQLite or file error instead adds
                // catalog-unavailable, and the loop moves on to the next catalog.
                read++;
            } catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException) { issues.Add(new(db, "catalog-unavailable")); }
        }
        return new(){Files=files,Issues=issues,CatalogsRead=read};
    }
    /// <summary>
    /// Saving is passed straight to CatalogDuplicateSignatures with no checks here.
    /// </summary>
    public Task<bool> SaveSignaturesAsync(DuplicateImageFile file, DuplicateImageSignatures signatures, CancellationToken ct = default) => CatalogDuplicateSignatures.SaveAsync(file, signatures, ct);
    public async Task<DuplicateImageFile?> ReadDetailsAsync(DuplicateImageFile file, CancellationToken ct = default)
    {
        // Returns null if the catalog folder plus relative path no longer resolves to the stored
        // FullPath, or if the file is gone.
        if (!TryResolvePath(file.CatalogFolderPath, file.RelativePath, out var expected) || !Paths.Equals(expected, Full(file.FullPath)) || !File.Exists(expected)) return null;
        try
        {
            await using var connection = await OpenReadOnlyAsync(file.CatalogDatabasePath, ct).ConfigureAwait(false);
            var columns = await ColumnsAsync(connection, "files", ct).ConfigureAwait(false);
            if (!columns.Contains("file_id") || !columns.Contains("relative_path")) return null;
            // Only the optional metadata columns present in this catalog are read; the rest stay
            // absent from values.
            var selected = new[] { "thumbnail_guid", "exif_json", "iptc_json", "app_metadata_json", "ai_metadata" }.Where(columns.Contains).ToArray();
            var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            await using (var command = connection.CreateCommand())
            {
                // file_id is matched case-insensitively because GUID text casing can differ, while
                // relative_path must match byte for byte.
                command.CommandText = "SELECT file_id" + (selected.Length == 0 ? string.Empty : "," + string.Join(',', selected.Select(Quote))) + " FROM files WHERE file_id=$id COLLATE NOCASE AND relative_path=$path COLLATE BINARY";
                command.Parameters.AddWithValue("$id", file.FileId.ToString()); command.Parameters.AddWithValue("$path", file.RelativePath);
                await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false); if (!await reader.ReadAsync(ct).ConfigureAwait(false)) return null;
                for (int i = 0; i < selected.Length; i++) values[selected[i]] = reader.IsDBNull(i + 1) ? null : reader.GetValue(i + 1).ToString();
            }
            var fields = ReadFields(values.GetValueOrDefault("exif_json"), values.GetValueOrDefault("iptc_json"), values.GetValueOrDefault("app_metadata_json"));
            // Any thumbnail lookup failure is swallowed and leaves the thumbnail null.
            string? thumbnail = null; string? guid = values.GetValueOrDefault("thumbnail_guid"); if (!string.IsNullOrEmpty(guid) && thumbnails != null) { try { thumbnail = thumbnails.TryGetExistingThumbnailPathByGuid(guid, file.CatalogFolderPath); } catch {} }
            // Each property takes the first non-blank tag in the listed order. HasAiDraft is null
            // when the column is absent, and false when the value is blank or the literal text
            // null.
            var result = file with { ThumbnailPath = thumbnail, Width = Number(fields, "PixelXDimension", "ExifImageWidth", "ImageWidth", "Width"), Height = Number(fields, "PixelYDimension", "ExifImageHeight", "ImageHeight", "Height"), BitDepth = Number(fields, "BitsPerSample", "BitDepth", "BitsPerChannel"), DateTaken = Value(fields, "DateTimeOriginal", "CreatedDateTime", "DateTaken", "CreateDate"), Camera = Value(fields, "Model", "CameraModel"), Lens = Value(fields, "LensModel", "Lens"), Title = Value(fields, "Name", "Title", "ObjectName", "XPTitle", "Headline"), Description = Value(fields, "Caption", "Description", "CaptionAbstract", "Caption-Abstract", "ImageDescription"), Keywords = Keywords(Value(fields, "Keywords", "Subject", "XPKeywords")), Rating = Value(fields, "Rating"), ColorLabel = Value(fields, "Label", "ColorLabel"), HasAiDraft = columns.Contains("ai_metadata") ? !string.IsNullOrWhiteSpace(values.GetValueOrDefault("ai_metadata")) && values["ai_metadata"] != "null" : null };
            // Only sidecar candidates that exist on disk are listed.
            result = result with { ReleaseLinkCount = await ReadReleaseCountAsync(connection, file.FileId, ct).ConfigureAwait(false), VersionCount = await ReadVersionCountAsync(file.CatalogDatabasePath, file.RelativePath, ct).ConfigureAwait(false), StockStatus = await ReadStockAsync(connection, file.FileId, ct).ConfigureAwait(false), SidecarPaths = [.. SidecarPaths.AllFor(expected).Where(sidecar => File.Exists(sidecar.Path)).Select(sidecar => sidecar.Path)] };
            return result;
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// Appending the separator stops sibling folders that share a prefix from matching; an equal
    /// path is not below, since callers check equality separately.
    /// </summary>
    private static bool IsBelow(string root, string path) { string prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar; return path.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal); }
    /// <summary>
    /// Returns null for blank or rejected paths, and trims the trailing separator so C:\Photos\ and
    /// C:\Photos compare equal.
    /// </summary>
    private static string? Full(string? path) { try { return string.IsNullOrWhiteSpace(path) ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); } catch { return null; } }
    /// <summary>
    /// Quotes a SQLite identifier by doubling inner quotes, for example a"b becomes "a""b".
    /// </summary>
    private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Opens read-only without pooling and disposes the connection if opening fails, so the caller
    /// owns only a successfully opened connection.
    /// </summary>
    private static async Task<SqliteConnection> OpenReadOnlyAsync(string path, CancellationToken ct) { var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()); try { await connection.OpenAsync(ct).ConfigureAwait(false); return connection; } catch { await connection.DisposeAsync(); throw; } }
    /// <summary>
    /// Column 1 of table_info is the column name; a missing table yields no rows, so callers'
    /// Contains checks fail instead of throwing.
    /// </summary>
    private static async Task<HashSet<string>> ColumnsAsync(SqliteConnection connection, string table, CancellationToken ct) { var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase); await using var command = connection.CreateCommand(); command.CommandText = "PRAGMA table_info(" + Quote(table) + ")"; await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false); while (await reader.ReadAsync(ct).ConfigureAwait(false)) columns.Add(reader.GetString(1)); return columns; }
    /// <summary>
    /// Null when none of the three tables has file_id; otherwise sums matches across those that do,
    /// skipping soft-deleted rows where is_deleted exists.
    /// </summary>
    private static async Task<int?> ReadReleaseCountAsync(SqliteConnection connection, Guid fileId, CancellationToken ct) { int? result = null; foreach (var table in new[] { "release_image_person_links", "release_image_property_links", "release_assignment_images" }) { var columns = await ColumnsAsync(connection, table, ct).ConfigureAwait(false); if (!columns.Contains("file_id")) continue; result ??= 0; await using var command = connection.CreateCommand(); command.CommandText = "SELECT COUNT(*) FROM " + Quote(table) + " WHERE file_id=$id COLLATE NOCASE" + (columns.Contains("is_deleted") ? " AND is_deleted=0" : ""); command.Parameters.AddWithValue("$id", fileId.ToString()); result += Convert.ToInt32(await command.ExecuteScalarAsync(ct).ConfigureAwait(false)); } return result; }
    /// <summary>
    /// Returns the distinct status codes joined by commas; with no matching rows group_concat
    /// yields NULL, which becomes null here.
    /// </summary>
    private static async Task<string?> ReadStockAsync(SqliteConnection connection, Guid fileId, CancellationToken ct) { var columns = await ColumnsAsync(connection, "image_stock_states", ct).ConfigureAwait(false); if (!columns.Contains("file_id") || !columns.Contains("status_code")) return null; await using var command = connection.CreateCommand(); command.CommandText = "SELECT group_concat(DISTINCT status_code) FROM image_stock_states WHERE file_id=$id COLLATE NOCASE"; command.Parameters.AddWithValue("$id", fileId.ToString()); return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) as string; }
    /// <summary>
    /// Looks for versions.db beside the catalog database and counts only retained versions when
    /// that column exists; any read failure gives null.
    /// </summary>
    private static async Task<int?> ReadVersionCountAsync(string database, string relative, CancellationToken ct) { var path = Path.Combine(Path.GetDirectoryName(database)!, "versions.db"); if (!File.Exists(path)) return null; try { await using var connection = await OpenReadOnlyAsync(path, ct).ConfigureAwait(false); var columns = await ColumnsAsync(connection, "file_versions", ct).ConfigureAwait(false); if (!columns.Contains("relative_path")) return null; await using var command = connection.CreateCommand(); command.CommandText = "SELECT COUNT(*) FROM file_versions WHERE relative_path=$path COLLATE BINARY" + (columns.Contains("is_retained") ? " AND is_retained=1" : ""); command.Parameters.AddWithValue("$path", relative); return Convert.ToInt32(await command.ExecuteScalarAsync(ct).ConfigureAwait(false)); } catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException) { return null; } }
    /// <summary>
    /// Each document must be a JSON array of objects holding TagKey and Value; malformed documents
    /// are skipped. A value is stored under its full key and its last ':' or '.' segment, so
    /// Exif:PixelXDimension is also stored as PixelXDimension. Later documents overwrite earlier
    /// ones, so app metadata wins over IPTC over EXIF.
    /// </summary>
    private static Dictionary<string,string?> ReadFields(params string?[] documents) { var values=new Dictionary<string,string?>(StringComparer.OrdinalIgnoreCase); foreach(var document in documents) { if(string.IsNullOrWhiteSpace(document)) continue; try { using var parsed=JsonDocument.Parse(document); if(parsed.RootElement.ValueKind!=JsonValueKind.Array) continue; foreach(var item in parsed.RootElement.EnumerateArray()) if(item.ValueKind==JsonValueKind.Object&&item.TryGetProperty("TagKey",out var key)&&item.TryGetProperty("Value",out var value)&&key.ValueKind==JsonValueKind.String){string? text=key.GetString(); if(!string.IsNullOrEmpty(text)){values[text]=value.ToString();values[text.Split([':','.']).Last()]=value.ToString();}} } catch(JsonException){} } return values; }
    /// <summary>
    /// Null when every candidate is missing or blank.
    /// </summary>
    private static string? Value(Dictionary<string,string?> fields,params string[] names)=>names.Select(name=>fields.GetValueOrDefault(name)).FirstOrDefault(value=>!string.IsNullOrWhiteSpace(value));
    /// <summary>
    /// Parses the text before the first space or comma, so "6000 pixels" gives 6000 and "8,8,8"
    /// gives 8; zero or negative values give null.
    /// </summary>
    private static int? Number(Dictionary<string,string?> fields,params string[] names)=>int.TryParse(Value(fields,names)?.Split([' ',','])[0],NumberStyles.Integer,CultureInfo.InvariantCulture,out int value)&&value>0?value:null;
    /// <summary>
    /// RoundtripKind keeps a Z or offset; a value without one is treated as local time when
    /// converted to UTC.
    /// </summary>
    private static DateTime? Utc(string? value)=>DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out var date)?date.ToUniversalTime():null;
    /// <summary>
    /// A JSON string array is used as-is, and JSON null gives an empty list. Otherwise the text is
    /// split on commas, semicolons and line breaks, trimmed, and de-duplicated ignoring case.
    /// </summary>
    private static IReadOnlyList<string> Keywords(string? value){ if(string.IsNullOrWhiteSpace(value)) return Array.Empty<string>(); try { return JsonSerializer.Deserialize<string[]>(value)??Array.Empty<string>(); } catch(JsonException){} return value.Split(new[]{',',';','\n','\r'},StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); }
}
