namespace SytaRio.App.Avalonia.Controls;

/// <summary>One run of text in order, marked when it holds letters of a script other than the text's own.</summary>
internal sealed record HighlightSegment(string Text, bool IsHighlighted);
