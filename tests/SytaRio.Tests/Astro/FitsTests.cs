/*
 * Writes FITS data with FitsWriter into memory streams and reads it back through FitsHeaderReader
 * and FitsPixelReader. The tests cover a round trip of header cards and pixels, files cut short, a
 * stream too short to be FITS, and headers over a read limit. Written makes a zero-filled image
 * and pads it with history cards. With 40 of those 80-byte cards the header passes one 2880-byte
 * block.
 */
using SytaRio.Astro.Fits;
using SytaRio.Astro.Imaging;
using Xunit;

namespace SytaRio.Tests.Astro;

public class FitsTests
{
    [Fact]
    public void WrittenFitsFileReadsBackHeaderAndPixels()
    {
        var plane = FloatPlane.Allocate(4, 3);
        plane[2, 1] = 0.75f;
        using var stream = new MemoryStream();
        FitsWriter.Write(stream, plane, [("EXPTIME", "120.5", "seconds"), ("OBJECT", "M42", null)]);
        stream.Position = 0;

        var file = FitsHeaderReader.Read(stream);

        var hdu = Assert.IsType<FitsHdu>(file.PrimaryImage);
        Assert.Equal([4L, 3L], hdu.Axes);
        Assert.Equal(120.5, hdu.Header.GetDoubleOrDefault("EXPTIME", 0));
        Assert.True(hdu.Header.TryGetString("OBJECT", out var target));
        Assert.Equal("M42", target);
        var read = FitsPixelReader.ReadPlane(stream, hdu);
        Assert.Equal(0.75f, read[2, 1]);
        // Indexing is [x, y]: pixel (2,1) holds the value, and the transposed (1,2) stays zero.
        Assert.Equal(0f, read[1, 2]);
    }

    private static MemoryStream Written(int width, int height, int historyCards = 0)
    {
        var stream = new MemoryStream();
        FitsWriter.Write(stream, FloatPlane.Allocate(width, height),
            history: [.. Enumerable.Range(0, historyCards).Select(i => $"step {i}")]);
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// With 40 history cards the header fills two 2880-byte blocks, ending at 5760. Keeping 2880
    /// bytes cuts inside the header, and keeping 5776 leaves only 16 bytes of the data unit.
    /// </summary>
    [Theory]
    [InlineData(2880)] // the header runs on into a second block that is not there
    [InlineData(5760 + 16)] // the header is whole, the data unit is cut short
    public void TruncatedFileIsRefusedAsTruncated(int keptBytes)
    {
        using var full = Written(8, 8, historyCards: 40);
        using var cut = new MemoryStream(full.ToArray()[..keptBytes]);

        Assert.Throws<FitsTruncatedException>(() => FitsHeaderReader.Read(cut));
    }

    [Fact]
    public void StreamShorterThanOneBlockIsNotFits()
    {
        // 1000 bytes are less than one 2880-byte FITS block. That counts as a format error, not a
        // truncated file.
        using var stream = new MemoryStream(new byte[1000]);

        Assert.Throws<FitsFormatException>(() => FitsHeaderReader.Read(stream));
    }

    [Theory]
    [InlineData("MaxHeaderBlocks")]
    [InlineData("MaxAxisLength")]
    [InlineData("MaxDataLength")]
    public void HeaderPastAReadLimitIsRefused(string limit)
    {
        using var stream = Written(8, 6, historyCards: 40);
        // Each limit sits just under what this 8x6 file needs. Its header takes two blocks, its
        // first axis is 8 long, and its data is 8 * 6 * 4 = 192 bytes against a limit of 191.
        var limits = limit switch
        {
            "MaxHeaderBlocks" => new FitsReadLimits { MaxHeaderBlocks = 1 },
            "MaxAxisLength" => new FitsReadLimits { MaxAxisLength = 7 },
            _ => new FitsReadLimits { MaxDataLength = (8 * 6 * 4) - 1 },
        };

        Assert.Throws<FitsFormatException>(() => FitsHeaderReader.Read(stream, limits));
        // Rereading the same stream with default limits succeeds, which shows that the limit
        // caused the refusal.
        stream.Position = 0;
        Assert.NotNull(FitsHeaderReader.Read(stream).PrimaryImage);
    }
}
