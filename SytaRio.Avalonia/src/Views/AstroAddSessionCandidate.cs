namespace SytaRio.App.Avalonia.Views;

/// <summary>One session offered by <see cref="AstroAddSessionDialog"/> to add frames from.</summary>
public sealed record AstroAddSessionCandidate(string SessionKey, string DisplayName, string Detail, bool IsTurned);
