/*
 * Loads metadata for a new selection into the panel. It first saves any pending single-file draft,
 * then replaces the previous load's cancellation source with one linked to the caller's token. It
 * normalizes the paths, resets lazy and per-section state and notifies bindings. One path loads
 * the active tab's section, several load a summary, and none shows the default message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using Serilog;

namespace SytaRio.App.Avalonia.Controls;

public partial class MetadataDockPanel : UserControl, INotifyPropertyChanged
{
    private readonly record struct MetadataBatchScope(
        IOperationScope? Scope,
        string? Reason)
    {
        /// <summary>
        /// True only when a reason was given but no scope was obtained.
        /// </summary>
        public bool ProtectionWasExpectedAndFailed => Scope is null && Reason is not null;
    }

    private async Task LoadFileMetadataAsync(CancellationToken ct, IReadOnlyList<string> filePaths)
    {
        if (_fileMetadataService is null)
            return;

        // The draft is saved against the previous selection before _currentFilePaths is replaced.
        // CancellationToken.None keeps the new load from cutting the save short, and a failure is
        // only logged so the selection change still goes ahead.
        if (_currentFilePaths.Count == 1 &&
            HasPendingChanges)
        {
            try
            {
                await PersistMetadataEditDraftAsync(_currentFilePaths[0], CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to persist metadata edit draft before selection change.");
            }
        }

        // Cancelling the old source stops any earlier load still running.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var linkedCt = _loadCts.Token;

        IsRefreshing = true;
        // Blank paths are dropped and duplicates are compared ignoring case, so "A.jpg" and
        // "a.jpg" become one entry and take the single-file branch.
        _currentFilePaths = filePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        ResetLazyMultiSelectionState();
        _loadedSingleSelectionSections.Clear();
        // 通知绑定方文件路径列表已更新
        OnPropertyChanged(nameof(CurrentFilePaths));
        OnPropertyChanged(nameof(CanLocatePlaceHint));
        NotifyLazyStateChanged();

        if (_currentFilePaths.Count == 1)
        {
            var path = _currentFilePaths[0];
            FileName = Path.GetFileName(path);
            FilePath = path;
            StatusMessage = Localizer.Tr("MetadataDockPanel_Status_LoadingSingle");
        }
        else if (_currentFilePaths.Count > 1)
        {
            FileName = Localizer.TrFormat("MetadataDockPanel_FileName_MultipleSelection_Format", _currentFilePaths.Count);
            FilePath = string.Empty;
            StatusMessage = Localizer.TrFormat("MetadataDockPanel_FileName_MultipleSelection_Format", _currentFilePaths.Count);
        }
        else
        {
            ShowSelectionMessage(Localizer.Tr("MetadataDockPanel_Default_FileName"), Localizer.Tr("MetadataDockPanel_Default_StatusMessage"));
            return;
        }

        RefreshSupplementalPanelsIfActive();

        try
        {
            if (_currentFilePaths.Count > 1)
            {
                await LoadMultiSelectionSummaryAsync(linkedCt);
                return;
            }

            ClearFieldCollections();
            // Null when no tab is selected or its Tag is not a string.
            var sectionId = (MetadataTabControl?.SelectedItem as TabItem)?.Tag as string;
            await EnsureCurrentSingleSelectionSectionLoadedAsync(true, linkedCt, sectionId);
        }
        catch (OperationCanceledException)
        {
            // 切换选择时静默放弃，无用反馈。
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            Log.Warning(ex, "Metadata refresh skipped — file disappeared.");
            // A superseded load stays silent so it does not overwrite the newer load's status.
            if (!linkedCt.IsCancellationRequested)
                StatusMessage = Localizer.Tr("MetadataDockPanel_Status_SelectedFilesMissing");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Metadata refresh failed.");
            if (!linkedCt.IsCancellationRequested)
                StatusMessage = Localizer.Tr("MetadataDockPanel_Status_LoadFailed");
        }
        finally
        {
            // A newer call replaces _loadCts, so only the latest load clears IsRefreshing while
            // superseded loads leave it set.
            if (_loadCts?.Token == linkedCt)
                IsRefreshing = false;
        }
    }
}
