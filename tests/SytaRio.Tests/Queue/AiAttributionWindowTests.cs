/*
 * Builds the full host in a temp folder and points it at a loopback server whose chat reply always
 * carries the same title, description and keywords. It writes three red JPEGs, catalogues them and
 * runs a moderated, write-to-file job until every item is generated. It then drives
 * AiAttributionWindow in the headless Avalonia session. The buttons approve a.jpg and reject
 * b.jpg. The queue is restarted so a.jpg gets written, and Approve all is pressed. The resulting
 * item states come out of the dispatcher and are asserted only after the window and catalog are
 * closed.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SytaRio.App.Avalonia.Views;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Tests.Ai;
using SytaRio.Tests.Data;
using Xunit;

namespace SytaRio.Tests.Queue;

/// <summary>
/// A moderated job's three photos (generated through the queue against a loopback provider) are
/// approved and rejected with the AI attribution window's own buttons; the queue store holds the
/// user's answers, and Approve all takes the item still awaiting moderation, not the one written.
/// </summary>
[Collection("Desktop")]
public sealed class AiAttributionWindowTests
{
    [Fact]
    public async Task Approve_and_reject_in_the_window_set_the_items_state_in_the_queue_store()
    {
        // This JSON is the message content that the generation parses into title, description and
        // keywords.
        var content = "{\"title\": \"Red boat\", \"description\": \"A red boat in a harbour.\", \"keywords\": [\"boat\", \"harbour\", \"red\"]}";
        // The server ignores each request and always answers 200 with that content in
        // choices[0].message.
        using var server = new LoopbackServer(_ => (200, JsonSerializer.Serialize(new { choices = new[] { new { message = new { role = "assistant", content } } } })));
        using var temp = new TempFolder();
        await using var services = AttributionQueueHost.Build(temp);
        await AttributionQueueHost.PointAtAsync(services, server);
        var photos = Directory.CreateDirectory(temp.Combine("photos")).FullName;
        foreach (var name in new[] { "a.jpg", "b.jpg", "c.jpg" })
        {
            using var image = new Image<Rgb24>(400, 300, new Rgb24(200, 30, 30));
            image.SaveAsJpeg(Path.Combine(photos, name));
        }

        var catalog = services.GetRequiredService<ICatalogService>();
        var state = await catalog.OpenAsync(photos);
        // The scan gives the catalog the three file rows that the job items below are built from.
        await catalog.ScanAsync();
        await services.GetRequiredService<SytaRio.Services.OriginalsChangeNoticeState>().AcknowledgeAsync();
        var queue = services.GetRequiredService<IAttributionQueueService>();
        queue.Start();
        // ModerateBeforeApplying holds each generated result for moderation instead of writing it
        // at once, and WriteToFile makes an approved result go into the file.
        var job = await queue.EnqueueJobAsync(new AttributionJobRequest
        {
            Settings = new AttributionJobSettings { Execution = new AttributionExecutionSettings { ModerateBeforeApplying = true, WriteToFile = true } },
            Items = (await catalog.GetFilesAsync()).Select(row => new AttributionSourceFile
            {
                FileId = row.FileId, CatalogId = state.Id, CatalogFolderPath = photos, CatalogDatabasePath = state.DatabasePath!,
                FilePath = Path.Combine(photos, row.RelativePath), RelativePath = row.RelativePath,
            }).ToList(),
        });
        // Generation is finished once no item is Pending or Processing.
        var generated = await WaitForAsync(queue, job.JobId, items => items.All(item => item.Status is not (AttributionItemStatus.Pending or AttributionItemStatus.Processing)));
        // With the queue stopped, the approved photo is written only when the test starts the
        // queue again below.
        await queue.StopAsync();
        // On failure the message shows the item's status and error.
        Assert.All(generated, item => Assert.True(item.Result is not null, $"{item.Status}: {item.Error}"));

        // The headless session is started once for the assembly containing DesktopApp and reused
        // by later calls.
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopApp).Assembly);
        // A failure is handed out of the dispatcher rather than thrown through it: a faulted
        // dispatch leaves the headless session unable to stop.
        var (moderated, failure) = await session.Dispatch(async () =>
        {
            var window = new AiAttributionWindow(
                queue,
                services.GetRequiredService<IAiModerationService>(),
                services.GetRequiredService<INavigationStateService>(),
                catalog,
                services.GetRequiredService<IGeoPlaceResolverService>(),
                services.GetRequiredService<IMetadataValidationService>(),
                services.GetRequiredService<IStockProfileService>(),
                services.GetRequiredService<IOpenRouterQuotaService>(),
                services.GetRequiredService<IAiQualityPipelineService>(),
                services.GetRequiredService<IAutoContextService>());
            window.Show();
            try
            {
                // Focusing the job loads its items into the window's Items list.
                await window.FocusJobAsync(job.JobId);
                // The selected item is the one the Approve button acts on.
                window.SelectedItem = window.Items.Single(item => item.RelativePath == "a.jpg");
                // RaiseEvent with Button.ClickEvent runs the button's click handling as a real
                // click would.
                window.FindControl<Button>("AttributionApproveButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await WaitForAsync(queue, job.JobId, items => items.Single(item => item.RelativePath == "a.jpg").Status == AttributionItemStatus.Approved);

                window.SelectedItem = window.Items.Single(item => item.RelativePath == "b.jpg");
                // Rejecting b.jpg leaves it Failed, and the final assertion expects its error to
                // be "Rejected by user.".
                window.FindControl<Button>("AttributionRejectButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await WaitForAsync(queue, job.JobId, items => items.Single(item => item.RelativePath == "b.jpg").Status == AttributionItemStatus.Failed);

                // The queue writes the approved photo; Approve all then leaves it written.
                queue.Start();
                // a.jpg must reach Completed, meaning the queue wrote it, before Approve all is
                // pressed.
                await WaitForAsync(queue, job.JobId, items => items.Single(item => item.RelativePath == "a.jpg").Status == AttributionItemStatus.Completed);
                await queue.StopAsync();
                // Focusing again reloads the items so the window sees a.jpg as written.
                await window.FocusJobAsync(job.JobId);
                window.FindControl<Button>("AttributionApproveAllButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Returns the items once c.jpg is Approved, paired with no exception.
                return (await WaitForAsync(queue, job.JobId, items => items.Single(item => item.RelativePath == "c.jpg").Status == AttributionItemStatus.Approved), (Exception?)null);
            }
            catch (Exception ex)
            {
                // An empty list carries the exception out, and the assertion on failure shows it.
                return ([], ex);
            }
            finally
            {
                // Closing in finally means the window is shut on both the normal and the failing
                // path.
                window.Close();
            }
        }, CancellationToken.None);
        await catalog.CloseAsync();

        // Asserting the failure first shows any exception caught inside the dispatcher.
        Assert.Null(failure);
        // a.jpg keeps Completed, so Approve all did not touch the item already written.
        Assert.Equal(AttributionItemStatus.Completed, moderated.Single(item => item.RelativePath == "a.jpg").Status);
        Assert.Equal(AttributionItemStatus.Approved, moderated.Single(item => item.RelativePath == "c.jpg").Status);
        Assert.Equal("Rejected by user.", moderated.Single(item => item.RelativePath == "b.jpg").Error);
    }

    /// <summary>The job's items once done says so, or as they are after a minute.</summary>
    private static async Task<IReadOnlyList<AttributionItemRecord>> WaitForAsync(IAttributionQueueService queue, Guid jobId, Func<IReadOnlyList<AttributionItemRecord>, bool> done)
    {
        // Polls every 100 ms for up to 60 seconds. A timeout is not signalled; the items are
        // returned as they stand, and the caller's assertions show what state was reached.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            var items = await queue.GetItemsAsync(jobId);
            if (done(items) || DateTime.UtcNow > deadline)
                return items;
            await Task.Delay(100);
        }
    }
}
