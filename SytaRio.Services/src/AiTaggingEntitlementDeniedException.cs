using SytaRio.Core;
using SytaRio.Core.Interfaces;

namespace SytaRio.Services;

/// <summary>
/// Raised when AI tagging is asked for while neither the licence nor the trial entitles the
/// "ai.tagging" module. A missing gate entitles nothing.
/// </summary>
public sealed class AiTaggingEntitlementDeniedException()
    : InvalidOperationException("AI tagging is not available: the licence or trial does not include it.")
{
    public static bool IsAllowed(ITrialFeatureGate? gate) => gate?.IsEntitled(LicenseModules.AiTagging) == true;

    public static void ThrowIfDenied(ITrialFeatureGate? gate)
    {
        if (!IsAllowed(gate)) throw new AiTaggingEntitlementDeniedException();
    }
}
