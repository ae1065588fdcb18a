/*
 * Sorts restore outcomes by whether the file may have changed.
 */
namespace SytaRio.Core.Models;

public static class MetadataRestoreOutcomes
{
    /// <summary>
    /// Returns true for four outcomes (Restored, PartlyRestored, OutcomeUnknown and TargetChanged)
    /// and false for every other outcome.
    /// </summary>
    public static bool TheFileMayBeSomethingElseNow(MetadataRestoreOutcome outcome) =>
        outcome is MetadataRestoreOutcome.Restored
            or MetadataRestoreOutcome.PartlyRestored
            or MetadataRestoreOutcome.OutcomeUnknown
            or MetadataRestoreOutcome.TargetChanged;
}
