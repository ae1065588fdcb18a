using System.Text.Json;

namespace SytaRio.Services;

/// <summary>
/// Reads the locale → text map a rule carries next to its stable <c>name</c>.
/// The JSON decides which languages a rule ships in; this copies them all and
/// leaves the choice of one to the caller, because the caller is the only one
/// that knows whether the real user has picked a language yet.
/// </summary>
internal static class RuleMessages
{
  /// <summary>
  /// The language of the bare string form, and the fallback when a rule has
  /// no text in the requested language.
  /// </summary>
  public const string DefaultLanguage = "en";

  /// <summary>
  /// Reads the optional object, keyed by language code. The bare form — one
  /// string — is the same as that object with only the code in it, so both
  /// land on the same shape and the rest of this type never has to care which
  /// a file used.
  /// </summary>
  public static IReadOnlyDictionary<string, string> Read(JsonElement? element)
  {
    // Keys compare ignoring case, so "EN" and "en" land on one entry and a later duplicate
    // overwrites the earlier one.
    Dictionary<string, string> messages = new(StringComparer.OrdinalIgnoreCase);

    // Any other kind, including a missing element, yields an empty map, and Pick then returns
    // null.
    switch (element?.ValueKind)
    {
      case JsonValueKind.Object:
        foreach (JsonProperty property in element.Value.EnumerateObject())
        {
          // Non-string values (numbers, nested objects, null) are skipped silently rather than
          // failing the whole rule.
          if (property.Value.ValueKind == JsonValueKind.String)
          {
            Add(messages, property.Name, property.Value.GetString());
          }
        }

        break;

      case JsonValueKind.String:
        // A bare string is stored under the default language, so Pick finds it whatever language
        // is asked for when nothing else exists.
        Add(messages, DefaultLanguage, element.Value.GetString());
        break;
    }

    return messages;
  }

  /// <summary>
  /// The text for <paramref name="language"/>, or — when the rule has nothing
  /// in that language — the <see cref="DefaultLanguage"/> one, so someone
  /// asking for a language a rule never heard of, or no language at all,
  /// still gets something they can read. <c>null</c> when neither exists.
  /// </summary>
  public static string? Pick(IReadOnlyDictionary<string, string> messages, string? language)
  {
    // A blank language goes straight to the default text rather than trying an empty key.
    return !string.IsNullOrWhiteSpace(language) && messages.TryGetValue(language, out string? message)
      ? message
      : messages.TryGetValue(DefaultLanguage, out string? fallback) ? fallback : null;
  }

  /// <summary>
  /// Substitutes <c>{name}</c> with each argument's value, so a message can
  /// name values worked out at run time.
  /// </summary>
  public static string? Render(string? template, IReadOnlyDictionary<string, string>? arguments)
  {
    if (string.IsNullOrWhiteSpace(template))
    {
      return null;
    }

    if (arguments is null || arguments.Count == 0)
    {
      return template;
    }

    string result = template;
    foreach (KeyValuePair<string, string> argument in arguments)
    {
      // Replacements run in dictionary order over the growing result, so a value that itself
      // contains "{other}" can be substituted again by a later argument.
      result = result.Replace("{" + argument.Key + "}", argument.Value, StringComparison.Ordinal);
    }

    return result;
  }

  private static void Add(Dictionary<string, string> messages, string? language, string? text)
  {
    if (string.IsNullOrWhiteSpace(language) || string.IsNullOrWhiteSpace(text))
    {
      return;
    }

    // Both sides are trimmed, so " fr " and "fr" are the same key.
    messages[language.Trim()] = text.Trim();
  }
}
