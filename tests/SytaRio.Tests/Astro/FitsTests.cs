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
        Assert.Equal(0f, read[1, 2]);
    }
}
