using System;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace SytaRio.App.Avalonia.Localization;

/// <summary>
/// Markup extension for UI translations in Avalonia XAML.
/// Usage: {t:Tr Key}
/// </summary>
public class TrExtension : MarkupExtension
{
    public string Key { get; set; } = "";

    public TrExtension() {}
    
    public TrExtension(string key)
    {
        Key = key;
    }

    /// <summary>
    /// The service provider argument is never read here, so callers may pass null.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        try
        {
            // Create a binding that updates when the language changes
            return new Binding
            {
                Path = $"[{Key}]",
                Source = LocalizationService.Instance,
                Mode = BindingMode.OneWay
            };
        }
        catch (Exception)
        {
            // Shows the raw key as the text when the binding cannot be built, so a control is
            // never left blank.
            return Key;
        }
    }
}
