using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using Xunit;

namespace SytaRio.Tests.Ai;

/// <summary>
/// One photo through each provider shape: what the client sends (prompt and image) and how the
/// reply becomes title, description and keywords.
/// </summary>
public sealed class ProviderAttributionTests : IDisposable
{
    private const string Prompt = "Describe this stock photo as JSON with title, description and keywords.";
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("sytario-ai-").FullName;
    private readonly string _photo;
    private readonly AiAttributionResponseNormalizer _normalizer = new(new AiJsonExtractor());

    public ProviderAttributionTests()
    {
        _photo = Path.Combine(_directory, "harbour.png");
        // A solid 1600x900 PNG, large enough that the client has to downscale it.
        using var image = new Image<Rgb24>(1600, 900, new Rgb24(200, 30, 30));
        image.SaveAsPng(_photo);
    }

    [Fact]
    public async Task OpenAi_compatible_endpoint_sends_prompt_and_image_and_reply_becomes_metadata()
    {
        // The content is wrapped in a code fence, so the normaliser has to dig the JSON out.
        var content = "```json\n{\"title\": \"Red boat in a quiet harbour\", \"description\": \"A red fishing boat rests on calm water in a quiet harbour at sunrise.\", \"keywords\": [\"boat\", \"harbour\", \"sunrise\"]}\n```";
        // A chat-completions reply: the text sits in choices[0].message.content.
        using var server = new LoopbackServer(_ => (200, JsonSerializer.Serialize(new { choices = new[] { new { message = new { role = "assistant", content } } } })));
        var client = new OpenAiCompatibleEndpointService(NullLogger<OpenAiCompatibleEndpointService>.Instance);

        // The base URL ends in "/v1" and the client appends "/chat/completions". 30 is the timeout
        // in seconds, 800 the max tokens.
        var reply = await client.GenerateAsync("External / LAN AI", server.BaseUrl + "/v1", "secret-key", "vision-model", 30, Prompt, [_photo], 800);
        var result = _normalizer.NormalizeMetadataResponse(reply, new AttributionPromptSettings());

        var request = Assert.Single(server.Requests);
        Assert.Equal(("POST", "/v1/chat/completions", "Bearer secret-key"), (request.Method, request.Path, request.Authorization));
        using var body = JsonDocument.Parse(request.Body);
        Assert.Equal("vision-model", body.RootElement.GetProperty("model").GetString());
        Assert.Equal(800, body.RootElement.GetProperty("max_tokens").GetInt32());
        // The message content is an array of parts: the prompt text first, then the image.
        var parts = body.RootElement.GetProperty("messages")[0].GetProperty("content");
        Assert.Equal(Prompt, parts[0].GetProperty("text").GetString());
        AssertDownscaledJpeg(parts[1].GetProperty("image_url").GetProperty("url").GetString()!, "data:image/jpeg;base64,");

        Assert.Equal("Red boat in a quiet harbour", result.Draft.Title);
        Assert.StartsWith("A red fishing boat rests on calm water", result.Draft.Description);
        Assert.Contains("harbour", result.Draft.Keywords);
    }

    [Fact]
    public async Task Ollama_generate_sends_prompt_and_image_and_reply_becomes_metadata()
    {
        var text = "Title: Red boat in a quiet harbour\nDescription: A red fishing boat rests on calm water in a quiet harbour at sunrise.\nKeywords: boat, harbour, sunrise";
        // The non-streamed /api/generate shape: the text sits in "response".
        using var server = new LoopbackServer(_ => (200, JsonSerializer.Serialize(new { model = "llava", response = text, done = true })));
        // The stub only answers the debug-logging query. Any other navigation call fails the test.
        var ollama = new OllamaLocalLlmService(Navigation(), NullLogger<OllamaLocalLlmService>.Instance);
        var settings = new LocalLlmSettings { BaseUrl = server.BaseUrl, SelectedModel = "llava", TimeoutSeconds = 30 };

        var reply = await ollama.GenerateAsync(settings, Prompt, [_photo], CancellationToken.None);
        var result = _normalizer.NormalizeMetadataResponse(reply, new AttributionPromptSettings());

        var request = Assert.Single(server.Requests);
        Assert.Equal(("POST", "/api/generate"), (request.Method, request.Path));
        using var body = JsonDocument.Parse(request.Body);
        Assert.Equal("llava", body.RootElement.GetProperty("model").GetString());
        Assert.Equal(Prompt, body.RootElement.GetProperty("prompt").GetString());
        // With stream off, the reply is a single JSON object rather than a line per token.
        Assert.False(body.RootElement.GetProperty("stream").GetBoolean());
        // Ollama takes bare base64, so there is no data-URL prefix.
        AssertDownscaledJpeg(body.RootElement.GetProperty("images")[0].GetString()!, string.Empty);

        Assert.StartsWith("HeuristicText", result.ParseStrategy);
        Assert.Equal("Red boat in a quiet harbour", result.Draft.Title);
        Assert.Contains("sunrise", result.Draft.Keywords);
    }

    [Theory]
    // An HTTP error carries the provider's own message.
    [InlineData(401, "{\"error\": {\"message\": \"Invalid API key\"}}", "Invalid API key")]
    // A success status without choices is not taken as an empty answer.
    [InlineData(200, "{\"id\": \"x\"}", "unexpected response")]
    public async Task OpenAi_compatible_failures_surface_as_errors(int status, string answer, string message)
    {
        using var server = new LoopbackServer(_ => (status, answer));
        var client = new OpenAiCompatibleEndpointService(NullLogger<OpenAiCompatibleEndpointService>.Instance);

        var error = await Assert.ThrowsAnyAsync<Exception>(() =>
            client.GenerateAsync("External / LAN AI", server.BaseUrl + "/v1", "k", "vision-model", 30, Prompt, [], 800));

        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task Ollama_error_field_fails_even_with_a_success_status()
    {
        using var server = new LoopbackServer(_ => (200, "{\"error\": \"model 'llava' not found\"}"));
        var ollama = new OllamaLocalLlmService(Navigation(), NullLogger<OllamaLocalLlmService>.Instance);
        var settings = new LocalLlmSettings { BaseUrl = server.BaseUrl, SelectedModel = "llava", TimeoutSeconds = 30 };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => ollama.GenerateAsync(settings, Prompt, CancellationToken.None));

        // The message is Ollama's error field, word for word.
        Assert.Equal("model 'llava' not found", error.Message);
    }

    private static void AssertDownscaledJpeg(string payload, string prefix)
    {
        Assert.StartsWith(prefix, payload);
        // With an empty prefix, the whole payload is decoded.
        var bytes = Convert.FromBase64String(payload[prefix.Length..]);
        using var image = Image.Load(bytes, out var format);
        // Re-encoded as JPEG even though the source is a PNG.
        Assert.Equal("JPEG", format.Name);
        // The 1600x900 photo is sent with its long side at 1024.
        Assert.Equal((1024, 576), (image.Width, image.Height));
    }

    private static INavigationStateService Navigation() => Stub<INavigationStateService>.Create(new()
    {
        ["GetDebugLoggingEnabledAsync"] = _ => Task.FromResult<bool?>(false),
    });

    public void Dispose() => Directory.Delete(_directory, recursive: true);
}
