using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>Computes metadata-code completions for the Search field's autocomplete dropdown.</summary>
/// <remarks>
/// <para>
/// The completer mirrors the lexer's token rules: it walks the input with its own skip functions and
/// tests whether the caret falls inside an <c>@code</c> token. Because the walk mirrors tokenisation,
/// a caret <em>inside</em> a quoted value or a <c>(value)</c> is never mistaken for an <c>@code</c>.
/// </para>
/// <para>
/// The token is the run of code characters between the <c>@</c> and the caret; the matched range
/// covers the whole code name from its <c>@</c>, so choosing a completion replaces the code name and
/// leaves any <c>(value)</c> after it untouched.
/// </para>
/// </remarks>
public static class SearchCodeCompletion
{
    /// <summary>
    /// Suggests completions for the code the caret is in or just after; returns <see langword="null"/>
    /// when no dropdown should open.
    /// </summary>
    /// <param name="input">The current contents of the search box.</param>
    /// <param name="caretOffset">The caret position within <paramref name="input"/>.</param>
    /// <param name="limit">The most suggestions to return.</param>
    public static SearchCodeCompletionResult? Suggest(string input, int caretOffset, int limit = 12)
    {
        // A null input behaves as an empty box, and an out-of-range caret is pinned to the text's
        // ends rather than throwing.
        string text = input ?? string.Empty;
        int caret = Math.Clamp(caretOffset, 0, text.Length);
        if (!TryFindCodeToken(text, caret, out int atSign, out int codeEnd, out bool hasValue))
        {
            return null;
        }

        // Only the part before the caret is matched, so a caret in the middle of "@wid|th" ranks
        // against "wid" while the whole "width" is still replaced.
        string token = text[(atSign + 1)..caret];
        IReadOnlyList<MetadataFieldCode> ranked = Rank(token, limit);
        // An empty ranking yields null rather than an empty result, so the dropdown never opens
        // with no entries.
        return ranked.Count > 0
            ? new SearchCodeCompletionResult(atSign, codeEnd - atSign, token, hasValue, ranked)
            : null;
    }

    #region Token walk (mirrors the lexer's tokenisation)

    private static bool TryFindCodeToken(string text, int caret, out int atSign, out int codeEnd, out bool hasValue)
    {
        atSign = -1;
        codeEnd = -1;
        hasValue = false;

        int index = 0;
        while (index < text.Length)
        {
            char character = text[index];
            if (char.IsWhiteSpace(character))
            {
                index++;
                continue;
            }

            // Operators and parentheses are single-character tokens; a '(' reached here is
            // grouping, because a value's '(' is consumed right after its code.
            if (character is '&' or '|' or '!' or '(' or ')')
            {
                index++;
                continue;
            }

            if (character == '@')
            {
                int tokenStart = index;
                index++;
                while (index < text.Length && IsCodeCharacter(text[index]))
                {
                    index++;
                }

                int tokenEnd = index;
                bool followedByValue = index < text.Length && text[index] == '(';

                // The caret counts as inside when it sits after the '@' up to just past the last
                // code character; a caret before the '@' belongs to the previous token.
                if (caret > tokenStart && caret <= tokenEnd)
                {
                    atSign = tokenStart;
                    codeEnd = tokenEnd;
                    hasValue = followedByValue;
                    return true;
                }

                // The value is skipped only after the caret test fails, so its contents, quotes
                // included, are never rescanned as tokens.
                if (followedByValue)
                {
                    // Steps over the '(' so SkipFieldValue starts on the value's first character.
                    index++;
                    SkipFieldValue(text, ref index);
                }

                continue;
            }

            // Anything else is a bare word; an '@' inside a word never starts a code because the
            // word is consumed whole.
            SkipWord(text, ref index);
        }

        return false;
    }

