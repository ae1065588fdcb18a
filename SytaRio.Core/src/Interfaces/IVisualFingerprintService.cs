/*
 * Two overloads compute fingerprints for a file, one taking explicit
 * VisualFingerprintComputationOptions; both accept optional preview bytes, and either may return
 * null.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Computes the perceptual hashes that similar-image search compares.</summary>
public interface IVisualFingerprintService
{
    Task<VisualFingerprintComputationResult?> ComputeImageFingerprintsAsync(string filePath, byte[]? previewBytes = null, CancellationToken ct = default);

    Task<VisualFingerprintComputationResult?> ComputeImageFingerprintsAsync(string filePath, VisualFingerprintComputationOptions options, byte[]? previewBytes = null, CancellationToken ct = default);
}
