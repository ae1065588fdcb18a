using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Compares a stored profile against the current machine under the point
/// model in <see cref="FingerprintScoring"/>. The root-image digest never
/// scores — only an adaptive trust floor at ≥85 — and the
/// grant threshold is a tolerance, not a hostage: above ~62% tampering bound
/// the library pauses entirely, while below the threshold with at least half
/// the expected weight still present, a declared release expansion applies
/// once to the stored fingerprint with the comparison rebased on the new hash
/// and every moved component reported — no substitution, no policy override,
/// full log. Any component marked unknown, or a collection that failed
/// outright, fails the whole comparison with
/// <see cref="ComparisonVerdict.COLLECTION_FAILED"/> — never SYSTEM_CHANGED —
/// and unknown drive-serial placeholders disable only direct serial scoring,
/// never the identity-block cluster; both appear verbatim in the reason codes
/// so a "device not found" label always precedes the reasons.
/// </summary>
public interface IFingerprintComparer
{
    /// <summary>
    /// Both profiles are compared under the same point model; a failed or unknown collection yields
    /// COLLECTION_FAILED rather than SYSTEM_CHANGED, so callers must not treat that verdict as a
    /// changed machine.
    /// </summary>
    ComparisonResult Compare(HardwareProfile storedProfile, HardwareProfile currentProfile);
}
