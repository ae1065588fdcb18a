using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// The startup check: when a catalogue is opened, each operation its journal holds unfinished is
/// offered in this dialogue, once a session for each catalogue, and the choice is carried out.
/// </summary>
public partial class OperationRecoveryWindow
{
    public static void OfferRecoveryOnCatalogOpen(Window owner, IServiceProvider services)
    {
        if (services.GetService<IOperationGate>() is not OperationGate gate) return;
        var checkedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        services.GetRequiredService<ICatalogService>().CurrentChanged += (_, state) =>
        {
            if (state?.FolderPath is not { } folder) return;
            Dispatcher.UIThread.Post(async () =>
            {
                if (checkedFolders.Add(folder))
                    await OfferRecoveryAsync(owner, gate, services.GetRequiredService<IFileMetadataService>(), folder);
            });
        };
    }

    /// <summary>The unfinished operations of a catalogue, each as the dialogue shows it.</summary>
    public static async Task<IReadOnlyList<PendingOperationRecovery>> FindPendingAsync(
        OperationGate gate, string catalogFolderPath, CancellationToken ct = default)
    {
        var proposals = await gate.BuildRecoveryPlanAsync(catalogFolderPath, ct).ConfigureAwait(false);
        return proposals.Select(proposal => ToPending(catalogFolderPath, proposal)).ToList();
    }

    private static PendingOperationRecovery ToPending(string catalogFolderPath, OperationRecoveryProposal proposal)
    {
        var needsManualReview = proposal.Items.Any(item => item.Action == OperationItemRecoveryAction.NeedsManualReview);
        var settled = proposal.Items.All(item => item.Action == OperationItemRecoveryAction.NoActionRequired);
        // With every item in a final status only the record is left open: resuming then finalises
        // it. Items still to write are replayed only when each planned value is whole and the plan
        // still matches its digest.
        var toWrite = ItemsToWrite(proposal);
        var onlyFinalising = settled && toWrite.Count == 0;
        var canResume = onlyFinalising || settled
            && toWrite.All(item => MetadataOperationPlan.TryReadPlannedValues(item, out _))
            && proposal.Operation.PlanSha256 == OperationPlanSeal.ComputeFromJournal(
                proposal.Operation, proposal.Items.Select(item => item.Item).ToList());
        return new PendingOperationRecovery
        {
            CatalogFolderPath = catalogFolderPath,
            Proposal = proposal,
            CanResume = canResume,
            NeedsOnlyFinalising = onlyFinalising,
            ResumeUnavailableReason = needsManualReview
                ? RecoveryActionUnavailableReason.ManualReview
                : settled && !canResume
                    ? RecoveryActionUnavailableReason.UnsupportedReplay
                    : RecoveryActionUnavailableReason.None,
            CanRollBack = proposal.Operation.IsUndoable,
            RollBackUnavailableReason = proposal.Operation.IsUndoable
                ? RecoveryActionUnavailableReason.None
                : RecoveryActionUnavailableReason.RestoreUnavailable,
            CanAcceptCurrentState = proposal.Operation.Kind == "FileMove" && !proposal.HasRecordedCustody,
            NeedsManualReview = needsManualReview,
            IsInterruptedRollback = proposal.Operation.Status == OperationStatus.RollingBack,
        };
    }

    /// <summary>Items not yet in a final status: the ones a resume still has to write.</summary>
    private static List<OperationItemRecord> ItemsToWrite(OperationRecoveryProposal proposal)
        => proposal.Operation.Status == OperationStatus.RollingBack ? [] : proposal.Items.Select(item => item.Item)
            .Where(item => item.Status is OperationItemStatus.Planned or OperationItemStatus.Applying or OperationItemStatus.Failed)
            .ToList();

    /// <summary>
    /// Writes the planned values of the items still to write through the resumed scope, with the
    /// metadata write the dock's batch uses, then completes the operation.
    /// </summary>
    public static async Task<OperationRecord> ResumeAsync(
        OperationGate gate, IFileMetadataService metadata, PendingOperationRecovery pending, CancellationToken ct = default)
    {
        var toWrite = ItemsToWrite(pending.Proposal);
        var scope = await gate.ResumeAsync(pending.CatalogFolderPath, pending.Operation.OperationId,
            toWrite.Select(item => item.ItemId).ToList(), ct);
        using (gate.EnterScope(scope))
        {
            foreach (var item in toWrite)
            {
                MetadataOperationPlan.TryReadPlannedValues(item, out var values);
                var sections = item.FieldSection!.Split(", ");
                var document = await metadata.LoadAsync(item.SourcePath, ct);
                await metadata.UpdateFieldsAsync(item.SourcePath, values.Select(value => new FileMetadataFieldUpdate
                {
                    Field = document.ExifFields.Concat(document.IptcFields)
                        .First(field => field.TagKey == value.Key && sections.Contains(field.Section)),
                    NewValue = value.Value,
                }).ToList(), ct);
            }
        }

        return await scope.CompleteAsync(ct);
    }

    private static async Task OfferRecoveryAsync(Window owner, OperationGate gate, IFileMetadataService metadata, string catalogFolderPath)
    {
        try
        {
            foreach (var pending in await FindPendingAsync(gate, catalogFolderPath))
            {
                var dialog = new OperationRecoveryWindow(pending);
                await dialog.ShowDialog(owner);
                var operationId = pending.Operation.OperationId;
                switch (dialog.Choice)
                {
                    case OperationRecoveryChoice.Resume:
                        await ResumeAsync(gate, metadata, pending);
                        break;
                    case OperationRecoveryChoice.RollBack:
                        await gate.RollBackAsync(catalogFolderPath, operationId);
                        break;
                    case OperationRecoveryChoice.AcceptCurrentState:
                        await gate.AcceptCurrentStateAsync(catalogFolderPath, pending.Proposal);
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not settle the unfinished operations of {CatalogFolderPath}.", catalogFolderPath);
        }
    }
}
