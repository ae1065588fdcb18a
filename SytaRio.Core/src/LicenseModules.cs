namespace SytaRio.Core;

/// <summary>
/// The identifiers of the separately licensed application modules.
/// </summary>
public static class LicenseModules
{
    /// <summary>The base module.</summary>
    public const string Core = "core";

    /// <summary>AI tagging.</summary>
    public const string AiTagging = "ai.tagging";

    /// <summary>AI analysis.</summary>
    public const string AiAnalysis = "ai.analysis";

    /// <summary>AI upscaling.</summary>
    public const string AiUpscale = "ai.upscale";

    /// <summary>Geographic features.</summary>
    public const string Geo = "geo";

    /// <summary>Astronomy features.</summary>
    public const string Astro = "astro";
}
