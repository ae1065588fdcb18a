using System.Collections.Generic;
using System.Threading.Tasks;
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Keyword processing over one image path, starting from initial keywords and returning scored
/// results.
/// </summary>
public interface IKeywordProcessingService
{
    /// <summary>
    /// Defaults to 49 keywords and cannot be cancelled; the overload below adds the single-word
    /// switch and a token.
    /// </summary>
    Task<List<KeywordScore>> ProcessKeywordsAsync(
        string imagePath,
        List<string> initialKeywords,
        int targetCount = 49);

    /// <summary>
    /// Keeps the historical service contract stable while honouring the
    /// per-batch single-word requirement: true restricts both model-owned
    /// candidate rediscovery and the selected keyword set to one-token atomic
    /// survivors chosen independently per image.
    /// </summary>
    Task<List<KeywordScore>> ProcessKeywordsAsync(
        string imagePath,
        List<string> initialKeywords,
        int targetCount,
        bool singleWordOnly,
        CancellationToken ct = default);
}
