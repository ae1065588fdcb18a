using System.Globalization;
using Avalonia.Data.Converters;
using SytaRio.App.Avalonia.Localization;

namespace SytaRio.App.Avalonia.Converters;

/// <summary>Shows a bound on/off setting as the short word under its label.</summary>
public sealed class CheckboxStateConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Localizer.Tr(value is true ? "Common_State_On" : "Common_State_Off");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
