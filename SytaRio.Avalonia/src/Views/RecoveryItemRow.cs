namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// One backup file set aside for recovery, as listed to the user.
/// </summary>
public sealed record RecoveryItemRow(string FileName, string FullPath, string Description)
{
    /// <summary>True when the row carries a path to the file on disk.</summary>
    public bool HasPath => !string.IsNullOrWhiteSpace(FullPath);
}
