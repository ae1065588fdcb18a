/*
 * Collects the parameters and outcome of one astro integration run in init-only properties: image
 * size, frame list and counts, sample tallies, strip layout, output paths, stage timings and
 * failure details. Strings and lists default to empty, so a record that sets only a few properties
 * still has non-null text and collections.
 */
namespace SytaRio.Core.Models;

// What was asked of one run and how it ended, kept even when the run
// failed.
public sealed class AstroIntegrationRecord
{
    public string SessionKey { get; init; } = string.Empty;

    public DateTime StartedUtc { get; init; }

    public DateTime CompletedUtc { get; init; }

    /// <summary>
    /// Each instance gets a fresh Guid unless an initializer supplies one.
    /// </summary>
    public Guid IntegrationId { get; init; } = Guid.NewGuid();

    public string SytaRioVersion { get; init; } = string.Empty;

    public int Width { get; init; }

    public int Height { get; init; }

    public int IncludedFrameCount { get; init; }

    public double IntegrationSeconds { get; init; }

    /// <summary>
    /// Each record gets its own new options instance carrying the option defaults, not the shared
    /// Default.
    /// </summary>
    public AstroIntegrationOptions Options { get; init; } = new();

    // Normalized forward-slash path, relative to the catalog.
    public string ReferenceRelativePath { get; init; } = string.Empty;

    public IReadOnlyList<AstroIntegrationFrame> Frames { get; init; } = Array.Empty<AstroIntegrationFrame>();

    // The mode that was actually computed, which isn't necessarily what
    // was asked for.
    public string StackMode { get; init; } = string.Empty;

    public long RejectedSampleCount { get; init; }

    public long ContributingSampleCount { get; init; }

    public long UncoveredPixelCount { get; init; }

    public int StripRows { get; init; }

    public int StripCount { get; init; }

    public int Passes { get; init; }

    public string PrecisionPolicy { get; init; } = "samples: float32, accumulators: float64";

    public IReadOnlyList<string> Outputs { get; init; } = Array.Empty<string>();

    public string RejectionMapPath { get; init; } = string.Empty;

    public string PreviewPath { get; init; } = string.Empty;

    public string AiInfluence { get; init; } = string.Empty;

    public AstroIntegrationFailure Failure { get; init; }

    public string FailureReason { get; init; } = string.Empty;

    /// <summary>
    /// The default dictionary compares stage names ordinally, so keys differing only in case stay
    /// separate.
    /// </summary>
    public IReadOnlyDictionary<string, long> StageMilliseconds { get; init; }
        = new Dictionary<string, long>(StringComparer.Ordinal);

    public long ScratchBytes { get; init; }

}
