/*
 * Drives TimelapseService with a supervisor that registers nothing, the FFmpeg tool resolver and a
 * null logger. The first test needs a working encoder. It analyses four 160×120 frames, encodes
 * them at 4 fps and checks the frame count, the MP4 header and that no .partial file is left
 * behind. The second test only analyses: mixed sizes yield one named size issue, and a one-frame
 * series cannot be encoded.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Services.Timelapse;
using Xunit;

namespace SytaRio.Tests.Metadata;

public sealed class TimelapseServiceTests
{
    private sealed class Supervisor : IChildProcessSupervisor
    {
        /// <summary>
        /// Registration is ignored, so the encoder's child processes are not tracked by this test.
        /// </summary>
        public void Register(Process process, ChildProcessRegistrationOptions options) { }
        public Task ShutdownAsync(CancellationToken ct = default) => Task.CompletedTask;
    }

    private static TimelapseService CreateService() =>
        new(new Supervisor(), new FfmpegToolResolver(), NullLogger<TimelapseService>.Instance);

    [Fact]
    public async Task A_few_frames_become_an_mp4()
    {
        using var folder = new TestFolder();
        // The "00" format names the frames frame01.jpg to frame04.jpg.
        var frames = Enumerable.Range(1, 4).Select(i => folder.Image($"frame{i:00}.jpg", 160, 120)).ToList();
        var service = CreateService();
        var capability = await service.GetEncoderCapabilityAsync();
        // The capability's Reason becomes the failure message if no encoder is available.
        Assert.True(capability.Available, capability.Reason);

        var series = await service.AnalyzeSeriesAsync(frames);
        Assert.True(series.CanEncode);
        Assert.Equal((160, 120), (series.Width, series.Height));

        // The with-expression copies the defaults and changes only the frame rate.
        var result = await service.EncodeAsync(series, TimelapseOptions.Default with { FramesPerSecond = 4 }, folder.File("out.mp4"));

        Assert.Equal(4, result.FrameCount);
        var bytes = await File.ReadAllBytesAsync(result.OutputPath);
        // In an MP4 file the first box starts with a 4-byte size followed by its type, so bytes 4
        // to 7 read "ftyp".
        Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(bytes, 4, 4));
        // No *.partial file may remain in the folder once the output is finished.
        Assert.Empty(Directory.GetFiles(folder.Path, "*.partial"));
    }

    [Fact]
    public async Task Frames_of_another_size_are_named_and_one_frame_cannot_be_encoded()
    {
        using var folder = new TestFolder();
        var service = CreateService();
        var mixed = await service.AnalyzeSeriesAsync([
            folder.Image("a.jpg", 160, 120), folder.Image("b.jpg", 160, 120), folder.Image("c.jpg", 100, 100)]);
        var single = await service.AnalyzeSeriesAsync([folder.Image("only.jpg", 64, 64)]);

        var issue = Assert.Single(mixed.Issues);
        Assert.Equal(TimelapseIssueKind.SizeMismatch, issue.Kind);
        // The two 160×120 frames set the expected size, and c.jpg's 100×100 is the one reported.
        Assert.Equal(("160x120", "100x100"), (issue.Expected, issue.Actual));
        Assert.False(single.CanEncode);
        // A series that cannot be encoded throws InvalidOperationException rather than producing a
        // file.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.EncodeAsync(single, TimelapseOptions.Default, folder.File("x.mp4")));
    }
}