    /// <summary>Skips a <c>@code(value)</c> run, honouring <c>""</c> escapes inside the quotes.</summary>
    private static void SkipFieldValue(string text, ref int index)
    {
        // An unclosed value runs to the end of the text, which ends the walk without a match.
        while (index < text.Length)
        {
            if (text[index] == '"')
            {
                index++;
                SkipQuotedRun(text, ref index);
                continue;
            }

            // A ')' ends the value only outside quotes; quoted runs are skipped first, so "a)b"
            // inside quotes does not close it.
            if (text[index] == ')')
            {
                index++;
                return;
            }

            index++;
        }
    }

    /// <summary>Skips a bare word, stopping on whitespace or an operator character.</summary>
    private static void SkipWord(string text, ref int index)
    {
        while (index < text.Length)
        {
            char character = text[index];
            if (char.IsWhiteSpace(character) || character is '&' or '|' or '!' or '(' or ')')
            {
                return;
            }

            if (character == '"')
            {
                index++;
                SkipQuotedRun(text, ref index);
                continue;
            }

            index++;
        }
    }

    /// <summary>Skips the continuation of a quoted run, treating <c>""</c> as an escaped quote.</summary>
    private static void SkipQuotedRun(string text, ref int index)
    {
        while (index < text.Length)
        {
            if (text[index] != '"')
            {
                index++;
                continue;
            }

            // A doubled quote is an escape and keeps the run open; a single quote closes it and is
            // consumed.
            if (index + 1 < text.Length && text[index + 1] == '"')
            {
                index += 2;
                continue;
            }

            index++;
            return;
        }
    }

    #endregion

    #region Ranking

    /// <summary>
    /// Ranks the catalogue against the code typed so far — case-insensitively — putting prefix matches
    /// first, then substring matches, each shortest first. An empty token returns the first
    /// <paramref name="limit"/> codes in ordinal order.
    /// </summary>
    private static IReadOnlyList<MetadataFieldCode> Rank(string token, int limit)
    {
        IReadOnlyList<MetadataFieldCode> codes = MetadataFieldCodes.CuratedAll;
        if (token.Length == 0)
        {
            // With nothing typed yet, every code qualifies, so ordinal order gives a stable,
            // predictable list.
            return codes.OrderBy(code => code.Code, StringComparer.Ordinal).Take(limit).ToList();
        }

        IOrderedEnumerable<MetadataFieldCode> prefix = codes
            .Where(code => code.Code.StartsWith(token, StringComparison.OrdinalIgnoreCase))
            .OrderBy(code => code.Code.Length)
            .ThenBy(code => code.Code, StringComparer.Ordinal);

        // Prefix matches are excluded here so a code never appears in both groups.
        IOrderedEnumerable<MetadataFieldCode> contains = codes
            .Where(code => !code.Code.StartsWith(token, StringComparison.OrdinalIgnoreCase)
                && code.Code.Contains(token, StringComparison.OrdinalIgnoreCase))
            .OrderBy(code => code.Code.Length)
            .ThenBy(code => code.Code, StringComparer.Ordinal);

        // Concat keeps all prefix matches ahead of all substring matches; the limit is applied
        // only after, so substring matches appear only when prefixes leave room.
        return prefix.Concat(contains).Take(limit).ToList();
    }

    #endregion

    #region Character classes

    /// <summary>Characters an <c>@code</c> token may carry: letters, digits, dots and underscores.</summary>
    private static bool IsCodeCharacter(char character)
        => char.IsLetterOrDigit(character) || character is '.' or '_';

    #endregion
}

/// <summary>
/// A metadata-code completion offer, as returned by <see cref="SearchCodeCompletion.Suggest"/>.
/// </summary>
/// <param name="ReplaceStart">Where the replaced range begins — the code's <c>@</c> sigil.</param>
/// <param name="ReplaceLength">The replaced range's length, covering the whole typed code name.</param>
/// <param name="Token">The partial code being typed, as typed — drives the prefix highlight.</param>
/// <param name="HasValue">Whether the code is already followed by a <c>(value filter)</c>.</param>
/// <param name="Codes">Completions for the token, best first.</param>
public sealed record SearchCodeCompletionResult(
    int ReplaceStart,
    int ReplaceLength,
    string Token,
    bool HasValue,
    IReadOnlyList<MetadataFieldCode> Codes);
