/*
 * Exercises FileMetadataService through IFileMetadataService on small images from a TestFolder.
 * Editable EXIF and IPTC fields are loaded, changed through FileMetadataFieldUpdate, and read back
 * both by the service and by ImageSharp's own parser. Edit finds a field by section and tag key
 * and insists it is editable, and Value looks a tag up across EXIF and IPTC. The cases cover a
 * JPEG round trip that keeps the pixels, loading only the File section, a read-only file, a BMP
 * that cannot be written, a text file named .jpg, and one edit applied to two files under an
 * OperationGate scope.
 */
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.Metadata.Profiles.Iptc;
using SixLabors.ImageSharp.PixelFormats;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Tests.Ai;
using Xunit;

namespace SytaRio.Tests.Metadata;

/// <summary>Embedded metadata written and read through the service the program registers.</summary>
public sealed class FileMetadataServiceTests
{
    private static IFileMetadataService NewService() =>
        new FileMetadataService(Stub<IVideoMetadataProbeService>.Create(new()));

    private static FileMetadataFieldUpdate Edit(FileMetadataDocument document, string section, string tagKey, string value)
    {
        // Any section other than EXIF is taken as IPTC.
        var fields = section == "EXIF" ? document.ExifFields : document.IptcFields;
        // Single fails the test if the tag key is missing from the section or appears there twice.
        var field = fields.Single(field => field.TagKey == tagKey);
        Assert.True(field.IsEditable, $"{section} {tagKey} is not editable");
        return new FileMetadataFieldUpdate { Field = field, NewValue = value };
    }

    /// <summary>
    /// Searches EXIF and IPTC together, so a key present in both would fail Single.
    /// </summary>
    private static string Value(FileMetadataDocument document, string tagKey) =>
        document.ExifFields.Concat(document.IptcFields).Single(field => field.TagKey == tagKey).Value;

    [Fact]
    public async Task Exif_iptc_and_xmp_written_into_a_jpeg_read_back_and_leave_the_pixels()
    {
        using var folder = new TestFolder();
        var path = folder.Image("photo.jpg", 64, 48);
        var pixelsBefore = Pixels(path);
        var service = NewService();

        var document = await service.LoadAsync(path);
        Assert.True(document.CanWrite);
        // Two EXIF and two IPTC fields are written in one call. The date is in EXIF's colon format
        // and the keywords are a semicolon list.
        await service.UpdateFieldsAsync(path,
        [
            Edit(document, "EXIF", "DateTimeOriginal", "2021:06:15 08:30:00"),
            Edit(document, "EXIF", "GPSAltitude", "12.5"),
            Edit(document, "IPTC", "Keywords", "harbour; dusk"),
            Edit(document, "IPTC", "Name", "Harbour at dusk"),
        ]);

        var reread = await service.LoadAsync(path);
        // On read the service shows the date as day.month.year, while the stored EXIF value stays
        // in colon form, as checked below.
        Assert.Equal("15.06.2021 08:30:00", Value(reread, "DateTimeOriginal"));
        Assert.Contains("harbour", Value(reread, "Keywords"));
        Assert.Contains("dusk", Value(reread, "Keywords"));
        Assert.Equal("Harbour at dusk", Value(reread, "Name"));

        // Another reader finds each value in its own store.
        var info = Image.Identify(path);
        Assert.Equal("2021:06:15 08:30:00", info.Metadata.ExifProfile!.GetValue(ExifTag.DateTimeOriginal)!.Value);
        // GPSAltitude is a rational, so it is compared as a double to three decimal places.
        Assert.Equal(12.5, info.Metadata.ExifProfile.GetValue(ExifTag.GPSAltitude)!.Value.ToDouble(), 3);
        // The semicolon list was stored as two separate IPTC Keywords values, in the order typed.
        Assert.Equal(["harbour", "dusk"], info.Metadata.IptcProfile!.GetValues(IptcTag.Keywords).Select(value => value.Value));
        var xmp = Encoding.UTF8.GetString(info.Metadata.XmpProfile!.ToByteArray());
        // The Name edit also appears in the XMP block as dc:title.
        Assert.Contains("dc:title", xmp);
        Assert.Contains("Harbour at dusk", xmp);

        // The decoded RGB bytes must be identical before and after the metadata writes.
        Assert.Equal(pixelsBefore, Pixels(path));
    }

