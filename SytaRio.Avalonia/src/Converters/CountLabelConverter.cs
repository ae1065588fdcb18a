using System.Globalization;
using Avalonia.Data.Converters;

namespace SytaRio.App.Avalonia.Converters;

/// <summary>
/// Turns a badge's label and its bound count into the badge's data context: the count first and,
/// when the count carries a second (Chinese) figure, that figure after a separator.
/// </summary>
public sealed class CountLabelConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        var count = values.Count > 1 ? values[1] : null;
        return count switch
        {
            ValueTuple<int, int> pair => new CountLabel(pair.Item1.ToString(culture), pair.Item2.ToString(culture), true),
            IFormattable number => new CountLabel(number.ToString(null, culture), string.Empty, false),
            null => new CountLabel("0", string.Empty, false),
            _ => new CountLabel(count.ToString() ?? string.Empty, string.Empty, false),
        };
    }
}

/// <summary>What a count badge shows.</summary>
public sealed record CountLabel(string PrimaryText, string SecondaryText, bool HasChineseCount);
