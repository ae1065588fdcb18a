using System;
using Avalonia;
using Avalonia.Markup.Xaml;

namespace SytaRio.App.Avalonia.Localization;

/// <summary>
/// Markup extension providing localized strings:
/// <c>{ui:Tr ApplicationName}</c>, or with the design-time property syntax
/// <c>{ui:Tr Key=ApplicationName}</c>.
/// </summary>
public sealed class TrExtension : MarkupExtension
{
    public TrExtension()
    {
    }

    public TrExtension(string key) => this.Key = key;

    public string Key { get; set; } = string.Empty;

    /// <summary>Optional .NET format string; {0} is replaced with the localized value.</summary>
    public string? StringFormat { get; set; }

    /// <summary>
    /// Each use gets its own subscription, which pushes a new value on every language switch. An
    /// empty Key yields an empty string.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => Localizer.Instance.GetObservable(this.Key, this.StringFormat).ToBinding();
}
