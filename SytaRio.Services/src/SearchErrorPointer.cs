using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>Lays out a search-query error as a query excerpt and a caret pointer beneath it.</summary>
/// <remarks>
/// Long queries are cut to an excerpt around the error with ellipses at the cut ends, and the pointer
/// is offset by exactly the number of ellipsis characters prepended.
/// </remarks>
public static class SearchErrorPointer
{
    /// <summary>Default number of query characters shown around the error.</summary>
    private const int DefaultWindow = 56;

    /// <summary>The character shown where text was cut.</summary>
    private const char Ellipsis = '…';

    /// <summary>
    /// Renders the query excerpt and the caret pointer for an error.
    /// </summary>
    /// <param name="input">The query as typed.</param>
    /// <param name="error">The parse error, carrying the offset the caret marks.</param>
    /// <param name="window">The excerpt width, in characters.</param>
    public static SearchErrorPointerLines Render(string input, SearchParseError error, int window = DefaultWindow)
    {
        ArgumentNullException.ThrowIfNull(error);

        string query = Flatten(input);
        // Below 8 columns the excerpt would hold too little query beside two ellipses, so smaller
        // windows are raised to 8.
        if (window < 8)
        {
            window = 8;
        }

        int offset = Math.Clamp(error.Offset, 0, query.Length);
        // The length is clipped so the caret run never extends past the query's end.
        int length = Math.Clamp(error.Length, 0, query.Length - offset);
        if (length == 0)
        {
            // A zero-length error, such as one at end of input, still gets one caret unless the
            // query is empty.
            length = query.Length == 0 ? 0 : 1;
        }

        // Short queries fit whole: no ellipses, and the pointer sits at the error's own offset.
        if (query.Length <= window)
        {
            return new SearchErrorPointerLines(query, Pointer(offset, length));
        }

        // Place the error a third of the way into the window, then shift it when it would run off either end.
        int start = Math.Max(0, Math.Min(offset - window / 3, query.Length - window));
        // Example: a 100-character query, window 56, error at 70: start is min(70-18, 44)=44, end
        // is 100, so only a leading ellipsis is added and the pointer sits at 70-44+1=27.
        int end = Math.Min(query.Length, start + window);
        bool leading = start > 0;
        bool trailing = end < query.Length;

        string excerpt = query[start..end];
        string prefix = leading ? Ellipsis.ToString() : string.Empty;
        string rendered = prefix + excerpt + (trailing ? Ellipsis.ToString() : string.Empty);

        // The pointer is offset by exactly the number of ellipsis characters prepended.
        int pointerOffset = offset - start + prefix.Length;
        int pointerRun = prefix.Length + excerpt.Length;
        // The caret run is cut at the excerpt's end so it never sits under the trailing ellipsis
        // or beyond.
        int pointerLength = Math.Min(length, pointerRun - pointerOffset);

        return new SearchErrorPointerLines(rendered, Pointer(pointerOffset, Math.Max(pointerLength, 1)));
    }

    #region Helpers

    /// <summary>A pointer line with the caret run under the right columns, or empty when nothing is wrong.</summary>
    private static string Pointer(int offset, int length)
    {
        // Only an empty query reaches here with offset and length both zero, giving no pointer
        // line.
        if (offset <= 0 && length <= 0)
        {
            return string.Empty;
        }

        return new string(' ', Math.Max(offset, 0)) + new string('^', Math.Max(length, 1));
    }

    /// <summary>Replaces control characters with spaces so the query excerpt stays on one line.</summary>
    private static string Flatten(string? input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        char[] chars = input.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            // Tabs and newlines would misalign the caret line or break the excerpt onto several
            // lines; each becomes one space, so character offsets stay unchanged.
            if (chars[i] is '\t' or '\n' or '\r' || char.IsControl(chars[i]))
            {
                chars[i] = ' ';
            }
        }

        return new string(chars);
    }

    #endregion
}

/// <summary>A rendered search error: the query excerpt and the caret pointer beneath it.</summary>
public sealed record SearchErrorPointerLines(string Query, string Pointer);
