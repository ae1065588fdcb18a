/*
 * Runs WatermarkService.ApplyAsync on generated images in a TestFolder and compares the output
 * with the source pixel by pixel. One test stamps a solid red logo in the bottom-right corner.
 * Another checks that the EXIF orientation decides which stored corner is the displayed one, and
 * that the orientation tag is kept. A theory checks that unusable inputs are reported per file
 * with a failure kind and leave no output file.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SytaRio.Core.Models;
using SytaRio.Services.Watermark;
using SytaRio.Tests.Metadata;
using Xunit;

namespace SytaRio.Tests.Watermark;

public sealed class WatermarkServiceTests
{
    [Fact]
    public async Task A_logo_stamped_bottom_right_changes_that_corner_only()
    {
        using var folder = new TestFolder();
        string source = folder.Image("photo.png", 64, 48);
        string logo = folder.File("logo.png");
        // A 20×20 opaque red logo. At 25 percent of the 64-pixel long side it is drawn as 16×16,
        // whatever its own size.
        using (var red = new Image<Rgba32>(20, 20, new Rgba32(255, 0, 0, 255))) red.Save(logo);
        // With opacity 1 and margin 0 the stamp is pure logo colour flush in the corner. It covers
        // x 48 to 63 (64 − 16) and y 32 to 47 (48 − 16).
        var settings = new WatermarkSettings
        {
            Kind = WatermarkKind.Image, ImagePath = logo, Opacity = 1,
            SizeMode = WatermarkSizeMode.PercentOfLongSide, Size = 25, Margin = 0,
            Position = WatermarkPosition.BottomRight,
        };
        var service = new WatermarkService(NullLogger<WatermarkService>.Instance);

        var result = await service.ApplyAsync([source], settings, new WatermarkOutputOptions());

        var file = Assert.Single(result.Files);
        Assert.True(file.Succeeded, file.Error);
        // The output is written beside the source with a "_wm" suffix on the name.
        Assert.Equal(folder.File("photo_wm.png"), file.OutputPath);
        using var before = Image.Load<Rgba32>(source);
        using var after = Image.Load<Rgba32>(file.OutputPath!);
        // Stamping leaves the image size unchanged.
        Assert.Equal((64, 48), (after.Width, after.Height));
        // The 16×16 stamp (a quarter of the long side) sits in the corner rectangle from (48, 32).
        for (int y = 0; y < 48; y++)
            for (int x = 0; x < 64; x++)
                if (x < 48 || y < 32)
                    Assert.Equal(before[x, y], after[x, y]);
        // Pixel (56, 40) lies inside the stamp rectangle, so with full opacity it is exactly the
        // logo's red.
        Assert.Equal(new Rgba32(255, 0, 0, 255), after[56, 40]);
    }

    [Fact]
    public async Task On_a_picture_turned_by_its_exif_the_stamp_lands_in_the_displayed_corner()
    {
        using var folder = new TestFolder();
        string source = folder.Image("turned.png", 64, 48);
        using (var image = Image.Load<Rgba32>(source))
        {
            image.Metadata.ExifProfile = new SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifProfile();
            // EXIF orientation 6 means the viewer turns the stored 64×48 pixels a quarter
            // clockwise, showing a 48×64 image.
            image.Metadata.ExifProfile.SetValue(SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.Orientation, (ushort)6);
            image.Save(source);
        }
        string logo = folder.File("logo.png");
        using (var red = new Image<Rgba32>(20, 20, new Rgba32(255, 0, 0, 255))) red.Save(logo);
        // The checks below expect the same 16×16 stamp as the first test, placed on the displayed
        // orientation.
        var settings = new WatermarkSettings
        {
            Kind = WatermarkKind.Image, ImagePath = logo, Opacity = 1, Size = 25, Margin = 0,
            Position = WatermarkPosition.BottomRight,
        };

        var result = await new WatermarkService(NullLogger<WatermarkService>.Instance)
            .ApplyAsync([source], settings, new WatermarkOutputOptions());

        var file = Assert.Single(result.Files);
        Assert.True(file.Succeeded, file.Error);
        using var before = Image.Load<Rgba32>(source);
        using var after = Image.Load<Rgba32>(file.OutputPath!);
        // Shown turned a quarter clockwise (48×64), the displayed bottom right is the stored top right.
        for (int y = 0; y < 48; y++)
            for (int x = 0; x < 64; x++)
                if (x < 48 || y >= 16)
                    Assert.Equal(before[x, y], after[x, y]);
        // Pixel (56, 8) lies in the stored top-right rectangle: x from 48 and y below 16.
        Assert.Equal(new Rgba32(255, 0, 0, 255), after[56, 8]);
        // The orientation tag is kept in the output, so viewers still turn it and the stamp
        // appears bottom right.
        Assert.Equal((ushort)6, after.Metadata.ExifProfile?.GetValue(SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.Orientation)?.Value);
    }

    [Theory]
    [InlineData("scan.tif", WatermarkFailureKind.UnsupportedTiff)]
    [InlineData("photo", WatermarkFailureKind.UnsupportedFormat)]
    [InlineData("photo.bmp", WatermarkFailureKind.UnsupportedFormat)]
    [InlineData("gone.jpg", WatermarkFailureKind.SourceMissing)]
    public async Task A_file_that_cannot_be_stamped_is_skipped_with_its_reason(string name, WatermarkFailureKind kind)
    {
        using var folder = new TestFolder();
        string path = folder.File(name);
        // Every name except the "gone" case gets the same three non-image bytes. The kind of
        // failure therefore comes from the name or from the file being missing.
        if (!name.StartsWith("gone")) await File.WriteAllBytesAsync(path, [1, 2, 3]);
        var service = new WatermarkService(NullLogger<WatermarkService>.Instance);

        // Only Text is set, which is enough here, because each failure is reported before any
        // stamping.
        var result = await service.ApplyAsync([path], new WatermarkSettings { Text = "©" }, new WatermarkOutputOptions());

        var file = Assert.Single(result.Files);
        Assert.Null(file.OutputPath);
        Assert.Equal(kind, file.Failure);
        // No "_wm" file is left behind for a skipped input.
        Assert.Empty(Directory.GetFiles(folder.Path, "*_wm*"));
    }
}
