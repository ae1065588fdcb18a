using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Builds the versioned fingerprint from one collected profile: the point-
/// scored hardware decision plus the fields no comparator scores and the
/// infrastructure salt. Pure — composition never reads anything outside
/// <paramref name="profile"/> and the optional salt, carries a root-image
/// digest escalation into the shared decision, surfaces a partial/failed
/// collection as <see cref="ComparisonVerdict.COLLECTION_FAILED"/> rather
/// than SYSTEM_CHANGED, privacy-seals generic drive-serial placeholders
/// across both hashes and reason codes, and is shared by verification and
/// self-test verification so their hashes agree.
/// </summary>
public interface IFingerprintBuilder
{
    /// <param name="profile">The collected snapshot.</param>
    /// <param name="salt">The multi-user infrastructure salt, or null when absent.</param>
    FingerprintResult Build(HardwareProfile profile, string? salt = null);
}
