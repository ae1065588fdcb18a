/*
 * Builds a hardware fingerprint by walking a fixed, ordered list of field names and normalizing
 * each field's value from the profile. Each field is weighted by its configured weight scaled by a
 * reliability score. Valid fields are joined into a canonical "name=value|" string, which gets an
 * optional trimmed salt prefix and is then hashed with SHA-256. The weighted score is the applied
 * weight as a percentage of the total configured weight, and a detail record for every field is
 * returned with it.
 */
using System.Text;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.SystemDiagnostics.Utilities;

namespace SytaRio.Services;

/// <summary>
/// Default fingerprint builder implementation.
/// </summary>
public sealed class FingerprintBuilder : IFingerprintBuilder
{
    /// <inheritdoc />
    public FingerprintResult Build(HardwareProfile profile, string? salt = null)
    {
        var fieldResults = new List<FingerprintFieldResult>();
        var canonicalBuilder = new StringBuilder();
        // Every field's configured weight counts toward the maximum, even when the field is
        // invalid, so missing fields pull the weighted score down.
        var maximumWeight = 0.0d;
        var appliedWeight = 0.0d;

        // The canonical string follows this order, so reordering the list changes every hash.
        foreach (var fieldName in HardwareFingerprintFieldNames.OrderedFields)
        {
            var configuredWeight = ReliabilityHelper.GetConfiguredWeight(fieldName);
            maximumWeight += configuredWeight;

            var rawValue = profile.GetFingerprintFieldValue(fieldName);
            var normalizedValue = NormalizationHelper.NormalizeIdentifier(rawValue);
            // A null normalized value marks the field invalid, and it keeps a reliability of 0 and
            // the default note.
            var valid = normalizedValue is not null;
            var reliabilityScore = 0.0d;
            var notes = "Missing or unreliable value.";

            if (valid)
            {
                (reliabilityScore, notes) = ReliabilityHelper.GetReliability(fieldName, normalizedValue!, profile.IsVirtualMachine);
            }

            // Example: a configured weight of 20 with reliability 0.5 contributes 10.
            var fieldWeight = valid ? configuredWeight * reliabilityScore : 0.0d;
            appliedWeight += fieldWeight;

            if (valid)
            {
                // Only valid fields enter the hash input, so a field that goes missing changes the
                // hash.
                canonicalBuilder.Append(fieldName)
                    .Append('=')
                    .Append(normalizedValue)
                    .Append('|');
            }

            // Rounding affects only the reported values; the running sum uses the unrounded
            // weight.
            fieldResults.Add(new FingerprintFieldResult
            {
                Name = fieldName,
                Value = rawValue,
                NormalizedValue = normalizedValue,
                Valid = valid,
                ConfiguredWeight = configuredWeight,
                AppliedWeight = Math.Round(fieldWeight, 2),
                ReliabilityScore = Math.Round(reliabilityScore, 4),
                Notes = notes
            });
        }

        // A whitespace-only salt is ignored; otherwise "salt|" goes first, e.g. "abc|name=value|".
        if (!string.IsNullOrWhiteSpace(salt))
        {
            canonicalBuilder.Insert(0, salt.Trim() + "|");
        }

        var hash = HashHelper.ComputeSha256(canonicalBuilder.ToString());
        // Example: 45 applied out of 60 maximum gives 75.00; a zero maximum yields 0 instead of
        // dividing by zero.
        var weightedScore = maximumWeight <= 0.0d ? 0.0d : Math.Round(appliedWeight / maximumWeight * 100.0d, 2);

        return new FingerprintResult
        {
            FingerprintHash = hash,
            WeightedScore = weightedScore,
            IsVirtualMachine = profile.IsVirtualMachine,
            IsSuspiciousVirtualMachineClone = profile.IsSuspiciousVirtualMachineClone,
            Fields = fieldResults
        };
    }
}
