namespace SytaRio.Services;

/// <summary>
/// Finds the first complete JSON object inside a model reply that wraps it in prose or code fences.
/// Braces inside JSON strings (and escaped quotes) do not count towards the nesting depth.
/// </summary>
public sealed class AiJsonExtractor
{
    public string? ExtractFirstJsonObject(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return null;

        for (var start = text.IndexOf('{'); start >= 0; start = text.IndexOf('{', start + 1))
        {
            var end = FindObjectEnd(text, start);
            if (end > start)
                return text[start..(end + 1)];
        }

        return null;
    }

    private static int FindObjectEnd(string text, int start)
    {
        var depth = 0;
        var inString = false;
        var escaped = false;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (inString)
            {
                if (escaped)
                    escaped = false;
                else if (c == '\\')
                    escaped = true;
                else if (c == '"')
                    inString = false;
                continue;
            }

            switch (c)
            {
                case '"':
                    inString = true;
                    break;
                case '{':
                    depth++;
                    break;
                case '}':
                    depth--;
                    if (depth == 0)
                        return i;
                    break;
            }
        }

        return -1;
    }
}
