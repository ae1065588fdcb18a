/*
 * Writes upscale diagnostics as files in a folder chosen per source image: a JSON analysis with an
 * optional text summary, a PNG preview, grayscale PNGs of float maps, an RGB overlay and blend
 * maps. Each public method asks DiagnosticsLocation.EnsureFolderFor for a directory. If it gets
 * none, that method writes nothing. Otherwise it builds file names from the source's base name
 * plus a fixed or caller-given suffix. Float maps go through SaveGrayAsync, or SaveOverlayAsync
 * for the overlay, and then SavePngAsync. Cancellation is rethrown, while any other exception is
 * logged as a warning and the method returns null or simply completes.
 */
using System.Text;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats.Png;
using SytaRio.Services.Imaging.PixelFormats;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Opt-in diagnostic writer for <see cref="UpscaleDiagnostics"/>. Disabled by
/// default; enabled when <c>SYTARIO_UPSCALE_DIAGNOSTICS</c> resolves to a true
/// value (<c>1</c>, <c>true</c>, <c>yes</c>, <c>on</c>, case-insensitive). Apart from
/// cancellation it never throws into the caller — every error is logged as a
/// warning and the diagnostic is skipped.
/// </summary>
public sealed class UpscaleDiagnosticsWriter : IUpscaleDiagnosticsWriter
{
    /// <summary>
    /// Read only by ResolveEnabled, which the constructor calls.
    /// </summary>
    public const string EnvironmentVariable = "SYTARIO_UPSCALE_DIAGNOSTICS";

    private readonly ILogger<UpscaleDiagnosticsWriter> _logger;

    public UpscaleDiagnosticsWriter(ILogger<UpscaleDiagnosticsWriter> logger)
    {
        _logger = logger;
        // Resolved once here, so changing the variable later has no effect on an existing
        // instance.
        IsEnabled = ResolveEnabled();
    }

    public bool IsEnabled { get; }

    public async Task<string?> WriteAsync(
        string sourcePath,
        UpscaleDiagnostics diagnostics,
        CancellationToken ct = default)
    {
        try
        {
            // A null directory ends the method quietly, returning null with nothing written or
            // logged.
            string? directory = DiagnosticsLocation.EnsureFolderFor(sourcePath);
            if (directory is null)
            {
                return null;
            }
            // Only the directory and the last extension are dropped, so "shots/photo.final.jpg"
            // gives "photo.final" and the target "photo.final.upscale-analysis.json".
            string baseName = Path.GetFileNameWithoutExtension(sourcePath);
            // Per-image analysis file.
            string target = Path.Combine(directory, baseName + ".upscale-analysis.json");

            string json = UpscaleDiagnosticsJson.Serialize(diagnostics);
            // UTF8Encoding(false) writes no byte-order mark. The JSON is written before the
            // summary, so if the summary write fails the JSON stays on disk while the method
            // returns null through the catch.
            await File.WriteAllTextAsync(target, json, new UTF8Encoding(false), ct)
                .ConfigureAwait(false);

            // Plus a human-readable summary on the same per-image basis.
            if (!string.IsNullOrEmpty(diagnostics.Summary))
            {
                string txtPath = Path.Combine(directory, baseName + ".upscale-summary.txt");
                await File.WriteAllTextAsync(txtPath, diagnostics.Summary, new UTF8Encoding(false), ct)
                    .ConfigureAwait(false);
            }

            _logger.LogInformation("Wrote upscale diagnostics to {Path}.", target);
            // The returned path is always the JSON file, even when a summary was written too.
            return target;
        }
        catch (OperationCanceledException)
        {
            // A bare throw keeps the original stack trace and lets cancellation reach the caller
            // instead of being logged as a failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write upscale diagnostics for {Source}.", sourcePath);
            return null;
        }
    }

