using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Computes the device integrity fingerprint at the startup decision seam.
/// Hardware identifiers are hashed into a single SHA-256 digest that never leaves the
/// device in raw form.
/// </summary>
public interface IIntegrityFingerprintService
{
    /// <summary>
    /// Computes the complete integrity fingerprint — every available hardware identifier
    /// combined into a SHA-256 digest.
    /// </summary>
    IntegrityFingerprint Compute();

    /// <summary>
    /// Computes a proof value for the supplied verifier-issued nonce against a fresh
    /// primary volume-serial sample. Raw identifiers never leave the device.
    /// </summary>
    string ComputeProof(string nonce);
}
