/*
 * Turns a list of keyword candidates into normalized ones in the same order. Each candidate's
 * source text is taken from Text, then Keyword, then NormalizedText, and run through
 * NormalizeKeywordText. Candidates whose result is blank are dropped. The rest are rebuilt with
 * the normalized text in both NormalizedText and Keyword. No work is awaited, so the result comes
 * back as an already completed task, and duplicates are kept for a later stage.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed partial class KeywordNormalizationService : IKeywordNormalizationService
{
    public Task<IReadOnlyList<KeywordCandidate>> NormalizeAsync(
        IReadOnlyList<KeywordCandidate> candidates,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        // An empty input returns a shared empty array without allocating a list.
        if (candidates.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<KeywordCandidate>>(Array.Empty<KeywordCandidate>());
        }

        var normalizedCandidates = new List<KeywordCandidate>(candidates.Count);

        for (var index = 0; index < candidates.Count; index++)
        {
            // Cancellation is checked once per candidate, so a long list can stop partway through.
            cancellationToken.ThrowIfCancellationRequested();

            var candidate = candidates[index];
            var sourceText = ResolveSourceText(candidate);
            var normalizedText = NormalizeKeywordText(sourceText);

            // Dropped candidates make the output shorter than the input, so indexes do not line up
            // between the two lists.
            if (string.IsNullOrWhiteSpace(normalizedText))
            {
                continue;
            }

            // InitialWeight and GenerationScore each fall back to the other, so a candidate with
            // only one of them ends up with both set to that value; Position is carried over
            // unchanged.
            normalizedCandidates.Add(new KeywordCandidate
            {
                Text = string.IsNullOrWhiteSpace(candidate.Text) ? sourceText : candidate.Text,
                NormalizedText = normalizedText,
                Source = candidate.Source,
                InitialWeight = candidate.InitialWeight ?? candidate.GenerationScore,
                Keyword = normalizedText,
                Position = candidate.Position,
                IsFallback = candidate.IsFallback,
                GenerationScore = candidate.GenerationScore ?? candidate.InitialWeight,
                Notes = candidate.Notes
            });
        }

        return Task.FromResult<IReadOnlyList<KeywordCandidate>>(normalizedCandidates);
    }

    private static string ResolveSourceText(KeywordCandidate candidate)
    {
        if (!string.IsNullOrWhiteSpace(candidate.Text))
        {
            return candidate.Text;
        }

        if (!string.IsNullOrWhiteSpace(candidate.Keyword))
        {
            return candidate.Keyword;
        }

        // Returned as is even when blank, which then leads to the candidate being dropped if
        // normalization also yields blank text.
        return candidate.NormalizedText;
    }

    private static bool IsOuterTrimChar(char ch)
    {
        return char.IsWhiteSpace(ch) || char.IsPunctuation(ch);
    }
}
