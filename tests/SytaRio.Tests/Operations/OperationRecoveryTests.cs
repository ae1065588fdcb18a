/*
 * Tests crash recovery through OperationGate. Each test begins an operation, stops partway, and
 * then asks a newly built gate what is unfinished. One test restores a metadata baseline without
 * recording the item as done and expects a rollback to the edited bytes. Another applies its only
 * item but never completes the operation. The third writes only the first of two files in a
 * metadata batch and expects the restarted gate to resume the second. Jpeg builds minimal files
 * whose XMP title alone sets them apart.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using SytaRio.App.Avalonia.Views;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Tests.Ai;
using SytaRio.Tests.Metadata;
using Xunit;

namespace SytaRio.Tests.Operations;

/// <summary>
/// A metadata restore journalled through the gate, interrupted before its operation completed,
/// is offered for recovery by the next gate and rolled back to the bytes the file had before.
/// </summary>
public sealed class OperationRecoveryTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sytario-recovery-" + Guid.NewGuid().ToString("N"));

    public OperationRecoveryTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task An_interrupted_restore_is_offered_for_recovery_and_rolled_back()
    {
        var photo = Path.Combine(_root, "photo.jpg");
        var blocks = new MetadataBlockService();
        await File.WriteAllBytesAsync(photo, Jpeg("baseline title"));
        // The baseline is taken while the file still carries "baseline title", before the edited
        // bytes replace it.
        var baseline = await blocks.ExtractAsync(photo);
        var edited = Jpeg("edited title");
        await File.WriteAllBytesAsync(photo, edited);

        // The restore lands, and the process "dies" before the item or the operation is recorded as done.
        var gate = new OperationGate();
        var scope = await gate.BeginAsync(_root, RestorePlan(photo));
        // The lease's Custody is handed to the restore, tying the write to this claimed item. The
        // lease is never marked applied, and that is the interruption being modelled.
        var lease = await scope.ClaimNextAsync();
        var restore = await blocks.RestoreAsync(photo, baseline.Payload, lease!.Custody);
        Assert.Equal(MetadataBlockRestoreOutcome.Restored, restore.Outcome);
        // The restore changed the file, so recovery has something to put back.
        Assert.NotEqual(edited, await File.ReadAllBytesAsync(photo));

        // A gate built afresh knows the operation only through what the first gate journalled
        // under _root.
        var restarted = new OperationGate();
        var offered = Assert.Single(await restarted.BuildRecoveryPlanAsync(_root));
        Assert.Equal(scope.Operation.OperationId, offered.Operation.OperationId);
        // The restore wrote the file but its item was never marked applied, so the item must be
        // put back.
        Assert.Equal(OperationItemRecoveryAction.NeedsPuttingBack, Assert.Single(offered.Items).Action);

        var rolledBack = await restarted.RollBackAsync(_root, offered.Operation.OperationId);

        Assert.Equal(OperationStatus.Undone, rolledBack.Status);
        // Rolling back returns the bytes the file had before the restore, which are the edited
        // ones.
        Assert.Equal(edited, await File.ReadAllBytesAsync(photo));
        // After the rollback the operation is Undone and no longer counts as unfinished.
        Assert.Empty(await restarted.GetUnfinishedAsync(_root));
    }

    [Fact]
    public async Task The_start_finds_a_running_operation_and_proposes_finalising_it()
    {
        var photo = Path.Combine(_root, "photo.jpg");
        await File.WriteAllBytesAsync(photo, Jpeg("title"));
        var scope = await new OperationGate().BeginAsync(_root, RestorePlan(photo));
        // The single item is marked applied, but the operation itself is never completed.
        await (await scope.ClaimNextAsync())!.AppliedAsync();

        // The process "dies" before the operation completes; the next start checks the catalogue.
        var pending = Assert.Single(await OperationRecoveryWindow.FindPendingAsync(new OperationGate(), _root));

        Assert.Equal(scope.Operation.OperationId, pending.Operation.OperationId);
        Assert.Equal(OperationStatus.Running, pending.Operation.Status);
        // No item is left Planned, so only finalising is needed, while resuming and rolling back
        // are still offered.
        Assert.True(pending.NeedsOnlyFinalising && pending.CanResume && pending.CanRollBack);
    }

    [Fact]
    public async Task An_interrupted_batch_with_items_still_planned_is_resumed_by_writing_them()
    {
        using var folder = new TestFolder();
        string[] paths = [folder.Image("a.jpg", 32, 32), folder.Image("b.jpg", 32, 32)];
        // Versioning is turned off for this folder before any write.
        await new FileVersionService().SetVersioningEnabledAsync(folder.Path, false);
        var gate = new OperationGate();
        var metadata = new FileMetadataService(Stub<IVideoMetadataProbeService>.Create(new()), gate);
        // The Headline field descriptor read from a.jpg is used for both files in the plan.
        var headline = (await metadata.LoadAsync(paths[0])).IptcFields.Single(field => field.TagKey == "Headline");
        FileMetadataFieldUpdate[] updates = [new() { Field = headline, NewValue = "Big headline two" }];
        // The plan lists both files, so b.jpg stays Planned until something writes it.
        var scope = await gate.BeginAsync(folder.Path, MetadataOperationPlan.ForFiles(paths, updates, folder.Path));
        // Inside this scope the metadata write belongs to the journalled operation; only a.jpg is
        // written before the scope is disposed.
        using (gate.EnterScope(scope))
            await metadata.UpdateFieldsAsync(paths[0], updates);

        // The process "dies" with b.jpg still Planned; the next start resumes the batch.
        var restarted = new OperationGate();
        var pending = Assert.Single(await OperationRecoveryWindow.FindPendingAsync(restarted, folder.Path));
        // b.jpg is still Planned, so the batch can be resumed and is not just waiting to be
        // finalised.
        Assert.True(pending.CanResume && !pending.NeedsOnlyFinalising);
        // The resume uses a new metadata service bound to the restarted gate, so the write of
        // b.jpg goes through that gate.
        var resumed = await OperationRecoveryWindow.ResumeAsync(restarted,
            new FileMetadataService(Stub<IVideoMetadataProbeService>.Create(new()), restarted), pending);

        Assert.Equal(OperationStatus.Completed, resumed.Status);
        // b.jpg now carries the headline planned for it.
        Assert.Equal("Big headline two",
            (await metadata.LoadAsync(paths[1])).IptcFields.Single(field => field.TagKey == "Headline").Value);
    }

    /// <summary>
    /// One restore item whose change kind equals the operation kind; its scope root and catalog
    /// root are both _root.
    /// </summary>
    private OperationPlan RestorePlan(string photo) => new()
    {
        Kind = MetadataBaselineService.RestoreOperationKind,
        Origin = OperationOrigin.User,
        ScopeRoot = _root,
        Items =
        [
            new OperationItemPlan
            {
                ChangeKind = MetadataBaselineService.RestoreOperationKind,
                SourcePath = photo,
                CatalogRoot = _root,
                RelativePath = Path.GetFileName(photo),
                FieldSection = "Metadata",
            }
        ],
    };

    /// <summary>A JPEG of SOI, one XMP APP1 segment carrying the title, a scan and EOI.</summary>
    private static byte[] Jpeg(string title)
    {
        // The APP1 payload starts with the XMP namespace identifier and its NUL terminator,
        // followed by the xmpmeta packet holding the title.
        var payload = Encoding.UTF8.GetBytes("http://ns.adobe.com/xap/1.0/\0" +
            $"<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><dc:title>{title}</dc:title></x:xmpmeta>");
        using var jpeg = new MemoryStream();
        // The segment length counts its own two bytes plus the payload, written big-endian. For
        // example, a 100-byte payload gives 102, written as 0x00 0x66.
        jpeg.Write([0xFF, 0xD8, 0xFF, 0xE1, (byte)((payload.Length + 2) >> 8), (byte)(payload.Length + 2)]);
        jpeg.Write(payload);
        jpeg.Write([0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00, 0x12, 0x34, 0x56, 0xFF, 0xD9]);
        return jpeg.ToArray();
    }
}