    /// <summary>
    /// Writes a PNG preview of the analysis input so you can see exactly what it
    /// worked on. Diagnostic-only.
    /// </summary>
    public async Task<string?> WritePreviewAsync(
        string sourcePath,
        SytaRio.Services.Imaging.RasterImage previewImage,
        System.Threading.CancellationToken ct = default)
    {
        try
        {
            string? directory = DiagnosticsLocation.EnsureFolderFor(sourcePath);
            if (directory is null)
            {
                return null;
            }
            string baseName = Path.GetFileNameWithoutExtension(sourcePath);
            string target = Path.Combine(directory, baseName + ".upscale-preview.png");

            // FileMode.Create overwrites an earlier preview of the same name, and FileShare.None
            // keeps other handles out while the encoder writes.
            await using var stream = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
            await previewImage.SaveAsync(stream, new PngEncoder(), ct).ConfigureAwait(false);
            _logger.LogInformation("Wrote upscale analysis preview to {Path}.", target);
            return target;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write upscale analysis preview for {Source}.", sourcePath);
            return null;
        }
    }

    /// <summary>
    /// Writes analysis maps (grayscale PNGs) plus a combined overlay.
    /// </summary>
    public async Task WriteMapsAsync(
        string sourcePath,
        LocalImageAnalysisMaps maps,
        CancellationToken ct = default)
    {
        try
        {
            string? dir = DiagnosticsLocation.EnsureFolderFor(sourcePath);
            if (dir is null)
            {
                return;
            }
            string name = Path.GetFileNameWithoutExtension(sourcePath);
            // Every map array is read row-major with index y * w + x, so each must hold at least w
            // * h values.
            int w = maps.MapWidth, h = maps.MapHeight;

            // Maps are saved one after another under a single catch, so a failure keeps the files
            // already written and skips the rest, including the overlay.
            await SaveGrayAsync(dir, name, "detail-confidence", maps.DetailConfidence, w, h, ct).ConfigureAwait(false);
            await SaveGrayAsync(dir, name, "defocus-blur", maps.DefocusBlur, w, h, ct).ConfigureAwait(false);
            await SaveGrayAsync(dir, name, "motion-blur", maps.MotionBlur, w, h, ct).ConfigureAwait(false);
            await SaveGrayAsync(dir, name, "noise", maps.Noise, w, h, ct).ConfigureAwait(false);
            await SaveGrayAsync(dir, name, "jpeg-artifacts", maps.JpegArtifact, w, h, ct).ConfigureAwait(false);
            await SaveGrayAsync(dir, name, "strong-edges", maps.StrongEdge, w, h, ct).ConfigureAwait(false);
            await SaveGrayAsync(dir, name, "flat-regions", maps.FlatRegion, w, h, ct).ConfigureAwait(false);
            await SaveGrayAsync(dir, name, "texture", maps.Texture, w, h, ct).ConfigureAwait(false);

            // RGB overlay: R = noise|jpeg, G = detail, B = defocus.
            await SaveOverlayAsync(dir, name, maps, ct).ConfigureAwait(false);

            _logger.LogInformation("Wrote upscale analysis maps for {Source}.", sourcePath);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write upscale analysis maps for {Source}.", sourcePath);
        }
    }

