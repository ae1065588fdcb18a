using SytaRio.Core.Interfaces;
using SytaRio.Services;
using SytaRio.Tests.Data;
using Xunit;
using static SytaRio.Tests.Data.CatalogServiceScanTests;

namespace SytaRio.Tests.FileTransfer;

/// <summary>
/// Folders moved and copied by the folder transfer service on real disk.
/// </summary>
public sealed class FolderTransferTests
{
    [Fact]
    public async Task A_folder_moved_to_another_volume_arrives_whole_and_leaves_its_source()
    {
        // /dev/shm is a memory filesystem of its own wherever it exists, so a move from the temp
        // folder into it crosses volumes.
        if (!Directory.Exists("/dev/shm"))
            return;
        using var temp = new TempFolder();
        var source = Directory.CreateDirectory(temp.Combine("Trip")).FullName;
        Directory.CreateDirectory(Path.Combine(source, "Day 2"));
        File.WriteAllText(Path.Combine(source, "beach.jpg"), "beach");
        File.WriteAllText(Path.Combine(source, "Day 2", "boat.jpg"), "boat");
        var target = Directory.CreateDirectory(Path.Combine("/dev/shm", "sytario-volume-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var transfer = new FolderTransferService(Stand<ILibraryService>.Create(_ => null));

            var result = await transfer.TransferWithResultAsync([source], target, move: true);

            Assert.Null(result.FirstError);
            Assert.Equal([source], result.MovedSourcePaths);
            Assert.False(Directory.Exists(source));
            Assert.Equal("beach", File.ReadAllText(Path.Combine(target, "Trip", "beach.jpg")));
            Assert.Equal("boat", File.ReadAllText(Path.Combine(target, "Trip", "Day 2", "boat.jpg")));
        }
        finally
        {
            Directory.Delete(target, recursive: true);
        }
    }
}
