using Avalonia.Media;

namespace SytaRio.App.Avalonia.Controls;

/// <summary>One release-validation reason as the panel lists it, with its severity label and colour.</summary>
public sealed class ValidationReasonItem
{
    public string SeverityLabel { get; init; } = string.Empty;

    public IBrush? SeverityBrush { get; init; }

    public string Message { get; init; } = string.Empty;

    public string? Hint { get; init; }
}
