/*
 * Checks that FileVersionService keeps the bytes a file had before a write, and that per-folder
 * settings govern this. Each test makes its own TestFolder, writes a gradient image and sets the
 * folder's versioning flag before doing anything else. The first test captures a version directly
 * and then overwrites the file. The second lets a metadata edit through FileMetadataService do the
 * capture, using an OperationGate that holds the same version service. The third shows that a
 * folder with versioning off yields no capture and lists no versions.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Tests.Ai;
using Xunit;

namespace SytaRio.Tests.Metadata;

public sealed class FileVersionServiceTests
{
    [Fact]
    public async Task A_kept_version_gives_back_the_bytes_a_later_write_replaced()
    {
        using var folder = new TestFolder();
        var path = folder.Image("photo.jpg", 64, 48);
        var original = await File.ReadAllBytesAsync(path);
        var versions = new FileVersionService();
        // Versioning is switched on per folder path, and it must be set before capturing; the last
        // test shows that a capture in a disabled folder returns null.
        await versions.SetVersioningEnabledAsync(folder.Path, true);

        // The capture has to happen before the rewrite below, because once the file is replaced it
        // is the only place the original bytes survive.
        var kept = await versions.CaptureVersionAsync(new FileVersionCaptureRequest
        {
            SourceFilePath = path,
            Content = FileVersionContent.WholeFile,
            CaptureReason = FileVersionCaptureReason.BeforeOperation,
        });
        folder.Image("photo.jpg", 32, 32);

        Assert.NotNull(kept);
        // The file has been rewritten by now, so the test requires the version to give back the
        // earlier bytes themselves rather than whatever the live file holds.
        Assert.Equal(original, await versions.ReadVersionContentAsync(kept!));
        Assert.NotEqual(original, await File.ReadAllBytesAsync(path));
        Assert.Equal(kept!.VersionId, (await versions.GetLatestVersionAsync(path))!.VersionId);
    }

    [Fact]
    public async Task A_journalled_edit_in_a_folder_keeping_full_file_versions_keeps_the_file_it_replaced()
    {
        using var folder = new TestFolder();
        var path = folder.Image("photo.jpg", 64, 48);
        var original = await File.ReadAllBytesAsync(path);
        var versions = new FileVersionService();
        await versions.SetVersioningEnabledAsync(folder.Path, true);
        await versions.SetFullFileVersioningAsync(folder.Path, true);
        // The gate receives this same versions instance, and that is the only link between the
        // metadata edit and the folder settings made above.
        var metadata = new FileMetadataService(Stub<IVideoMetadataProbeService>.Create(new()), new OperationGate(versions: versions));

        var title = (await metadata.LoadAsync(path)).IptcFields.Single(field => field.TagKey == "Name");
        await metadata.UpdateFieldsAsync(path, [new FileMetadataFieldUpdate { Field = title, NewValue = "first title" }]);

        // A single edit must leave exactly one version, and with full-file versioning on, its
        // content kind is WholeFile.
        var kept = Assert.Single(await versions.GetVersionsAsync(path));
        Assert.Equal(FileVersionContent.WholeFile, kept.Content);
        Assert.Equal(original, await versions.ReadVersionContentAsync(kept));
    }

    [Fact]
    public async Task Nothing_is_kept_while_versioning_is_off()
    {
        using var folder = new TestFolder();
        var path = folder.Image("photo.png", 16, 16);
        var versions = new FileVersionService();
        await versions.SetVersioningEnabledAsync(folder.Path, false);

        Assert.Null(await versions.CaptureVersionAsync(new FileVersionCaptureRequest
        {
            SourceFilePath = path,
            Content = FileVersionContent.WholeFile,
            CaptureReason = FileVersionCaptureReason.Save,
        }));
        Assert.Empty(await versions.GetVersionsAsync(path));
    }
}
