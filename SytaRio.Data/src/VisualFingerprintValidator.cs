/*
 * Validate throws on the first rule a visual fingerprint breaks; type, profile and at least one
 * hash are required.
 */
using SytaRio.Core.Models;

namespace SytaRio.Data;

/// <summary>
/// Checks a visual fingerprint before it is stored: the columns the table requires are filled
/// and the numbers are in range.
/// </summary>
internal static class VisualFingerprintValidator
{
    public static void Validate(VisualFingerprintRecord fingerprint)
    {
        ArgumentNullException.ThrowIfNull(fingerprint);
        if (string.IsNullOrWhiteSpace(fingerprint.FingerprintType))
            throw new ArgumentException("A visual fingerprint needs a fingerprint type.", nameof(fingerprint));
        if (string.IsNullOrWhiteSpace(fingerprint.FingerprintProfile))
            throw new ArgumentException("A visual fingerprint needs a fingerprint profile.", nameof(fingerprint));
        if (fingerprint.DHash64 is null && fingerprint.PHash64 is null)
            throw new ArgumentException("A visual fingerprint needs at least one hash.", nameof(fingerprint));
        // A null timestamp passes this test; only a value below 0 fails.
        if (fingerprint.TimestampMs is < 0)
            throw new ArgumentOutOfRangeException(nameof(fingerprint), fingerprint.TimestampMs, "The timestamp must not be negative.");
        // A null width or height passes, while 0 or a negative value fails.
        if (fingerprint.SourceWidth is <= 0 || fingerprint.SourceHeight is <= 0)
            throw new ArgumentOutOfRangeException(nameof(fingerprint), "The source size must be positive.");
    }
}
