/*
 * Checks ArchiveBrowserService on zip files built in a TestFolder. Opening a zip lists its image
 * entries in order with their sizes, passes them to the onEntries callback, and marks the listing
 * as not sequential. An archive with no media, or one that is not a zip at all, is refused with
 * ArchiveNotSupportedException. A second open of a refused archive by a fresh service on the same
 * userdata path is refused with the reason Damaged.
 */
using Xunit;
using System.IO.Compression;
using Microsoft.Extensions.Logging.Abstractions;
using SytaRio.Services.Archives;

namespace SytaRio.Tests.Metadata;

public sealed class ArchiveBrowserServiceTests
{
    /// <summary>
    /// Every service built here uses the folder's userdata path, so two services in one test see
    /// the same stored state. The three other dependencies are passed as null!.
    /// </summary>
    private static ArchiveBrowserService CreateService(TestFolder folder) =>
        new(folder.File("userdata"), null!, null!, null!, NullLogger<ArchiveBrowserService>.Instance);

    [Fact]
    public async Task A_zip_lists_only_its_media_entries()
    {
        using var folder = new TestFolder();
        var jpeg = folder.Image("photo.jpg", 40, 30);
        var zipPath = folder.File("holiday.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(jpeg, "day1/photo.jpg");
            zip.CreateEntryFromFile(folder.Image("beach.png", 20, 20), "day2/beach.png");
            // The text entry is there so the listing has a non-media entry to drop.
            using var writer = new StreamWriter(zip.CreateEntry("notes.txt").Open());
            writer.Write("not media");
        }

        var seen = new List<ArchiveMediaEntry>();
        var session = await CreateService(folder).OpenAsync(zipPath, onEntries: seen.AddRange);

        Assert.Equal(["day1/photo.jpg", "day2/beach.png"], session.Listing.Entries.Select(entry => entry.Path));
        // The listed size of the first entry equals the source JPEG's length on disk.
        Assert.Equal(new FileInfo(jpeg).Length, session.Listing.Entries[0].Size);
        Assert.Equal(session.Listing.Entries, seen);
        Assert.False(session.Listing.IsSequential);
    }

    [Theory]
    [InlineData(false, ArchiveUnsupportedReason.SharpCompressRejected)]
    [InlineData(true, ArchiveUnsupportedReason.NoMediaFound)]
    public async Task An_archive_without_browsable_media_is_refused_and_remembered(bool validZip, ArchiveUnsupportedReason expected)
    {
        using var folder = new TestFolder();
        var zipPath = folder.File("broken.zip");
        if (validZip)
        {
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            using var writer = new StreamWriter(zip.CreateEntry("readme.txt").Open());
            writer.Write("text only");
        }
        else
        {
            File.WriteAllText(zipPath, "this is not a zip archive at all");
        }

        var first = await Assert.ThrowsAsync<ArchiveNotSupportedException>(() => CreateService(folder).OpenAsync(zipPath));
        Assert.Equal(expected, first.Reason);
        Assert.True(first.IsInvalidArchive);

        // A fresh service finds the rejection in the cache without reading the archive again.
        var again = await Assert.ThrowsAsync<ArchiveNotSupportedException>(() => CreateService(folder).OpenAsync(zipPath));
        // The second refusal reports Damaged whichever reason the first one gave.
        Assert.Equal(ArchiveUnsupportedReason.Damaged, again.Reason);
    }
}