    /// <summary>
    /// Precondition: data holds at least w * h values. Values are treated as 0..1 and clamped, and
    /// the output is named "&lt;name&gt;.&lt;suffix&gt;.png".
    /// </summary>
    private static async Task SaveGrayAsync(string dir, string name, string suffix, float[] data, int w, int h, CancellationToken ct)
    {
        using var image = new RasterImage<L8>(w, h);
        image.ProcessRows(accessor =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = accessor.GetRowSpan(y);
                int baseIdx = y * w;
                for (int x = 0; x < w; x++)
                {
                    // Scales to 0..255 with rounding by adding 0.5 before truncating. For example,
                    // 0.5 gives 128, 1.2 gives 306 clamped to 255, and -0.1 gives -25 clamped to
                    // 0.
                    byte v = (byte)Math.Clamp((int)(data[baseIdx + x] * 255f + 0.5f), 0, 255);
                    row[x] = new L8(v);
                }
            }
        });
        string path = Path.Combine(dir, name + "." + suffix + ".png");
        await SavePngAsync(path, image, ct).ConfigureAwait(false);
    }

    private static async Task SaveOverlayAsync(string dir, string name, LocalImageAnalysisMaps m, CancellationToken ct)
    {
        int w = m.MapWidth, h = m.MapHeight;
        using var image = new RasterImage<Rgb24>(w, h);
        image.ProcessRows(accessor =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = accessor.GetRowSpan(y);
                int baseIdx = y * w;
                for (int x = 0; x < w; x++)
                {
                    int i = baseIdx + x;
                    // Taking the larger of noise and JPEG artifact makes red show wherever either
                    // one is high. The overlay index assumes all four arrays share the map
                    // dimensions.
                    float noise = Math.Max(m.Noise[i], m.JpegArtifact[i]);
                    float detail = m.DetailConfidence[i];
                    float defocus = m.DefocusBlur[i];
                    row[x] = new Rgb24(Byte(noise), Byte(detail), Byte(defocus));
                }
            }
        });
        string path = Path.Combine(dir, name + ".analysis-overlay.png");
        await SavePngAsync(path, image, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by the grayscale and overlay writers. FileMode.Create replaces any existing file at
    /// the path.
    /// </summary>
    private static async Task SavePngAsync(string path, RasterImage image, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        await image.SaveAsync(stream, new PngEncoder(), ct).ConfigureAwait(false);
    }

    public async Task WriteBlendDiagnosticsAsync(
        string sourcePath,
        BlendDiagnostics d,
        CancellationToken ct = default)
    {
        try
        {
            string? dir = DiagnosticsLocation.EnsureFolderFor(sourcePath);
            if (dir is null)
            {
                return;
            }
            string name = Path.GetFileNameWithoutExtension(sourcePath);
            // Blend maps are sized by the thumbnail dimensions, not the analysis map dimensions,
            // so their three arrays must hold ThumbWidth * ThumbHeight values.
            int w = d.ThumbWidth, h = d.ThumbHeight;
            await SaveGrayAsync(dir, name, "tile-coverage", d.Coverage, w, h, ct).ConfigureAwait(false);
            await SaveGrayAsync(dir, name, "weight-sum", d.WeightSum, w, h, ct).ConfigureAwait(false);
            await SaveGrayAsync(dir, name, "seam-difference", d.SeamDifference, w, h, ct).ConfigureAwait(false);
            // The seam error figures appear only in this log entry and are not written to any
            // file.
            _logger.LogInformation(
                "Wrote blend diagnostics for {Source}. MaxSeam={Max:0.0000} MeanSeam={Mean:0.0000}",
                sourcePath, d.MaxSeamError, d.MeanSeamError);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write blend diagnostics for {Source}.", sourcePath);
        }
    }

    public async Task WriteNamedMapsAsync(
        string sourcePath,
        System.Collections.Generic.IReadOnlyDictionary<string, float[]> maps,
        int width,
        int height,
        CancellationToken ct = default)
    {
        try
        {
            string? dir = DiagnosticsLocation.EnsureFolderFor(sourcePath);
            if (dir is null)
            {
                return;
            }
            string name = Path.GetFileNameWithoutExtension(sourcePath);
            // Each key becomes the file suffix, so key "mask" yields "<name>.mask.png". Every
            // array is expected to match the single width and height passed in.
            foreach (var (key, data) in maps)
            {
                await SaveGrayAsync(dir, name, key, data, width, height, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write named maps for {Source}.", sourcePath);
        }
    }

    /// <summary>
    /// Uses the same rounding and clamping as the inline conversion in SaveGrayAsync, so overlay
    /// channels and grayscale maps encode equal values identically.
    /// </summary>
    private static byte Byte(float v) => (byte)Math.Clamp((int)(v * 255f + 0.5f), 0, 255);

    private static bool ResolveEnabled()
    {
        string? raw = Environment.GetEnvironmentVariable(EnvironmentVariable);
        // An unset variable means disabled. Values are compared whole without trimming, so " true"
        // or "2" also leave diagnostics disabled.
        if (raw is null)
        {
            return false;
        }
        return raw.Equals("1", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("true", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("on", StringComparison.OrdinalIgnoreCase);
    }
}
