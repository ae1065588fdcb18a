/*
 * Compares a stored and a current hardware profile field by field over the same ordered field
 * list, normalizing both sides first. Each field is sorted into matching, changed, missing (only
 * the stored profile has a value) or new (only the current one has). Fields absent on both sides
 * are skipped entirely. Two figures are reported: an unweighted exact-match percentage and a
 * percentage weighted by configured weights. The device classification is chosen from the weighted
 * figure only.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.SystemDiagnostics.Utilities;

namespace SytaRio.Services;

/// <summary>
/// Compares two hardware profiles using a stable weighted comparison model.
/// </summary>
public sealed class FingerprintComparer : IFingerprintComparer
{
    /// <inheritdoc />
    public ComparisonResult Compare(HardwareProfile storedProfile, HardwareProfile currentProfile)
    {
        var matchingFields = new List<string>();
        var changedFields = new List<string>();
        var missingFields = new List<string>();
        var newFields = new List<string>();

        // The counts are doubles so the percentage divisions below are floating-point.
        var exactMatchCount = 0.0d;
        var comparedCount = 0.0d;
        var exactWeightSum = 0.0d;
        var weightedScore = 0.0d;

        foreach (var fieldName in HardwareFingerprintFieldNames.OrderedFields)
        {
            var storedValue = NormalizationHelper.NormalizeIdentifier(storedProfile.GetFingerprintFieldValue(fieldName));
            var currentValue = NormalizationHelper.NormalizeIdentifier(currentProfile.GetFingerprintFieldValue(fieldName));
            var configuredWeight = ReliabilityHelper.GetConfiguredWeight(fieldName);

            // Skipping fields that are absent on both sides keeps them out of both denominators,
            // so they neither help nor hurt the result.
            if (storedValue is null && currentValue is null)
            {
                continue;
            }

            comparedCount++;
            // Changed, missing and new fields all add to the denominator, so each of them lowers
            // the weighted percentage.
            exactWeightSum += configuredWeight;

            if (storedValue is not null && currentValue is not null)
            {
                // Ordinal comparison means an exact, case-sensitive match on the normalized
                // values.
                if (string.Equals(storedValue, currentValue, StringComparison.Ordinal))
                {
                    exactMatchCount++;
                    weightedScore += configuredWeight;
                    matchingFields.Add(fieldName);
                }
                else
                {
                    changedFields.Add(fieldName);
                }
            }
            else if (storedValue is not null)
            {
                missingFields.Add(fieldName);
            }
            else
            {
                newFields.Add(fieldName);
            }
        }

        var exactMatchPercentage = comparedCount <= 0.0d ? 0.0d : Math.Round(exactMatchCount / comparedCount * 100.0d, 2);
        // Example: compared fields weighing 30 and 20 where only the 30 matches give 60.00, a
        // partial match.
        var weightedMatchPercentage = exactWeightSum <= 0.0d ? 0.0d : Math.Round(weightedScore / exactWeightSum * 100.0d, 2);

        // The thresholds are inclusive: 80.00 is LikelySameDevice and 79.99 is partial. When
        // nothing was compared, the percentage is 0, which gives DifferentDevice.
        var classification = weightedMatchPercentage switch
        {
            >= 80.0d => HardwareDeviceClassification.LikelySameDevice,
            >= 60.0d => HardwareDeviceClassification.PartialHardwareMatch,
            _ => HardwareDeviceClassification.DifferentDevice
        };

        return new ComparisonResult
        {
            ExactMatchPercentage = exactMatchPercentage,
            WeightedMatchPercentage = weightedMatchPercentage,
            Classification = classification,
            MatchingFields = matchingFields,
            ChangedFields = changedFields,
            MissingFields = missingFields,
            NewFields = newFields
        };
    }
}
