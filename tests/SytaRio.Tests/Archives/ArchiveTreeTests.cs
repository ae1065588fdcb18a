/*
 * Lists a folder's tree children through FolderTreeService. A zip that sits beside a subfolder
 * should appear as an archive node, and a plain text file should not appear at all. The archive
 * node carries its path and a version made of last-write ticks and file length. It also holds a
 * placeholder child, which marks it as expandable.
 */
using System.IO.Compression;
using SytaRio.Core.Interfaces;
using SytaRio.Services;
using SytaRio.Tests.Ai;
using Xunit;

namespace SytaRio.Tests.Archives;

public sealed class ArchiveTreeTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("sytario-archive-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public async Task A_zip_beside_the_subfolders_stands_in_the_tree_as_an_expandable_archive_node()
    {
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        var zipPath = Path.Combine(folder, "photos.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            zip.CreateEntry("red.jpg");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "x");

        // The navigation-state stub has no handlers, so any call into it would fail the test.
        var service = new FolderTreeService(Stub<INavigationStateService>.Create(new()), new MediaVolumeEnumerator(localOnly: true));
        var children = await service.GetTreeChildrenAsync(folder);

        Assert.Equal(["photos.zip", "sub"], children.Select(child => child.Name).Order());
        var archive = Assert.Single(children, child => child.IsArchive);
        Assert.Equal(zipPath, archive.ArchivePath);
        Assert.Equal((new FileInfo(zipPath).LastWriteTimeUtc.Ticks, new FileInfo(zipPath).Length), archive.ArchiveVersion);
        Assert.Contains(archive.Children, child => child.IsPlaceholder);
    }
}
