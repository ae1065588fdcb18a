/*
 * Stacks five flat 16x12 in-memory frames with StackEngine.Combine. One frame carries a single
 * bright pixel. The tests check combined values, per-pixel rejected and contributing counts, and
 * coverage. MemoryFrames serves rows straight from its planes. Rows outside a plane come back as
 * NaN, which the shifted-frame test relies on.
 */
using SytaRio.Astro.Imaging;
using SytaRio.Astro.Integrate;
using SytaRio.Core.Models;
using Xunit;

namespace SytaRio.Tests.Astro;

public class StackingTests
{
    private sealed class MemoryFrames(Dictionary<string, FloatPlane> frames) : IStackFrameReader
    {
        public (int Width, int Height) SizeOf(string key) => (frames[key].Width, frames[key].Height);

        public void ReadRows(string key, int firstRow, int rowCount, Span<float> destination, CancellationToken ct)
        {
            var plane = frames[key];
            for (int row = 0; row < rowCount; row++)
            {
                int y = firstRow + row;
                var target = destination.Slice(row * plane.Width, plane.Width);
                // Out-of-range rows are filled with NaN rather than zero.
                if (y < 0 || y >= plane.Height) target.Fill(float.NaN);
                else plane.Row(y).CopyTo(target);
            }
        }
    }

    private static (MemoryFrames Reader, List<FrameContribution> Frames) FiveFramesWithASatelliteHit()
    {
        var frames = new Dictionary<string, FloatPlane>();
        // The flat values stay within one unit of 100, so the 5000 hit lies far outside their
        // spread.
        var values = new[] { 100f, 101f, 99f, 100.5f, 99.5f };
        for (int i = 0; i < values.Length; i++)
        {
            var plane = FloatPlane.Allocate(16, 12);
            plane.Data.AsSpan().Fill(values[i]);
            frames[$"f{i}"] = plane;
        }

        // A bright streak crosses one pixel of the third frame.
        frames["f2"][5, 4] = 5000f;
        // Every frame gets the identity transform and normalization and the same other arguments.
        // Only the pixel data differs between frames.
        var contributions = frames.Keys
            .Select(k => new FrameContribution(k, AstroTransform.Identity, FrameNormalization.Identity, 0f, 1.0))
            .ToList();
        return (new MemoryFrames(frames), contributions);
    }

    [Fact]
    public void SigmaClippedStackRejectsTheOutlierAndKeepsTheRest()
    {
        var (reader, frames) = FiveFramesWithASatelliteHit();

        // The planner gets 5 * 16 * 4 * 7 = 2240 bytes, room for seven 16-float rows from each of
        // the five frames. That is fewer than the image's 12 rows.
        var result = StackEngine.Combine(reader, frames, 16, 12, StackOptions.Default,
            StripPlanner.Plan(16, 12, frames.Count, maxBufferBytes: 5 * 16 * 4 * 7, StackMethod.SigmaClip));

        // The mean of 100, 101, 100.5 and 99.5.
        Assert.InRange(result.Image[5, 4], 100.24f, 100.26f);
        // Count buffers are row-major, so pixel (5,4) is entry 4 * 16 + 5 = 69. Its one rejected
        // sample is the 5000 hit, which leaves (100 + 101 + 100.5 + 99.5) / 4 = 100.25 as the
        // value checked above.
        Assert.Equal(1, result.Rejected[(4 * 16) + 5]);
        Assert.Equal(4, result.Contributing[(4 * 16) + 5]);
        Assert.Equal(1, result.RejectedSampleCount);
        Assert.InRange(result.Image[0, 0], 99.9f, 100.1f);
        Assert.Equal(0, result.UncoveredPixelCount);
    }

    [Theory]
    [InlineData(StackMethod.Average, 1080.2f)]
    [InlineData(StackMethod.Median, 100.5f)]
    public void OtherMethodsKeepEverySample(StackMethod method, float expected)
    {
        var (reader, frames) = FiveFramesWithASatelliteHit();

        var result = StackEngine.Combine(reader, frames, 16, 12, new StackOptions { Method = method });

        Assert.InRange(result.Image[5, 4], expected - 0.01f, expected + 0.01f);
        Assert.Equal(0, result.Rejected[(4 * 16) + 5]);
        Assert.Equal(5, result.Contributing[(4 * 16) + 5]);
    }

    [Fact]
    public void ShiftedFrameLeavesItsUncoveredEdgeToTheOthers()
    {
        var (reader, frames) = FiveFramesWithASatelliteHit();
        // The first frame's transform gets an offset of 3. Pixel 0 then counts only the other four
        // frames, while column 10 still has all five.
        frames[0] = frames[0] with { Transform = new AstroTransform(1, 0, 3, 0) };

        var result = StackEngine.Combine(reader, frames, 16, 12, new StackOptions { Method = StackMethod.Average });

        // Columns 0..2 of the output have no source in the shifted frame.
        Assert.Equal(4, result.Contributing[0]);
        Assert.Equal(5, result.Contributing[10]);
    }
}
