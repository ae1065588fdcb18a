using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Canonically deduplicates keyword candidates. One canonical keyword per semantic concept,
/// regardless of surface form: case ("Mountain" / "mountains"), plural ("dog" / "dogs" /
/// "puppies"), and irregular forms ("woman" / "women") collapse to a single entry.
///
/// The first candidate of each concept wins and is emitted with its normalized text as the
/// persisted keyword identity. Location qualifiers are deliberately NOT split here:
/// "sky" and "sky in distance" are distinct concepts by design.
/// </summary>
public sealed class KeywordDedupService : IKeywordDedupService
{
    /// <summary>
    /// Plural forms that do not follow regular rules. Keyed lowercase; value is the
    /// canonical singular. Regular formation (cities, boxes, buses, …) is handled by the
    /// heuristic in <see cref="SingularizeToken"/>.
    /// </summary>
    private static readonly Dictionary<string, string> IrregularSingularForms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["women"] = "woman",
        ["men"] = "man",
        ["people"] = "person",
        ["children"] = "child"
    };

    /// <summary>
    /// Keeps input order, and the first candidate of each canonical key wins; later ones, including
    /// ones with better scores, are dropped.
    /// </summary>
    public Task<IReadOnlyList<KeywordCandidate>> DeduplicateAsync(
        IReadOnlyList<KeywordCandidate> candidates,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        if (candidates.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<KeywordCandidate>>([]);
        }

        var deduped = new List<KeywordCandidate>(candidates.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < candidates.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var candidate = candidates[index];
            var normalized = ResolveNormalizedText(candidate);
            // Candidates that normalize to blank are dropped, not kept as an empty keyword.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }

            var canonicalKey = BuildCanonicalKey(normalized);
            if (seen.Add(canonicalKey))
            {
                // Output carries the normalized text, not the canonical key, so "Dogs" is stored
                // as its normalized form and not as "dog".
                deduped.Add(CreateOutputCandidate(candidate, normalized));
            }
        }

        return Task.FromResult<IReadOnlyList<KeywordCandidate>>(deduped);
    }

    /// <summary>
    /// Builds the canonical identity of a normalized keyword ("mountains" -> "mountain").
    /// Multi-word phrases are singularized per token, so phrase plurals collapse as well
    /// ("dogs in park" and "dog in park" share a canonical key).
    /// </summary>
    internal static string BuildCanonicalKey(string normalizedText)
    {
        if (string.IsNullOrWhiteSpace(normalizedText))
        {
            return string.Empty;
        }

        // Splitting on single spaces with RemoveEmptyEntries collapses runs of spaces, so "dog
        // park" and "dog park" share a key.
        var tokens = normalizedText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            return string.Empty;
        }

        for (var index = 0; index < tokens.Length; index++)
        {
            tokens[index] = SingularizeToken(tokens[index]);
        }

        return string.Join(" ", tokens);
    }

    private static KeywordCandidate CreateOutputCandidate(KeywordCandidate candidate, string normalizedText)
    {
        // InitialWeight and GenerationScore fill each other in when one is null.
        return new KeywordCandidate
        {
            Text = string.IsNullOrWhiteSpace(candidate.Text) ? candidate.EffectiveText : candidate.Text,
            NormalizedText = normalizedText,
            Source = candidate.Source,
            InitialWeight = candidate.InitialWeight ?? candidate.GenerationScore,
            Keyword = normalizedText,
            Position = candidate.Position,
            IsFallback = candidate.IsFallback,
            GenerationScore = candidate.GenerationScore ?? candidate.InitialWeight,
            Notes = candidate.Notes
        };
    }

    private static string? ResolveNormalizedText(KeywordCandidate candidate)
    {
        // A normalized text already on the candidate takes precedence; it is not normalized again.
        if (!string.IsNullOrWhiteSpace(candidate.NormalizedText))
        {
            return candidate.NormalizedText;
        }

        return KeywordNormalizationService.NormalizeKeywordText(candidate.EffectiveText);
    }

    /// <summary>
    /// Regular English singularization for a single (already case-insensitive) token.
    /// Irregular forms are resolved from the explicit map first; otherwise standard
    /// suffix-based plural rules are applied. Tokens without a recognized plural marker
    /// ("bus", "boss") are returned unchanged.
    /// </summary>
    private static string SingularizeToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return string.Empty;
        }

        if (IrregularSingularForms.TryGetValue(token, out var irregular))
        {
            return irregular;
        }

        // Tokens of three characters or fewer are kept as is, so "gas" and "bus" are not stripped;
        // irregulars are checked first so "men" still maps.
        if (token.Length <= 3)
        {
            return token;
        }

        // puppies -> puppy, cities -> city
        if (token.EndsWith("ies", StringComparison.OrdinalIgnoreCase) && token.Length > 4)
        {
            return token[..^3] + "y";
        }

        // halves -> half (crude, conservative f/fe handling)
        if (token.EndsWith("ves", StringComparison.OrdinalIgnoreCase) && token.Length > 4)
        {
            return token[..^3] + "f";
        }

        // boxes -> box, buses -> bus, watches -> watch, pushes -> push
        if ((token.EndsWith("ses", StringComparison.OrdinalIgnoreCase)
                || token.EndsWith("xes", StringComparison.OrdinalIgnoreCase)
                || token.EndsWith("zes", StringComparison.OrdinalIgnoreCase)
                || token.EndsWith("ches", StringComparison.OrdinalIgnoreCase)
                || token.EndsWith("shes", StringComparison.OrdinalIgnoreCase))
            && token.Length > 4)
        {
            // Strips "es", e.g. "boxes" to "box"; "houses" becomes "hous", which still differs
            // from "house".
            return token[..^2];
        }

        // dogs -> dog; but keep tokens that are not regular plurals
        if (token.EndsWith('s')
            && !token.EndsWith("ss", StringComparison.OrdinalIgnoreCase)
            && !token.EndsWith("us", StringComparison.OrdinalIgnoreCase)
            && !token.EndsWith("is", StringComparison.OrdinalIgnoreCase))
        {
            return token[..^1];
        }

        return token;
    }
}
