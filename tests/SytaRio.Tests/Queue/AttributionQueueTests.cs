/*
 * Drives one generated JPEG through the attribution queue against a loopback HTTP server that
 * answers every request with a fixed chat-completion reply, then checks the outgoing request, the
 * item and job status, and the IPTC fields read back from the file. Each test builds its own
 * service provider over its own temp folder through AttributionQueueHost. StartOnePhotoJobAsync
 * does the shared setup in order: point the provider at the server, create and scan a catalogue,
 * acknowledge the originals notice, start the queue, then enqueue one item. WaitForEndAsync polls
 * until that item leaves Pending or Processing.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Tests.Ai;
using SytaRio.Tests.Data;
using Xunit;

namespace SytaRio.Tests.Queue;

/// <summary>
/// One photo through the attribution queue as the engine starts it (AttributionQueueHost builds
/// AddSytaRioServices; EngineBackend.Startup calls Start), with an OpenAI-compatible provider on a
/// loopback server: the reply is written into the file's IPTC fields by FileMetadataService and
/// read back from the file.
/// </summary>
public sealed class AttributionQueueTests
{
    [Fact]
    public async Task A_queued_photo_is_sent_to_the_provider_and_its_reply_is_written_into_the_file()
    {
        // The reply content is itself a JSON string inside the assistant message; its title,
        // description and keywords are expected in the IPTC Name, Caption and Keywords fields.
        var content = "{\"title\": \"Red boat in a quiet harbour\", \"description\": \"A red fishing boat rests on calm water in a quiet harbour at sunrise.\", \"keywords\": [\"boat\", \"harbour\", \"sunrise\", \"fishing\", \"water\"]}";
        // Every request gets status 200 and the same OpenAI-style body, with
        // choices[0].message.content carrying the JSON above, whatever was asked.
        using var server = new LoopbackServer(_ => (200, JsonSerializer.Serialize(new { choices = new[] { new { message = new { role = "assistant", content } } } })));
        using var temp = new TempFolder();
        await using var services = AttributionQueueHost.Build(temp);
        // With moderation off the reply is applied without review, so the item should end
        // Completed and the file itself should change.
        var (queue, job, photo) = await StartOnePhotoJobAsync(services, temp, server, moderate: false);
        // Returns whichever final status the item reached, failures included, so the status check
        // below can print the error.
        var item = await WaitForEndAsync(queue, job.JobId);
        await queue.StopAsync();

        // Only the first request is inspected; the "/v1" prefix comes from the BaseUrl saved in
        // PointAtAsync, so this path shows the endpoint was joined onto it.
        var request = server.Requests[0];
        Assert.Equal(("POST", "/v1/chat/completions"), (request.Method, request.Path));
        using (var body = JsonDocument.Parse(request.Body))
        {
            Assert.Equal("vision-model", body.RootElement.GetProperty("model").GetString());
            // The last message's content is an array of parts: a non-empty text prompt and the
            // photo as a base64 JPEG data URL must both be present.
            var parts = body.RootElement.GetProperty("messages").EnumerateArray().Last().GetProperty("content");
            Assert.Contains(parts.EnumerateArray(), part => part.TryGetProperty("text", out var text) && text.GetString()!.Length > 0);
            Assert.Contains(parts.EnumerateArray(), part => part.TryGetProperty("image_url", out var url)
                && url.GetProperty("url").GetString()!.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal));
        }

        // The message carries the status and error so a failure shows why the item did not
        // complete.
        Assert.True(item.Status == AttributionItemStatus.Completed, $"{item.Status}: {item.Error}");
        // Loads the metadata from the photo on disk, so the checks below see what was written into
        // the file.
        var written = await services.GetRequiredService<IFileMetadataService>().LoadAsync(photo);
        // Assert.Single fails if the tag is missing or appears twice.
        string Iptc(string tag) => Assert.Single(written.IptcFields, field => field.TagKey == tag).Value;
        Assert.Equal("Red boat in a quiet harbour", Iptc("Name"));
        // Only the start is compared, so text after the description does not fail the check.
        Assert.StartsWith("A red fishing boat rests on calm water", Iptc("Caption"));
        // The keywords come back as one value joined with ", ", so it is split before looking for
        // one entry.
        Assert.Contains("harbour", Iptc("Keywords").Split(", "));
        // Closes the open catalogue before the provider and temp folder are disposed by their
        // using scopes.
        await services.GetRequiredService<ICatalogService>().CloseAsync();
    }

    [Fact]
    public async Task A_moderated_item_leaves_its_job_awaiting_moderation()
    {
        var content = "{\"title\": \"Red boat\", \"description\": \"A red boat.\", \"keywords\": [\"boat\", \"red\"]}";
        using var server = new LoopbackServer(_ => (200, JsonSerializer.Serialize(new { choices = new[] { new { message = new { role = "assistant", content } } } })));
        using var temp = new TempFolder();
        await using var services = AttributionQueueHost.Build(temp);
        // With moderation on, the item is expected to stop at NeedsReview instead of being
        // applied.
        var (queue, job, _) = await StartOnePhotoJobAsync(services, temp, server, moderate: true);
        var item = await WaitForEndAsync(queue, job.JobId);
        await queue.StopAsync();

        Assert.True(item.Status == AttributionItemStatus.NeedsReview, $"{item.Status}: {item.Error}");
        // The job record rolls up its items: one item needing review gives status
        // AwaitingModeration and a NeedsReviewItems count of 1.
        var rolledUp = Assert.Single(await queue.GetJobsAsync(), record => record.JobId == job.JobId);
        Assert.Equal((AttributionJobStatus.AwaitingModeration, 1), (rolledUp.Status, rolledUp.NeedsReviewItems));
        await services.GetRequiredService<ICatalogService>().CloseAsync();
    }

    [Fact]
    public async Task Cancelling_a_job_cancels_its_items_paused_for_balance()
    {
        using var temp = new TempFolder();
        await using var services = AttributionQueueHost.Build(temp);
        // The queue is never started here, so the item stays as a record until the store changes
        // it below.
        var queue = services.GetRequiredService<IAttributionQueueService>();
        var job = await queue.EnqueueJobAsync(new AttributionJobRequest
        {
            Items =
            [
                new AttributionSourceFile
                {
                    // The ids are random and the paths name files that are never created; only the
                    // queued record matters.
                    FileId = Guid.NewGuid(), CatalogId = Guid.NewGuid(), CatalogFolderPath = temp.Path,
                    CatalogDatabasePath = temp.Combine("catalog.db"), FilePath = temp.Combine("harbour.jpg"), RelativePath = "harbour.jpg",
                },
            ],
        });
        // What the worker does after a provider's billing error.
        await services.GetRequiredService<AttributionQueueStore>().PausePendingItemsDueToBalanceAsync("Insufficient balance.");

        // Cancelling must reach items in the balance-paused state, not only pending ones.
        await queue.CancelJobAsync(job.JobId);

        Assert.Equal(AttributionItemStatus.Cancelled, Assert.Single(await queue.GetItemsAsync(job.JobId)).Status);
    }

    /// <summary>One photo in a fresh catalogue, the provider pointed at the server, and a job for it started.</summary>
    private static async Task<(IAttributionQueueService Queue, AttributionJobRecord Job, string Photo)> StartOnePhotoJobAsync(
        ServiceProvider services, TempFolder temp, LoopbackServer server, bool moderate)
    {
        // Initialises the library and saves the provider settings before any catalogue or job
        // exists.
        await AttributionQueueHost.PointAtAsync(services, server);
        var photos = Directory.CreateDirectory(temp.Combine("photos")).FullName;
        var photo = Path.Combine(photos, "harbour.jpg");
        // An 800×600 solid red image; its pixels do not matter since the server's reply is fixed.
        using (var image = new Image<Rgb24>(800, 600, new Rgb24(200, 30, 30)))
            image.SaveAsJpeg(photo);
        var catalog = services.GetRequiredService<ICatalogService>();
        // The returned state supplies the Id and DatabasePath the job item needs.
        var state = await catalog.OpenAsync(photos);
        await catalog.ScanAsync();
        // The scan must find exactly the one photo; its FileId links the job item to that
        // catalogue row.
        var row = Assert.Single(await catalog.GetFilesAsync());
        // The user has seen the notice that AI jobs change originals; until then writes are held.
        await services.GetRequiredService<OriginalsChangeNoticeState>().AcknowledgeAsync();

        var queue = services.GetRequiredService<IAttributionQueueService>();
        // Started before enqueuing, so the worker can take the job as soon as it is added.
        queue.Start();
        var job = await queue.EnqueueJobAsync(new AttributionJobRequest
        {
            Settings = new AttributionJobSettings { Execution = new AttributionExecutionSettings { ModerateBeforeApplying = moderate, WriteToFile = true } },
            Items =
            [
                new AttributionSourceFile
                {
                    FileId = row.FileId, CatalogId = state.Id, CatalogFolderPath = photos,
                    CatalogDatabasePath = state.DatabasePath!, FilePath = photo, RelativePath = "harbour.jpg",
                },
            ],
        });
        return (queue, job, photo);
    }

    /// <summary>
    /// Polls every 100 ms and fails once 60 seconds have passed since the first call.
    /// </summary>
    private static async Task<AttributionItemRecord> WaitForEndAsync(IAttributionQueueService queue, Guid jobId)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            var item = Assert.Single(await queue.GetItemsAsync(jobId));
            if (item.Status is not (AttributionItemStatus.Pending or AttributionItemStatus.Processing))
                return item;
            // The deadline is checked after the status, so an item that ends just at the deadline
            // is still returned.
            Assert.True(DateTime.UtcNow < deadline, $"The item is still {item.Status}. {item.Error}");
            await Task.Delay(100);
        }
    }
}
