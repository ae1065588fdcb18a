/*
 * Exposes the shared Localizer's culture, language and string lookups through
 * ILocalizationService, and folds any language code into one of two codes, "en" or "ru".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;

namespace SytaRio.App.Avalonia.Services;

/// <summary>
/// Avalonia desktop implementation of <see cref="ILocalizationService"/> that delegates to the shared
/// <see cref="Localizer.Instance"/>.
/// </summary>
public sealed class AvaloniaLocalizationService : ILocalizationService
{
    /// <summary>
    /// Case-insensitive set that IsSupportedLanguage checks normalized codes against.
    /// </summary>
    private static readonly HashSet<string> SupportedLanguageCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "en",
        "ru"
    };

    public CultureInfo CurrentUICulture => Localizer.Instance.CurrentCulture;

    public string CurrentLanguageCode => Localizer.Instance.CurrentLanguage;

    public string NormalizeLanguageCode(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return "en";
        }

        // A trimmed code starting with "ru" maps to "ru", so " RU-ru " gives "ru"; any other code,
        // such as "de", gives "en".
        return languageCode.Trim().ToLowerInvariant().StartsWith("ru", StringComparison.OrdinalIgnoreCase)
            ? "ru"
            : "en";
    }

    public bool IsSupportedLanguage(string? languageCode) => SupportedLanguageCodes.Contains(NormalizeLanguageCode(languageCode));

    public string GetString(string key) => Localizer.Instance[key];

    public string GetString(string key, params object[] args) => Localizer.Instance.Format(key, args);
}
