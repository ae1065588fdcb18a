/*
 * Maps each folder card icon size to a card width, and turns a stored size name back into a size.
 */
namespace SytaRio.Core.Models;

public static class FolderCardIconSizes
{
    public const FolderCardIconSize Default = FolderCardIconSize.Medium;

    /// <summary>
    /// Any value outside the four named sizes gets 104, the Medium width.
    /// </summary>
    public static double CardWidth(FolderCardIconSize size) =>
        size switch
        {
            FolderCardIconSize.Small => 72,
            FolderCardIconSize.Medium => 104,
            FolderCardIconSize.Large => 144,
            FolderCardIconSize.ExtraLarge => 208,
            _ => 104
        };

    /// <summary>
    /// Trims the text and matches it against size names, ignoring letter case, so " large " gives
    /// Large; null, blank or unmatched text gives null.
    /// </summary>
    public static FolderCardIconSize? Parse(string? stored)
    {
        var text = stored?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        foreach (var value in Enum.GetValues<FolderCardIconSize>())
        {
            if (string.Equals(value.ToString(), text, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        return null;
    }
}
