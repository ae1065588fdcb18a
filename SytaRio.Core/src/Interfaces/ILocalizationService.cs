using System.Globalization;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Owns the loaded .resx catalogs, the supported-language list, and the RTL mirroring
/// signal. Every other layer asks this service for
/// user-visible text instead of holding literal strings of its own.
/// </summary>
public interface ILocalizationService
{
    /// <summary>
    /// The culture strings and <c>string.Format</c> arguments resolved against — the
    /// ambient <see cref="CultureInfo.CurrentUICulture"/> when it was a supported
    /// language, otherwise the framework's own default resolution. A public guarantee,
    /// not hidden lookup machinery: a caller formatting a locale-sensitive argument
    /// itself (e.g. a date) formats it in this culture, never a hardcoded/invariant one.
    /// </summary>
    CultureInfo CurrentUICulture { get; }

    /// <summary>The language code the catalogs currently resolve against.</summary>
    string CurrentLanguageCode { get; }

    /// <summary>
    /// Returns the normalized form of <paramref name="languageCode"/>, falling back
    /// to the default when it isn't a supported language.
    /// </summary>
    string NormalizeLanguageCode(string? languageCode);

    /// <summary>True for any supported language code.</summary>
    bool IsSupportedLanguage(string? languageCode);

    /// <summary>Returns the catalog string for <paramref name="key"/>, or <paramref name="key"/> itself if missing.</summary>
    string GetString(string key);

    /// <summary>Formats the catalog string for <paramref name="key"/> with the supplied arguments.</summary>
    string GetString(string key, params object[] args);
}
