using SytaRio.Core.Interfaces;

namespace SytaRio.Services;

/// <summary>
/// Thrown before a paid AI-tagging step (a model call or a metadata apply) when neither the
/// licence nor the trial grants the <c>ai.tagging</c> module any more.
/// </summary>
public sealed class AiTaggingEntitlementDeniedException : Exception
{
    public const string Module = "ai.tagging";

    public AiTaggingEntitlementDeniedException()
        : base("AI tagging is not available: the trial has ended and no licence grants it.")
    {
    }

    /// <summary>Without a gate (tools and tests that build the services by hand) nothing is gated.</summary>
    public static bool IsAllowed(ITrialFeatureGate? gate) => gate is null || gate.IsEntitled(Module);

    public static void ThrowIfDenied(ITrialFeatureGate? gate)
    {
        if (!IsAllowed(gate))
            throw new AiTaggingEntitlementDeniedException();
    }
}
