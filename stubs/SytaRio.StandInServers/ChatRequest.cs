// Part of the stand-in servers (not a real AI provider): reads an OpenAI-style chat request.
using System.Text.Json;

namespace SytaRio.StandInServers;

internal static class ChatRequest
{
    /// <summary>The text of every user message and the images they carry (data URLs or base64).</summary>
    public static (string Prompt, List<string> Images) Read(JsonElement root)
    {
        var text = new List<string>();
        var images = new List<string>();
        if (!root.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array)
            return ("", images);
        foreach (var message in messages.EnumerateArray())
        {
            if (!message.TryGetProperty("content", out var content)) continue;
            if (content.ValueKind == JsonValueKind.String)
            {
                text.Add(content.GetString() ?? "");
                continue;
            }
            if (content.ValueKind != JsonValueKind.Array) continue;
            foreach (var block in content.EnumerateArray())
            {
                if (block.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
                    text.Add(t.GetString() ?? "");
                else if (block.TryGetProperty("image_url", out var image))
                {
                    var url = image.ValueKind == JsonValueKind.String ? image.GetString()
                        : image.TryGetProperty("url", out var u) ? u.GetString() : null;
                    if (!string.IsNullOrEmpty(url)) images.Add(url);
                }
            }
        }
        return (string.Join("\n", text), images);
    }
}
