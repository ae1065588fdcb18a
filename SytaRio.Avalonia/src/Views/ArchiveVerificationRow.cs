using CommunityToolkit.Mvvm.ComponentModel;
using SytaRio.App.Avalonia.Localization;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// One finding of an archive verification as the window lists it, with the two answers the user may
/// give it (accept the outside change, or restore the metadata baseline).
/// </summary>
public sealed partial class ArchiveVerificationRow(string relativePath, string filePath, string description) : ObservableObject
{
    public string RelativePath { get; } = relativePath;

    public string FilePath { get; } = filePath;

    public string? ObservedSha256 { get; init; }

    [ObservableProperty]
    public partial string Description { get; set; } = description;

    [ObservableProperty]
    public partial bool CanAccept { get; set; }

    [ObservableProperty]
    public partial bool CanRestore { get; set; }

    /// <summary>False while an answer for this row is being carried out.</summary>
    [ObservableProperty]
    public partial bool IsIdle { get; set; } = true;

    /// <summary>The outside change was taken as the file's new state; nothing is left to answer.</summary>
    public void MarkAccepted(bool baselineRetaken)
    {
        CanAccept = false;
        CanRestore = false;
        Description = Localizer.Tr(baselineRetaken ? "ArchiveVerify_AcceptedBaselineRetaken" : "ArchiveVerify_Accepted");
    }

    /// <summary>The metadata was put back from the baseline; nothing is left to answer.</summary>
    public void MarkResolved()
    {
        CanAccept = false;
        CanRestore = false;
        Description = Localizer.Tr("ArchiveVerify_Restored");
    }
}
