namespace SytaRio.App.Avalonia.Controls;

/// <summary>One choice of the release-override picker: the stored code and the text shown for it.</summary>
public sealed class OverrideOption
{
    public string Code { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public override string ToString() => DisplayName;
}
