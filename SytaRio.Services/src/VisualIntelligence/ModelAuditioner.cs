using System;
using System.Collections.Generic;
using System.Linq;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Multi-Model Image Audition — model seçimi.
///
/// <para>Aday modelleri seçilmiş patch'lerde çalıştırır, skoru <c>ModelAuditionScorer</c> ile hesaplar
/// ve bir seçim kararı verir. 2'den az aday varsa adım atlanır ve varsayılan model kullanılır.</para>
///
/// <para>En yüksek skor kazanır; skorlar birbirine çok yakınsa hızlı/muhafazakâr model tercih edilir.
/// Sonuç <c>ModelSelectionResult</c>; çağıran kazananı kaydeder/işler.</para>
/// </summary>
public static class ModelAuditioner
{
    /// <summary>
    /// The gap is inclusive: 0.90 and 0.88 tie, 0.90 and 0.879 do not.
    /// </summary>
    private const double TieEpsilon = 0.02;  // bu kadar veya daha az farklı skorlar eşit sayılır ve denge kuralıyla seçilir

    public static ModelSelectionResult Audition(
        IReadOnlyList<UpscaleModelProfile> candidates,
        RasterImage<Rgb24> source,
        IReadOnlyList<PatchRegion> patches,
        ImageContentKind kind,
        string defaultModelId,
        IModelAuditionRunner runner)
    {
        // Audition needs at least two candidates to compare; with one or none the default is
        // returned unscored and Selected is false.
        if (candidates.Count < 2)
        {
            return new ModelSelectionResult(
                defaultModelId, false,
                $"Audition skipped ({candidates.Count} candidate) → default {defaultModelId}.",
                Array.Empty<ModelAuditionScore>());
        }

        var scores = new List<ModelAuditionScore>();
        foreach (UpscaleModelProfile c in candidates)
        {
            var patchMetrics = new List<PatchMetrics>();
            foreach (PatchRegion patch in patches)
            {
                PatchMetrics m = runner.RunPatch(c, source, patch);
                // Null results are dropped, so a model is scored only on the patches it completed.
                if (m is not null) patchMetrics.Add(m);
            }
            // A model with no usable patches gets no score and cannot win.
            if (patchMetrics.Count == 0) continue;
            scores.Add(ModelAuditionScorer.Score(c, patchMetrics, kind));
        }

        if (scores.Count == 0)
        {
            return new ModelSelectionResult(defaultModelId, false, "No model could be auditioned → default.", Array.Empty<ModelAuditionScore>());
        }

        List<ModelAuditionScore> ranked = scores.OrderByDescending(s => s.Score).ToList();
        ModelAuditionScore best = ranked[0];

        // Ties are measured against the top score only, so models can join the tie even if they
        // are further apart from each other.
        List<ModelAuditionScore> tied = ranked.Where(s => best.Score - s.Score <= TieEpsilon).ToList();
        if (tied.Count > 1)
        {
            // Within a tie, lower total runtime wins, then lower hallucination tendency, then
            // higher priority; this can pick a model with a lower score than the top one.
            best = tied
                .OrderBy(s => s.TotalRuntimeMs)
                .ThenBy(s => Tendency(candidates, s.ModelId))
                .ThenByDescending(s => Priority(candidates, s.ModelId))
                .First();
        }

        string explanation = tied.Count > 1
            ? $"Selected {best.ModelId} (score {best.Score:0.000}); {tied.Count} models within {TieEpsilon} → tie-broken by speed/conservatism."
            : $"Selected {best.ModelId} (score {best.Score:0.000}).";

        return new ModelSelectionResult(best.ModelId, true, explanation, ranked);
    }

    /// <summary>
    /// An id missing from the candidate list counts as the worst tendency (1.0) and the lowest
    /// priority (0).
    /// </summary>
    private static double Tendency(IReadOnlyList<UpscaleModelProfile> c, string id)
        => c.FirstOrDefault(p => p.Id == id)?.HallucinationTendency ?? 1.0;

    private static int Priority(IReadOnlyList<UpscaleModelProfile> c, string id)
        => c.FirstOrDefault(p => p.Id == id)?.Priority ?? 0;
}
