using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Tests.Ai;
using SytaRio.Tests.Data;
using Xunit;

namespace SytaRio.Tests.Queue;

/// <summary>
/// One photo through the attribution queue as the engine starts it (AttributionQueueHost mirrors
/// AddSytaRioServices; EngineBackend.Startup calls Start), with an OpenAI-compatible provider on a
/// loopback server. The job keeps the result as the catalogue's AI draft: writing it into the file
/// needs FileMetadataService, which is not in the build yet.
/// </summary>
public sealed class AttributionQueueTests
{
    [Fact]
    public async Task A_queued_photo_is_sent_to_the_provider_and_its_reply_becomes_the_catalogue_draft()
    {
        var content = "{\"title\": \"Red boat in a quiet harbour\", \"description\": \"A red fishing boat rests on calm water in a quiet harbour at sunrise.\", \"keywords\": [\"boat\", \"harbour\", \"sunrise\", \"fishing\", \"water\"]}";
        using var server = new LoopbackServer(_ => (200, JsonSerializer.Serialize(new { choices = new[] { new { message = new { role = "assistant", content } } } })));
        using var temp = new TempFolder();
        await using var services = AttributionQueueHost.Build(temp);
        await services.GetRequiredService<ILibraryService>().InitializeAsync();
        await services.GetRequiredService<INavigationStateService>().SaveAiProviderSettingsAsync(new AiProviderSettings
        {
            ActiveProviderKind = AiBackendKinds.ExternalEndpoint,
            ExternalEndpoint = new ExternalEndpointAiSettings
            {
                EndpointKind = ExternalAiEndpointKinds.OpenAiCompatible,
                BaseUrl = server.BaseUrl + "/v1",
                ManualModelId = "vision-model",
                TimeoutSeconds = 30,
            },
        });
        var photos = Directory.CreateDirectory(temp.Combine("photos")).FullName;
        var photo = Path.Combine(photos, "harbour.png");
        using (var image = new Image<Rgb24>(800, 600, new Rgb24(200, 30, 30)))
            image.SaveAsPng(photo);
        var catalog = services.GetRequiredService<ICatalogService>();
        var state = await catalog.OpenAsync(photos);
        await catalog.ScanAsync();
        var row = Assert.Single(await catalog.GetFilesAsync());

        var queue = services.GetRequiredService<IAttributionQueueService>();
        queue.Start();
        var job = await queue.EnqueueJobAsync(new AttributionJobRequest
        {
            Settings = new AttributionJobSettings { Execution = new AttributionExecutionSettings { StoreDraftOnly = true } },
            Items =
            [
                new AttributionSourceFile
                {
                    FileId = row.FileId, CatalogId = state.Id, CatalogFolderPath = photos,
                    CatalogDatabasePath = state.DatabasePath!, FilePath = photo, RelativePath = "harbour.png",
                },
            ],
        });
        var item = await WaitForEndAsync(queue, job.JobId);
        await queue.StopAsync();

        var request = server.Requests[0];
        Assert.Equal(("POST", "/v1/chat/completions"), (request.Method, request.Path));
        using (var body = JsonDocument.Parse(request.Body))
        {
            Assert.Equal("vision-model", body.RootElement.GetProperty("model").GetString());
            var parts = body.RootElement.GetProperty("messages").EnumerateArray().Last().GetProperty("content");
            Assert.Contains(parts.EnumerateArray(), part => part.TryGetProperty("text", out var text) && text.GetString()!.Length > 0);
            Assert.Contains(parts.EnumerateArray(), part => part.TryGetProperty("image_url", out var url)
                && url.GetProperty("url").GetString()!.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal));
        }

        Assert.Equal(AttributionItemStatus.Skipped, item.Status);
        Assert.Equal("Red boat in a quiet harbour", item.Result?.Title);
        var draft = await catalog.GetAiMetadataDraftAsync(state.DatabasePath!, "harbour.png");
        Assert.NotNull(draft?.Result);
        Assert.Equal("Red boat in a quiet harbour", draft!.Result!.Title);
        Assert.StartsWith("A red fishing boat rests on calm water", draft.Result.Description);
        Assert.Contains("harbour", draft.Result.Keywords);
        await catalog.CloseAsync();
    }

    private static async Task<AttributionItemRecord> WaitForEndAsync(IAttributionQueueService queue, Guid jobId)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            var item = Assert.Single(await queue.GetItemsAsync(jobId));
            if (item.Status is not (AttributionItemStatus.Pending or AttributionItemStatus.Processing))
                return item;
            Assert.True(DateTime.UtcNow < deadline, $"The item is still {item.Status}. {item.Error}");
            await Task.Delay(100);
        }
    }
}
