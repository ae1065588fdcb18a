using SytaRio.Core.Models;
using System.Globalization;

namespace SytaRio.Astro;

public static class AstroFrameTypeClassifier
{
    // Capture software tends to nest its own folders, so up to this many
    // parent folders are searched, nearest first.
    private const int FolderSearchDepth = 3;

    // A recorded exposure at or below this bucket means the sensor was read out
    // with no light: a bias or offset frame. Deliberately an upper bound rather
    // than an exact 0: acquisition software rarely reports exactly zero (a
    // common camera minimum is 1/8000 s), which would leave a genuine electron
    // offset master classified Unknown and undetectable.
    private const double BiasExposureCeilingSeconds = 0.001d;

    /// <summary>
    /// Order matters, because the first listed token found among the words wins. So "flat_m31_dark"
    /// is Flat. Plurals are listed because matching is whole-word and exact.
    /// </summary>
    private static readonly (string Token, AstroFrameType Type)[] Tokens =
    [
        ("darkflat", AstroFrameType.DarkFlat),
        ("darkflats", AstroFrameType.DarkFlat),
        ("flatdark", AstroFrameType.DarkFlat),
        ("flatdarks", AstroFrameType.DarkFlat),
        ("biases", AstroFrameType.Bias),
        ("offsets", AstroFrameType.Bias),
        ("offset", AstroFrameType.Bias),
        ("bias", AstroFrameType.Bias),
        ("flats", AstroFrameType.Flat),
        ("flat", AstroFrameType.Flat),
        ("darks", AstroFrameType.Dark),
        ("dark", AstroFrameType.Dark),
        ("lights", AstroFrameType.Light),
        ("light", AstroFrameType.Light),
        ("subs", AstroFrameType.Light),
        ("sub", AstroFrameType.Light)
    ];

    /// <summary>
    /// Header values are split into words like paths, so "Light Frame" matches "light".
    /// </summary>
    private static readonly (string Token, AstroFrameType Type)[] HeaderTokens =
    [
        ("darkflat", AstroFrameType.DarkFlat),
        ("flatdark", AstroFrameType.DarkFlat),
        ("bias", AstroFrameType.Bias),
        ("offset", AstroFrameType.Bias),
        ("flat", AstroFrameType.Flat),
        ("dark", AstroFrameType.Dark),
        ("light", AstroFrameType.Light),
        ("object", AstroFrameType.Light),
        ("target", AstroFrameType.Light),
        ("science", AstroFrameType.Light)
    ];

    private static readonly string[] DarkWords = ["dark", "darks"];

    private static readonly string[] FlatWords = ["flat", "flats"];

    /// <summary>
    /// Evidence is tried in order: header, then folders nearest first, then file name, then a short
    /// exposure. The first hit wins.
    /// </summary>
    public static AstroFrameTypeDecision Classify(
        string filePath,
        string? headerFrameType = null,
        double? exposureSeconds = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // An unrecognised header is not final and falls through to path evidence.
        if (!string.IsNullOrWhiteSpace(headerFrameType)
            && TryMatch(headerFrameType, HeaderTokens, out AstroFrameType header_type))
        {
            return new AstroFrameTypeDecision(
                header_type,
                AstroFrameTypeEvidence.Header,
                headerFrameType.Trim());
        }

        // A relative path is resolved against the current directory, so its folders can also be
        // searched.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(filePath));

        for (int depth = 0;
            depth < FolderSearchDepth && !string.IsNullOrEmpty(directory);
            directory = Path.GetDirectoryName(directory), depth++)
        {
            // This is empty for a root directory, which never matches.
            string folder = Path.GetFileName(directory)!;

            if (!string.IsNullOrEmpty(folder)
                && TryMatch(folder, Tokens, out AstroFrameType folder_type))
            {
                return new AstroFrameTypeDecision(
                    folder_type,
                    AstroFrameTypeEvidence.Folder,
                    folder);
            }
        }

        // Folders outrank the file name, so a "darks" folder beats "flat" in the name.
        string name = Path.GetFileNameWithoutExtension(filePath);

        if (!string.IsNullOrEmpty(name)
            && TryMatch(name, Tokens, out AstroFrameType file_type))
        {
            return new AstroFrameTypeDecision(
                file_type,
                AstroFrameTypeEvidence.Filename,
                name);
        }

        // Zero or negative exposures never count as bias; they stay Unknown.
        if (exposureSeconds is double exposure
            and > 0d
            and <= BiasExposureCeilingSeconds)
        {
            return new AstroFrameTypeDecision(
                AstroFrameType.Bias,
                AstroFrameTypeEvidence.Exposure,
                FormatExposure(exposureSeconds.Value));
        }

        return AstroFrameTypeDecision.Unknown;
    }

    /// <summary>
    /// The current decision is kept unless it reports being superseded by the candidate.
    /// </summary>
    public static AstroFrameTypeDecision Merge(
        AstroFrameTypeDecision current,
        AstroFrameTypeDecision candidate)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(candidate);

        return !current.IsSupersededBy(candidate)
            ? current
            : candidate;
    }

    private static bool TryMatch(
        string text,
        (string Token, AstroFrameType Type)[] tokens,
        out AstroFrameType type)
    {
        List<string> words = SplitWords(text);

        // A compound frame token may straddle the word delimiter that the
        // filenames actually use, whether it is an underline downstream
        // ("dark_flat") or plain ("Dark Flat", as set in an image title), so
        // the per-word scan below, which only ever sees one word at a time,
        // could never match it. It must still outrank "dark" or "flat" on
        // its own, which then match as individual words further down.
        for (int i = 0; i + 1 < words.Count; i++)
        {
            // Singular and plural forms mix freely, e.g. "darks_flats" is DarkFlat.
            bool darkFlat =
                DarkWords.Contains(words[i]) && FlatWords.Contains(words[i + 1]);
            bool flatDark =
                FlatWords.Contains(words[i]) && DarkWords.Contains(words[i + 1]);

            if (darkFlat || flatDark)
            {
                type = AstroFrameType.DarkFlat;
                return true;
            }
        }

        foreach ((string token, AstroFrameType frame_type) in tokens)
        {
            // SplitWords lower-cases every word, so tokens must be lower-case for ordinal matching
            // to work.
            if (words.Contains(token, StringComparer.Ordinal))
            {
                type = frame_type;
                return true;
            }
        }

        type = default;
        return false;
    }

    private static List<string> SplitWords(string text)
    {
        List<string> words = [];
        int start = -1;

        // One extra iteration lets the trailing word flush.
        for (int i = 0; i <= text.Length; i++)
        {
            // Only letters and digits form words, so "_", "-", "." and spaces all split. "flat1"
            // stays one word and does not match "flat".
            bool in_word = i < text.Length && char.IsLetterOrDigit(text[i]);

            if (in_word && start < 0)
            {
                start = i;
                continue;
            }

            if (!in_word && start >= 0)
            {
                words.Add(text[start..i].ToLowerInvariant());
                start = -1;
            }
        }

        return words;
    }

    /// <summary>
    /// 2.5 becomes "2.5s", and 0.000125 becomes "1/8000". Classify only passes values up to 0.001,
    /// so it always gets the fraction form.
    /// </summary>
    private static string FormatExposure(double seconds)
    {
        return seconds >= 1d
            ? seconds.ToString("0.##", CultureInfo.InvariantCulture) + "s"
            : "1/" + Math.Round(1d / seconds)
                .ToString("0", CultureInfo.InvariantCulture);
    }
}
