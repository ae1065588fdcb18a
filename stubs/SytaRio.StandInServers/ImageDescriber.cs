// Part of the stand-in servers (not a language model): answers an attribution request with a
// title, description and keywords derived from what was sent: the image's size, tone and dominant
// colour, and the content words of the prompt.
using System.Text.Json;
using System.Text.RegularExpressions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SytaRio.StandInServers;

internal static partial class ImageDescriber
{
    private static readonly HashSet<string> Instructions = new(StringComparer.OrdinalIgnoreCase)
    {
        "about", "above", "after", "also", "answer", "based", "below", "between", "category", "comma", "describe",
        "description", "each", "exactly", "field", "fields", "following", "format", "from", "have", "image", "images",
        "include", "into", "json", "keyword", "keywords", "less", "like", "list", "more", "most", "must", "only",
        "other", "output", "photo", "photograph", "picture", "please", "provide", "respond", "response", "return",
        "should", "stock", "than", "that", "their", "them", "then", "there", "these", "they", "this", "title",
        "using", "valid", "what", "when", "where", "which", "while", "with", "without", "words", "would", "your",
    };

    public static string Describe(string prompt, IReadOnlyList<string> images)
    {
        var facts = images.Select(Analyse).FirstOrDefault(found => found is not null);
        var promptWords = WordPattern().Matches(prompt)
            .Select(m => m.Value.ToLowerInvariant())
            .Where(w => w.Length >= 4 && !Instructions.Contains(w))
            .GroupBy(w => w)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key)
            .Take(12)
            .ToList();

        var keywords = new List<string>();
        string title, description;
        if (facts is { } f)
        {
            keywords.AddRange([f.Colour, f.Tone, f.Orientation]);
            title = $"{Capitalise(f.Tone)} {f.Colour} {f.Orientation} scene";
            description = $"A {f.Tone} {f.Orientation} image, {f.Width} by {f.Height} pixels, dominated by {f.Colour} tones.";
        }
        else
        {
            // A text-only request (the metadata stage after the facts stage) is answered from its words.
            title = images.Count == 0 ? "Scene" : "Untitled scene";
            description = images.Count == 0 ? "A scene described from the request's words." : "An image that could not be decoded.";
        }
        if (promptWords.Count > 0)
        {
            title += " with " + promptWords[0];
            description += " Context: " + string.Join(", ", promptWords.Take(4)) + ".";
        }
        keywords.AddRange(promptWords);
        return JsonSerializer.Serialize(new { title, description, keywords = keywords.Distinct().ToArray() });
    }

    private readonly record struct Facts(int Width, int Height, string Colour, string Tone, string Orientation);

    private static Facts? Analyse(string encoded)
    {
        try
        {
            var comma = encoded.IndexOf(',');
            var bytes = Convert.FromBase64String(encoded.StartsWith("data:", StringComparison.Ordinal) && comma > 0 ? encoded[(comma + 1)..] : encoded);
            using var image = Image.Load<Rgb24>(bytes);
            var (width, height) = (image.Width, image.Height);
            image.Mutate(x => x.Resize(1, 1));
            var mean = image[0, 0];
            var brightness = (mean.R + mean.G + mean.B) / 3.0;
            var tone = brightness > 170 ? "bright" : brightness < 70 ? "dark" : "balanced";
            var orientation = width > height ? "landscape" : width < height ? "portrait" : "square";
            return new Facts(width, height, ColourName(mean), tone, orientation);
        }
        catch (Exception error) when (error is FormatException or UnknownImageFormatException or InvalidImageContentException)
        {
            return null;
        }
    }

    private static string ColourName(Rgb24 c)
    {
        var max = Math.Max(c.R, Math.Max(c.G, c.B));
        var min = Math.Min(c.R, Math.Min(c.G, c.B));
        if (max - min < 24) return max > 200 ? "white" : max < 50 ? "black" : "grey";
        if (max == c.R) return c.G > c.B + 40 ? (c.G > 0.8 * c.R ? "yellow" : "orange") : c.B > c.G + 40 ? "magenta" : "red";
        if (max == c.G) return c.B > c.R + 40 ? "teal" : "green";
        return c.R > c.G + 40 ? "purple" : "blue";
    }

    private static string Capitalise(string word) => char.ToUpperInvariant(word[0]) + word[1..];

    [GeneratedRegex(@"\p{L}+")]
    private static partial Regex WordPattern();
}