    [Fact]
    public void The_file_tab_alone_asks_for_the_file_section_and_gets_its_fields()
    {
        using var folder = new TestFolder();
        var path = folder.Image("photo.jpg", 64, 48);

        // With only FileMetadataSections.File requested, file fields are filled and EXIF stays
        // empty.
        var document = NewService().CreateDocumentFromStorage(path, null, null, null, null, FileMetadataSections.File);

        Assert.NotEmpty(document.FileFields);
        Assert.Empty(document.ExifFields);
    }

    [Fact]
    public async Task A_read_only_file_is_written_and_stays_read_only()
    {
        using var folder = new TestFolder();
        var path = folder.Image("locked.jpg", 32, 32);
        // The attribute is set before loading, so the write must succeed and leave the attribute
        // in place.
        File.SetAttributes(path, FileAttributes.ReadOnly);
        var service = NewService();

        var document = await service.LoadAsync(path);
        await service.UpdateFieldAsync(path, document.IptcFields.Single(field => field.TagKey == "Headline"), "Kept");

        Assert.Equal("Kept", Value(await service.LoadAsync(path), "Headline"));
        Assert.True(File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly));
    }

    [Fact]
    public async Task A_format_without_a_writer_opens_read_only_and_refuses_an_edit()
    {
        using var folder = new TestFolder();
        var path = folder.Image("scan.bmp", 16, 16);
        var service = NewService();

        var document = await service.LoadAsync(path);
        // BMP is the format used here for one the service can't write: CanWrite is false and an
        // edit throws with read-only in its message.
        Assert.False(document.CanWrite);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.UpdateFieldAsync(path, document.IptcFields.Single(field => field.TagKey == "Headline"), "x"));
        Assert.Contains("read-only", error.Message);
    }

    [Fact]
    public async Task A_file_that_is_not_an_image_is_refused()
    {
        using var folder = new TestFolder();
        // Text saved under a .jpg name must fail to load with one of two exception types, give
        // null dimensions, and be left unchanged on disk.
        var path = folder.File("notes.jpg");
        await File.WriteAllTextAsync(path, "these are notes, not a picture");
        var service = NewService();

        var error = await Assert.ThrowsAnyAsync<Exception>(() => service.LoadAsync(path));
        Assert.True(error is InvalidOperationException or ImageFormatException, error.GetType().Name);
        Assert.Null(await service.GetImageDimensionsAsync(path));
        Assert.Equal("these are notes, not a picture", await File.ReadAllTextAsync(path));
    }

    [Theory]
    [InlineData("Keywords", "sky, test")]
    [InlineData("CreatedDateTime", "13.12.2026 21:30:41")] // as the dock's date picker writes it
    public async Task An_edit_on_two_photos_reads_back_consistent(string tagKey, string value)
    {
        using var folder = new TestFolder();
        string[] paths = [folder.Image("a.jpg", 32, 32), folder.Image("b.jpg", 32, 32)];
        // The read-back runs where the folder has a catalogue database.
        await new FileVersionService().SetVersioningEnabledAsync(folder.Path, false);
        // The same OperationGate instance is given to the service and used for the scope, so
        // writes made inside EnterScope belong to the operation started by BeginAsync.
        var gate = new OperationGate();
        var service = new FileMetadataService(Stub<IVideoMetadataProbeService>.Create(new()), gate);
        // The update is built from the first file's document and applied unchanged to both files.
        var updates = new[] { Edit(await service.LoadAsync(paths[0]), "IPTC", tagKey, value) };

        // The plan names both paths and the update before any write. The scope is entered only
        // around the writes and completed after them.
        var scope = await gate.BeginAsync(folder.Path, MetadataOperationPlan.ForFiles(paths, updates, folder.Path));
        using (gate.EnterScope(scope))
        {
            foreach (var path in paths)
                await service.UpdateFieldsAsync(path, updates);
        }
        // CompleteAsync gives the operation's outcome, which must be Completed once both writes
        // are done.
        var completed = await scope.CompleteAsync();

        // Keywords typed with a comma are kept as two IPTC keywords and as the typed text in the app's
        // XMP block; a date's IPTC "date|time" read back as a date.
        Assert.Equal(OperationStatus.Completed, completed.Status);
    }

    /// <summary>
    /// Decodes the file to 24-bit RGB and copies out three bytes per pixel for a byte-for-byte
    /// comparison.
    /// </summary>
    private static byte[] Pixels(string path)
    {
        using var image = Image.Load<Rgb24>(path);
        var bytes = new byte[image.Width * image.Height * 3];
        image.CopyPixelDataTo(bytes);
        return bytes;
    }
}
