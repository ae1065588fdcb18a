/*
 * Defines the downloadable AI model files, grouped into packages, and the helpers that install
 * each file under an install root while recording it in a JSON manifest kept in that root. For one
 * asset, EnsureAssetInstalledAsync fetches remote metadata from the asset URL's "/checksum"
 * endpoint. It then checks that metadata first against the manifest entry and then against the
 * SHA-256 of the file on disk, and downloads only when neither matches. A download is hashed in
 * the system temp folder, staged beside the target, swapped into place, and only then recorded in
 * the manifest. Each manifest update reads the whole file, replaces the entry for the asset's
 * relative path, and writes it back through a ".tmp" file.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Each entry gives a file name, a download URL and a path relative to the install root. Packages
/// are built by joining these lists, so one URL and target path can appear in several packages.
/// </summary>
internal static class AiAssetCatalog
{
    /// <summary>
    /// Four model files, each installed directly in the install root under its own file name.
    /// </summary>
    public static IReadOnlyList<DownloadableAiAsset> ImageAnalysisCoreAssets { get; } =
    [
        new(
            "yolov10n.onnx",
            "https://models.example/f/fd3aff29-7a73-4e91-8f67-265973e6c6cf",
            "yolov10n.onnx"),
        new(
            "u2netp.onnx",
            "https://models.example/f/f47b1804-8c7f-4771-b3fb-588a7d03f14c",
            "u2netp.onnx"),
        new(
            "face_parsing_bisenet.onnx",
            "https://models.example/f/4af5051c-88a1-491a-a00a-8a502d8d587e",
            "face_parsing_bisenet.onnx"),
        new(
            "face_detection_yunet_2023mar.onnx",
            "https://models.example/f/cb83b6df-47ab-4b9c-b98c-00ff4bb4289a",
            "face_detection_yunet_2023mar.onnx")
    ];

    /// <summary>
    /// The two tokenizer files go into a "tokenizer" subfolder. The order matters:
    /// PortraitRetouchPackageAssets takes only the first two entries.
    /// </summary>
    public static IReadOnlyList<DownloadableAiAsset> SharedClipAssets { get; } =
    [
        new(
            "clip-ViT-B-32-vision.onnx",
            "https://models.example/f/f09e0597-4551-4079-95e2-3874edc1e51c",
            "clip-ViT-B-32-vision.onnx"),
        new(
            "clip-ViT-B-32-text.onnx",
            "https://models.example/f/7561adb9-c90b-4c87-a631-6d184357a5ce",
            "clip-ViT-B-32-text.onnx"),
        new(
            "vocab.json",
            "https://models.example/f/c2e71ff5-4af5-49ec-9cf7-060665e0e7e9",
            Path.Combine("tokenizer", "vocab.json")),
        new(
            "merges.txt",
            "https://models.example/f/8d0b46a5-edd7-422d-8906-96667a498fef",
            Path.Combine("tokenizer", "merges.txt"))
    ];

    /// <summary>
    /// Eight entries: the four core models followed by all four CLIP files.
    /// </summary>
    public static IReadOnlyList<DownloadableAiAsset> ImageAnalysisPackageAssets { get; } =
        ImageAnalysisCoreAssets.Concat(SharedClipAssets).ToArray();

    /// <summary>
    /// Take(2) keeps the two CLIP ONNX models and leaves out vocab.json and merges.txt, giving six
    /// entries. Reordering SharedClipAssets would change which files this package contains.
    /// </summary>
    public static IReadOnlyList<DownloadableAiAsset> PortraitRetouchPackageAssets { get; } =
        ImageAnalysisCoreAssets.Concat(SharedClipAssets.Take(2)).ToArray();

    /// <summary>
    /// Three files, all installed at the install root.
    /// </summary>
    public static IReadOnlyList<DownloadableAiAsset> RealEsrganX4PlusAssets { get; } =
    [
        new(
            "real_esrgan_x4plus.onnx",
            "https://models.example/f/35c0540b-e9b6-401f-8047-bb2245584b3a",
            "real_esrgan_x4plus.onnx"),
        new(
            "real_esrgan_x4plus.data",
            "https://models.example/f/b73806c2-dbd4-46db-bd25-c086a4fcf4f7",
            "real_esrgan_x4plus.data"),
        new(
            "real_esrgan_x4plus.metadata.json",
            "https://models.example/f/61e9c486-28d7-4680-98af-cf9bd02453fb",
            "real_esrgan_x4plus.metadata.json")
    ];

    public static IReadOnlyList<DownloadableAiAsset> SpanX4SytaRioAssets { get; } =
    [
        new(
            "span_4x_sytario_fp32.onnx",
            "https://models.example/f/e212108d-cbcc-4751-945f-9071129a0cad",
            "span_4x_sytario_fp32.onnx")
    ];

    public static IReadOnlyList<DownloadableAiAsset> GfpganAssets { get; } =
    [
        new(
            "gfpgan-1024.onnx",
            "https://models.example/f/6c0db230-cb49-4936-a4c0-aaa4735c42db",
            "gfpgan-1024.onnx")
    ];

    public static IReadOnlyList<DownloadableAiAsset> CodeformerAssets { get; } =
    [
        new(
            "codeformer.onnx",
            "https://models.example/f/840396c3-f6f8-44e4-be54-44e11be8a195",
            "codeformer.onnx")
    ];

    /// <summary>
    /// Nine entries in order: three Real-ESRGAN files, the SPAN model, three entries written out
    /// inline, then CodeFormer and GFPGAN. The inline entries repeat the URLs and paths of the
    /// matching core assets, so they share one file and one manifest entry when installed under the
    /// same root.
    /// </summary>
    public static IReadOnlyList<DownloadableAiAsset> UpscalePackageAssets { get; } =
        RealEsrganX4PlusAssets
            .Concat(SpanX4SytaRioAssets)
            .Concat(
            [
                new(
                    "u2netp.onnx",
                    "https://models.example/f/f47b1804-8c7f-4771-b3fb-588a7d03f14c",
                    "u2netp.onnx"),
                new(
                    "face_detection_yunet_2023mar.onnx",
                    "https://models.example/f/cb83b6df-47ab-4b9c-b98c-00ff4bb4289a",
                    "face_detection_yunet_2023mar.onnx"),
                new(
                    "face_parsing_bisenet.onnx",
                    "https://models.example/f/4af5051c-88a1-491a-a00a-8a502d8d587e",
                    "face_parsing_bisenet.onnx")
            ])
            .Concat(CodeformerAssets)
            .Concat(GfpganAssets)
            .ToArray();

    /// <summary>
    /// The same list instance as RealEsrganX4PlusAssets, not a copy.
    /// </summary>
    public static IReadOnlyList<DownloadableAiAsset> UpscaleRequiredCoreAssets { get; } =
        RealEsrganX4PlusAssets;

    public static IReadOnlyList<DownloadableAiAsset> AstroPackageAssets { get; } =
    [
        new(
            "astro_frame_quality_v1.recal.onnx",
            "https://models.example/f/8ea36e0e-7313-4ae8-a801-dcb666976b62",
            "astro_frame_quality_v1.recal.onnx")
    ];
}

internal static class AiAssetInstallationHelpers
{
    /// <summary>
    /// The leading dot keeps the name apart from the model files stored in the same root.
    /// </summary>
    private const string ManifestFileName = ".sytario-ai-assets.json";

    /// <summary>
    /// Shared by the remote metadata reader and the manifest reader and writer. Property names are
    /// matched as camelCase, for example "fileId" and "sha256", and null values are left out when
    /// writing.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static string GetManifestPath(string installRoot)
        => Path.Combine(installRoot, ManifestFileName);

    /// <summary>
    /// Builds the checksum URL from the file URL, deserializes the JSON reply and returns a
    /// normalized copy. HTTP errors and incomplete replies are thrown.
    /// </summary>
    public static async Task<RemoteAiAssetMetadata> GetRemoteMetadataAsync(
        HttpClient httpClient,
        string fileUrl,
        CancellationToken ct)
    {
        // Trailing slashes are trimmed so that ".../f/abc/" and ".../f/abc" both become
        // ".../f/abc/checksum".
        var checksumUrl = fileUrl.TrimEnd('/') + "/checksum";
        using var request = new HttpRequestMessage(HttpMethod.Get, checksumUrl);
        using var response = await httpClient.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var metadata = await System.Text.Json.JsonSerializer
            .DeserializeAsync<RemoteAiAssetMetadata>(stream, JsonOptions, ct)
            .ConfigureAwait(false);

        // FileId, OriginalName and Sha256 must all be non-blank. VersionNumber is not checked
        // here.
        if (metadata == null ||
            string.IsNullOrWhiteSpace(metadata.FileId) ||
            string.IsNullOrWhiteSpace(metadata.OriginalName) ||
            string.IsNullOrWhiteSpace(metadata.Sha256))
        {
            throw new InvalidOperationException(
                $"Checksum endpoint returned incomplete metadata for '{fileUrl}'.");
        }

        // The hash is uppercased to match the uppercase hex from ComputeSha256Async. The
        // comparisons below also ignore case.
        return metadata with
        {
            FileId = metadata.FileId.Trim(),
            OriginalName = metadata.OriginalName.Trim(),
            Sha256 = metadata.Sha256.Trim().ToUpperInvariant()
        };
    }

    /// <summary>
    /// Contacts the checksum endpoint on every call, even when the file is already installed, so
    /// network failures surface as exceptions here. A manifest entry is written only when the file
    /// on disk is known to match the server's hash.
    /// </summary>
    public static async Task EnsureAssetInstalledAsync(
        HttpClient httpClient,
        string installRoot,
        DownloadableAiAsset asset,
        string tag,
        ILogger? logger,
        CancellationToken ct)
    {
        Directory.CreateDirectory(installRoot);

        var metadata = await GetRemoteMetadataAsync(httpClient, asset.Url, ct).ConfigureAwait(false);
        var targetPath = GetTargetPath(installRoot, asset);
        var manifest = await ReadManifestAsync(installRoot, ct).ConfigureAwait(false);
        var manifestEntry = FindEntry(manifest, asset.TargetRelativePath);

        // An existing file is kept in two cases: its manifest entry matches the remote metadata,
        // or its computed hash matches. Otherwise the code falls through to a fresh download that
        // overwrites it.
        if (File.Exists(targetPath))
        {
            if (IsManifestMatch(manifestEntry, metadata))
            {
                logger?.LogInformation(
                    "[{Tag}-PACKAGE] {FileName} is installed per the manifest.",
                    tag,
                    asset.FileName);
                return;
            }

            // Covers a missing or outdated manifest entry. When the hash matches, the entry is
            // rewritten and the download is skipped.
            var actualSha256 = await ComputeSha256Async(targetPath, ct).ConfigureAwait(false);
            if (string.Equals(actualSha256, metadata.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                logger?.LogInformation(
                    "[{Tag}-PACKAGE] {FileName} is installed; manifest refreshed.",
                    tag,
                    asset.FileName);
                await UpsertEntryAsync(installRoot, asset, metadata, ct).ConfigureAwait(false);
                return;
            }

            logger?.LogWarning(
                "[{Tag}-PACKAGE] {FileName} does not match the server's checksum; redownloading. Expected={Expected} Actual={Actual}",
                tag,
                asset.FileName,
                metadata.Sha256,
                actualSha256);
        }

        // The first download lands in the system temp folder. Its name carries the tag as a prefix
        // and ".download" as the suffix.
        var tempPath = Path.Combine(Path.GetTempPath(), TempLitterSweeper.NameFor($"SytaRio-{tag}-", ".download"));
        // A second temporary name in the target's own folder, so the final Replace or Move stays
        // within one directory. If the folder name is null, the name is relative to the current
        // directory.
        var tempTargetPath = Path.Combine(
            Path.GetDirectoryName(targetPath) ?? string.Empty,
            $".ic-install-{Guid.NewGuid():N}.new");

        try
        {
            logger?.LogInformation(
                "[{Tag}-PACKAGE] Downloading {FileName} from {Url}.",
                tag,
                asset.FileName,
                asset.Url);

            // If the download or the hash check fails, the existing target is still untouched,
            // because nothing is moved until the hash matches.
            await DownloadToFileAsync(httpClient, asset.Url, tempPath, ct).ConfigureAwait(false);

            var sha256 = await ComputeSha256Async(tempPath, ct).ConfigureAwait(false);
            if (!string.Equals(sha256, metadata.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                logger?.LogWarning(
                    "[{Tag}-PACKAGE] Downloaded {FileName} does not match the server's checksum. Expected={Expected} Actual={Actual}",
                    tag,
                    asset.FileName,
                    metadata.Sha256,
                    sha256);
                throw new InvalidOperationException(
                    $"Checksum mismatch for '{asset.FileName}'.");
            }

            // Creates nested folders such as "tokenizer" before the first file is placed there.
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

            // A move from the temp folder may cross volumes, which File.Move handles by copying.
            File.Move(tempPath, tempTargetPath);

            // File.Replace swaps the new file over the mismatched old one without keeping a backup
            // (null). On a first install the file is moved instead.
            if (File.Exists(targetPath))
                File.Replace(tempTargetPath, targetPath, null);
            else
                File.Move(tempTargetPath, targetPath);

            // The manifest is updated only after the file is in place, so an entry never points to
            // a file that was never written.
            await UpsertEntryAsync(installRoot, asset, metadata, ct).ConfigureAwait(false);

            logger?.LogInformation(
                "[{Tag}-PACKAGE] {FileName} installed at {TargetPath}.",
                tag,
                asset.FileName,
                targetPath);
        }
        finally
        {
            // Runs on success and on failure. After a successful install both paths have been
            // moved away, so nothing is deleted. After a failure, any leftover temp file is
            // removed.
            TryDeleteFile(tempPath);
            TryDeleteFile(tempTargetPath);
        }
    }

    /// <summary>
    /// A cheap offline check: the file exists and is not empty. It reads neither the hash nor the
    /// manifest.
    /// </summary>
    public static bool IsPresent(
        string installRoot,
        DownloadableAiAsset asset)
    {
        var targetPath = GetTargetPath(installRoot, asset);
        return File.Exists(targetPath) && new FileInfo(targetPath).Length > 0;
    }

    /// <summary>
    /// Any exception from the delete is swallowed, so cleanup in a finally block cannot hide the
    /// original error.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Returns 64 uppercase hex characters for the whole file.
    /// </summary>
    public static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct)
    {
        await using var stream = File.OpenRead(filePath);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// ResponseHeadersRead lets the body stream straight to disk instead of being buffered in
    /// memory. FileMode.Create truncates any existing file at the target path.
    /// </summary>
    public static async Task DownloadToFileAsync(
        HttpClient httpClient,
        string url,
        string targetPath,
        CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using var response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var output = new FileStream(
            targetPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            useAsync: true);

        await input.CopyToAsync(output, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a HEAD request and returns null on any failure except cancellation, or when the server
    /// sends no Content-Length. Cancellation still propagates.
    /// </summary>
    public static async Task<long?> TryGetContentLengthAsync(
        HttpClient httpClient, string url, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            using var response = await httpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return response.Content.Headers.ContentLength;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Progress starts at (0, total) and is then reported after each chunk is written. Total is
    /// null when the server sends no Content-Length. For a 200,000-byte body read in full
    /// 81,920-byte chunks, the reports are 0, 81920, 163840 and 200000.
    /// </summary>
    public static async Task DownloadToFileWithProgressAsync(
        HttpClient httpClient,
        string url,
        string targetPath,
        IProgress<(long BytesDownloaded, long? TotalBytes)>? progress,
        CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using var response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength;

        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var output = new FileStream(
            targetPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            useAsync: true);

        var buffer = new byte[81920];
        long downloaded = 0;
        progress?.Report((0, total));

        int read;
        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            downloaded += read;
            progress?.Report((downloaded, total));
        }
    }

    /// <summary>
    /// A missing file, or a file holding JSON null, gives an empty manifest. Malformed JSON throws.
    /// </summary>
    public static async Task<InstalledAiAssetManifest> ReadManifestAsync(
        string installRoot,
        CancellationToken ct)
    {
        var path = GetManifestPath(installRoot);
        if (!File.Exists(path))
            return new InstalledAiAssetManifest();

        await using var stream = File.OpenRead(path);
        var manifest = await System.Text.Json.JsonSerializer
            .DeserializeAsync<InstalledAiAssetManifest>(stream, JsonOptions, ct)
            .ConfigureAwait(false);
        return manifest ?? new InstalledAiAssetManifest();
    }

    /// <summary>
    /// Serializes the whole manifest to "&lt;manifest&gt;.tmp", closes that file, then deletes any
    /// existing manifest and moves the temp file into its place.
    /// </summary>
    public static async Task WriteManifestAsync(
        string installRoot,
        InstalledAiAssetManifest manifest,
        CancellationToken ct)
    {
        Directory.CreateDirectory(installRoot);
        var path = GetManifestPath(installRoot);
        var tempPath = path + ".tmp";

        await using (var stream = new FileStream(
            tempPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            useAsync: true))
        {
            await System.Text.Json.JsonSerializer
                .SerializeAsync(stream, manifest, JsonOptions, ct)
                .ConfigureAwait(false);
        }

        if (File.Exists(path))
            File.Delete(path);
        File.Move(tempPath, path);
    }

    /// <summary>
    /// Matches on the relative path, ignoring case, and returns the first match or null.
    /// </summary>
    public static InstalledAiAssetManifestEntry? FindEntry(
        InstalledAiAssetManifest manifest,
        string targetRelativePath)
    {
        return manifest.Assets.FirstOrDefault(entry =>
            string.Equals(entry.TargetRelativePath, targetRelativePath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A read-modify-write of the manifest. Every entry with the same relative path is removed
    /// before the new one is added, so duplicates collapse to one entry stamped with the current
    /// UTC time.
    /// </summary>
    public static async Task UpsertEntryAsync(
        string installRoot,
        DownloadableAiAsset asset,
        RemoteAiAssetMetadata metadata,
        CancellationToken ct)
    {
        var manifest = await ReadManifestAsync(installRoot, ct).ConfigureAwait(false);
        manifest.Assets.RemoveAll(entry =>
            string.Equals(
                entry.TargetRelativePath,
                asset.TargetRelativePath,
                StringComparison.OrdinalIgnoreCase));
        manifest.Assets.Add(new InstalledAiAssetManifestEntry
        {
            FileName = asset.FileName,
            TargetRelativePath = asset.TargetRelativePath,
            SourceUrl = asset.Url,
            FileId = metadata.FileId,
            OriginalName = metadata.OriginalName,
            VersionNumber = metadata.VersionNumber,
            Sha256 = metadata.Sha256,
            InstalledUtc = DateTime.UtcNow
        });

        await WriteManifestAsync(installRoot, manifest, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The manifest is rewritten only when at least one entry was actually removed.
    /// </summary>
    public static async Task RemoveEntryAsync(
        string installRoot,
        string targetRelativePath,
        CancellationToken ct)
    {
        var manifest = await ReadManifestAsync(installRoot, ct).ConfigureAwait(false);
        var removed = manifest.Assets.RemoveAll(entry =>
            string.Equals(entry.TargetRelativePath, targetRelativePath, StringComparison.OrdinalIgnoreCase));
        if (removed == 0)
            return;

        await WriteManifestAsync(installRoot, manifest, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A match needs an entry with the same FileId (ignoring case), an equal VersionNumber and the
    /// same Sha256 (ignoring case). OriginalName and the source URL are not compared.
    /// </summary>
    public static bool IsManifestMatch(
        InstalledAiAssetManifestEntry? entry,
        RemoteAiAssetMetadata metadata)
    {
        return entry != null &&
               string.Equals(entry.FileId, metadata.FileId, StringComparison.OrdinalIgnoreCase) &&
               entry.VersionNumber == metadata.VersionNumber &&
               string.Equals(entry.Sha256, metadata.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For example, root "models" and target path "tokenizer/vocab.json" give
    /// "models/tokenizer/vocab.json".
    /// </summary>
    public static string GetTargetPath(string installRoot, DownloadableAiAsset asset)
        => Path.Combine(installRoot, asset.TargetRelativePath);
}
