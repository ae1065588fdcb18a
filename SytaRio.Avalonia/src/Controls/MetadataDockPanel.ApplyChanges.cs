/*
 * Builds the panel's EXIF and IPTC display lists, loads detail sections for a multi-selection on
 * demand, keeps unsaved field edits as per-file drafts in the catalog, and writes edited fields
 * back to the selected files. A save starts in ApplyMetadataFieldChangesAsync. It collects the
 * dirty editable rows, checks a single file's sidecar for conflicts, and opens a batch operation
 * through the acknowledgement and protection steps. It then writes each file while declaring the
 * write as the panel's own, re-reads the stored values, and finally re-persists or deletes the
 * drafts. _currentFilePaths, _loadCts, the lazy section sets and the field rows' PropertyChanged
 * subscriptions are shared across these paths and drive HasPendingChanges and the bound visibility
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SytaRio.AI.Abstractions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Services;
using Serilog;
using Control = Avalonia.Controls.Control;
using ProgressBar = Avalonia.Controls.ProgressBar;

namespace SytaRio.App.Avalonia.Controls
{
    /// <summary>
    /// The metadata dock panel: the selected files' EXIF and IPTC fields, their stored
    /// edit drafts, and writing edited fields back to the files.
    /// </summary>
    public partial class MetadataDockPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Fills target with the visible rows from source. A row is dropped when it is a
        /// color-profile row with no value and no mixed values, or when MetadataDisplayFilter
        /// rejects it under the current display settings. In grouped mode, GroupBy keeps groups in
        /// the order their first row appears and gathers rows of the same group even when they are
        /// interleaved. For example, rows A1, B1, A2 become header A, A1, A2, header B, B1.
        /// </summary>
        private void BuildGroupedDisplayItems(
            ObservableCollection<MetadataDisplayItem> target,
            IEnumerable<MetadataFieldItem> source,
            bool withGroups)
        {
            target.Clear();
            var filtered = source
                .Where(f =>
                    (!f.IsColorProfile || f.IsMultipleValues || !string.IsNullOrWhiteSpace(f.OriginalValue))
                    && MetadataDisplayFilter.ShouldDisplay(f.Section, f.TagKey, _displaySettings))
                .ToList();
            // Flat mode ignores GroupName entirely, so no headers are added and source order is
            // kept.
            if (!withGroups)
            {
                foreach (var field in filtered)
                    target.Add(MetadataDisplayItem.ForField(field));
                return;
            }
            foreach (var group in filtered.GroupBy(f => f.GroupName))
            {
                // Rows whose group name is blank still appear, but without a header above them.
                if (!string.IsNullOrWhiteSpace(group.Key))
                    target.Add(MetadataDisplayItem.ForHeader(group.Key));
                foreach (var field in group)
                    target.Add(MetadataDisplayItem.ForField(field));
            }
        }

        /// <summary>
        /// Replaces the contents of target in place rather than assigning a new collection, so
        /// bound views keep the same instance and receive a reset followed by adds.
        /// </summary>
        private static void RebuildDisplayItems(
            ObservableCollection<MetadataDisplayItem> target,
            IEnumerable<MetadataDisplayItem> items)
        {
            target.Clear();
            foreach (var item in items)
                target.Add(item);
        }

        /// <summary>
        /// Clears both sets together, so afterwards no section counts as either loaded or loading.
        /// </summary>
        private void ResetLazyMultiSelectionState()
        {
            _lazyLoadedMultiSelectionSections.Clear();
            _lazyLoadingMultiSelectionSections.Clear();
        }

        /// <summary>
        /// Raises change notifications for every placeholder, toolbar and tab-content property
        /// listed here. It is called after each change to the lazy section sets so bindings re-read
        /// them.
        /// </summary>
        private void NotifyLazyStateChanged()
        {
            OnPropertyChanged(nameof(IsMultiSelectionLazyMode));
            OnPropertyChanged(nameof(ShowMetadataFieldToolbar));
            OnPropertyChanged(nameof(ShowExifLazyPlaceholder));
            OnPropertyChanged(nameof(ShowExifTabContent));
            OnPropertyChanged(nameof(ShowIptcLazyPlaceholder));
            OnPropertyChanged(nameof(ShowIptcTabContent));
            OnPropertyChanged(nameof(CanLoadDetailedMetadataTabs));
            OnPropertyChanged(nameof(IsDetailedMetadataTabsLoading));
        }

        // Explicit "load this section" for a multi-selection, behind the placeholders' Load buttons.
        private async Task EnsureLazyMultiSelectionSectionLoadedAsync(
            string sectionKey,
            Func<IReadOnlyList<string>, CancellationToken, Task> loadAction)
        {
            // Outside multi-selection lazy mode the sections load through the normal path, so
            // there is nothing to do here.
            if (!IsMultiSelectionLazyMode)
            {
                return;
            }

            // A second click while the section is loading, or after it has loaded, returns here
            // without starting another load.
            if (_lazyLoadedMultiSelectionSections.Contains(sectionKey) ||
                _lazyLoadingMultiSelectionSections.Contains(sectionKey))
            {
                return;
            }

            // This is true both when _loadCts is null (null != false) and when it has been
            // cancelled, so a load can start only under a live selection token.
            if (_loadCts?.IsCancellationRequested != false)
            {
                return;
            }

            var ct = _loadCts.Token;
            // A copy of the current paths is taken, so the list handed to loadAction does not
            // change if the selection changes during the await.
            var orderedPaths = _currentFilePaths.ToList();
            if (orderedPaths.Count <= 1)
            {
                return;
            }

            // The section is marked as loading before the await, so the duplicate check above
            // guards against re-entry while the load runs.
            _lazyLoadingMultiSelectionSections.Add(sectionKey);
            NotifyLazyStateChanged();

            try
            {
                await loadAction(orderedPaths, ct);

                // A load that returns after cancellation is not recorded as loaded; the finally
                // block then clears its loading flag so a later click can retry.
                if (!ct.IsCancellationRequested)
                {
                    _lazyLoadedMultiSelectionSections.Add(sectionKey);
                    _lazyLoadingMultiSelectionSections.Remove(sectionKey);
                }
            }
            catch (OperationCanceledException)
            {
                // selection changed
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Lazy metadata section load failed. Section={Section}", sectionKey);
            }
            finally
            {
                // Every exit path clears the loading flag unless the section reached the loaded
                // set: success, cancellation and failure alike. The notification then refreshes
                // the placeholders.
                if (!_lazyLoadedMultiSelectionSections.Contains(sectionKey))
                {
                    _lazyLoadingMultiSelectionSections.Remove(sectionKey);
                }

                NotifyLazyStateChanged();
            }
        }

        /// <summary>
        /// Without a navigation state service the current _displaySettings are kept and no refresh
        /// happens.
        /// </summary>
        private async Task LoadMetadataDisplaySettingsAsync(CancellationToken ct = default)
        {
            if (_navigationStateService is null)
                return;

            var settings = await _navigationStateService.GetMetadataDisplaySettingsAsync(ct);
            _displaySettings = settings;
            // The flag makes MetadataViewModeComboBox_SelectionChanged return early, so setting
            // the index here does not save the settings that were just loaded back again. The
            // index mapping Complete → 1, otherwise 0, mirrors that handler.
            _isUpdatingViewMode = true;
            if (MetadataViewModeComboBox is not null)
            {
                MetadataViewModeComboBox.SelectedIndex =
                    settings.ViewMode == MetadataFieldListMode.Complete ? 1 : 0;
            }
            _isUpdatingViewMode = false;
            RefreshDisplayItems();
        }

        private void ClearFieldCollections()
        {
            // Clear does not report the removed items individually, so each row's handler is
            // detached first. Otherwise the cleared rows would keep calling
            // FieldItem_PropertyChanged.
            UnsubscribeFieldHandlers(FileFields);
            FileFields.Clear();
            UnsubscribeFieldHandlers(ExifFields);
            ExifFields.Clear();
            UnsubscribeFieldHandlers(IptcFields);
            IptcFields.Clear();
            FileDisplayItems.Clear();
            ExifDisplayItems.Clear();
            IptcDisplayItems.Clear();
            // The AI hint, result and draft state is reset along with the fields, leaving the AI
            // area showing its no-metadata message.
            ClearAiHintFields();
            AiResultFields.Clear();
            HasAiResult = false;
            _loadedAiDraft = null;
            _aiDraftPath = null;
            HasAiPendingChanges = false;
            AiStatusMessage = Localizer.Tr("MetadataDockPanel_Ai_NoMetadataAddHints");
        }

        private void UnsubscribeFieldHandlers(ObservableCollection<MetadataFieldItem> fields)
        {
            foreach (var field in fields)
                field.PropertyChanged -= FieldItem_PropertyChanged;
        }

        private bool HasPendingMetadataFieldChanges()
        {
            // Only editable EXIF and IPTC rows count; File rows never make the panel report
            // pending changes.
            return ExifFields.Concat(IptcFields).Any(f => !f.IsReadOnly && f.IsDirty);
        }

        private void UpdatePendingChangesState()
        {
            HasPendingChanges = HasPendingMetadataFieldChanges();
        }

        private void RaiseMetadataDraftState(
            string? path,
            bool hasMetadataDraft,
            bool? hasAiDraft,
            bool? hasAiError)
        {
            // The AI flags are nullable and passed through unchanged, so metadata-only callers
            // send null for both.
            MetadataDraftStateChanged?.Invoke(this, new MetadataDraftStateChangedEventArgs
            {
                FilePath = path,
                HasMetadataDraft = hasMetadataDraft,
                HasAiDraft = hasAiDraft,
                HasAiError = hasAiError
            });
        }

        private bool IsDraftSectionLoaded(string section)
        {
            // EXIF is matched against the literal "EXIF", and IPTC against SingleSectionIptc,
            // case-insensitively. Any other section name returns false, so stored fields of such
            // sections always survive the merge below.
            return string.Equals(section, "EXIF", StringComparison.OrdinalIgnoreCase)
                ? _loadedSingleSelectionSections.Contains(SingleSectionExif)
                : string.Equals(section, SingleSectionIptc, StringComparison.OrdinalIgnoreCase) &&
                  _loadedSingleSelectionSections.Contains(SingleSectionIptc);
        }

        /// <summary>
        /// Merges the stored draft with the in-memory rows. Stored fields are kept only for
        /// sections that were never loaded into the panel. The dirty editable EXIF and IPTC rows
        /// are then added from memory, so a loaded row whose edit was reverted drops out of the
        /// draft. For example, with stored EXIF:Artist and IPTC:Keywords, only EXIF loaded, and no
        /// EXIF row dirty, the result holds IPTC:Keywords alone. An empty result returns null.
        /// </summary>
        private StoredMetadataEditDraft? BuildMergedMetadataEditDraft(StoredMetadataEditDraft? existing)
        {
            var merged = new List<StoredMetadataEditField>();

            // Keep fields from sections that were never loaded (pure lazy state).
            if (existing?.Fields is { Count: > 0 })
            {
                foreach (var field in existing.Fields)
                {
                    if (!IsDraftSectionLoaded(field.Section))
                        merged.Add(field);
                }
            }

            // Overlay in-memory rows from sections the user actually loaded.
            foreach (var item in ExifFields.Concat(IptcFields))
            {
                if (item.IsReadOnly || !item.IsDirty)
                    continue;

                merged.Add(new StoredMetadataEditField
                {
                    Section = item.Section,
                    TagKey = item.TagKey,
                    Value = item.EditableValue
                });
            }

            if (merged.Count == 0)
                return null;

            return new StoredMetadataEditDraft { Fields = merged };
        }

        /// <summary>
        /// Reads the stored draft, merges it with the panel's rows, saves the result, and reports
        /// whether the file still has a draft. It returns false when there is no catalog or no
        /// path.
        /// </summary>
        private async Task<bool> PersistMetadataEditDraftAsync(
            string? path,
            CancellationToken ct)
        {
            if (_catalogService is null || string.IsNullOrWhiteSpace(path))
                return false;

            StoredMetadataEditDraft? existing = null;
            try
            {
                existing = await _catalogService.GetMetadataEditDraftAsync(path, ct);
            }
            catch (Exception ex)
            {
                // A failed read is logged, and the merge then proceeds as if no draft was stored.
                Log.Warning(ex, "Failed to read existing metadata edit draft. Path={Path}", path);
            }

            var merged = BuildMergedMetadataEditDraft(existing);

            try
            {
                await _catalogService.SaveMetadataEditDraftAsync(path, merged, ct);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to save metadata edit draft. Path={Path}", path);
                // After a failed save the previously stored draft is still in place, so the return
                // value reflects whether that draft had values. No state event is raised in this
                // case.
                return existing?.HasAnyValues == true;
            }

            // A null merge, meaning nothing to keep, counts as no draft. That result is raised to
            // listeners and returned.
            var hasDirty = merged?.HasAnyValues == true;
            RaiseMetadataDraftState(path, hasDirty, null, null);
            return hasDirty;
        }

        /// <summary>
        /// Copies a file's stored draft values onto the matching editable rows of the sections the
        /// caller has just loaded. Pending changes are recomputed once at the end, and only if a
        /// row changed.
        /// </summary>
        private async Task OverlayMetadataEditDraftAsync(
            string path,
            bool applyExif,
            bool applyIptc,
            CancellationToken ct)
        {
            if (_catalogService is null || string.IsNullOrWhiteSpace(path) || (!applyExif && !applyIptc))
                return;

            StoredMetadataEditDraft? draft;
            try
            {
                draft = await _catalogService.GetMetadataEditDraftAsync(path, ct);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load metadata edit draft. Path={Path}", path);
                return;
            }

            // A cancellation observed after the read means the selection has moved on, so the rows
            // are left untouched.
            if (draft?.Fields is not { Count: > 0 } || ct.IsCancellationRequested)
                return;

            var anyApplied = false;
            foreach (var stored in draft.Fields)
            {
                // Loading only one section must not sweep up another section's pending edits.
                var isExif = string.Equals(stored.Section, "EXIF", StringComparison.OrdinalIgnoreCase);
                var isIptc = string.Equals(stored.Section, SingleSectionIptc, StringComparison.OrdinalIgnoreCase);
                // A stored field of a section that is not being applied is skipped, and is picked
                // up when that section loads later.
                if ((isExif && !applyExif) || (isIptc && !applyIptc))
                    continue;

                // Sections other than EXIF and IPTC have no target collection, so their stored
                // fields never reach a row here.
                var targets = isExif ? ExifFields : isIptc ? IptcFields : null;
                var items = targets?.Where(x => string.Equals(x.TagKey, stored.TagKey, StringComparison.OrdinalIgnoreCase));
                var item = items?.FirstOrDefault();
                // Only the first row whose tag key matches case-insensitively is updated, and only
                // when its text differs ordinally. Read-only rows and already-equal values do not
                // count as applied.
                if (item is { IsReadOnly: false } && !string.Equals(item.EditableValue, stored.Value, StringComparison.Ordinal))
                {
                    item.EditableValue = stored.Value;
                    anyApplied = true;
                }
            }

            if (anyApplied)
                UpdatePendingChangesState();
        }

        /// <summary>
        /// A file the watcher just indexed. Reloads only when that file is the one currently
        /// shown, and not while a metadata write of the panel's own is in flight.
        /// </summary>
        private void CatalogService_FileIndexed(object? sender, CatalogFileIndexedEventArgs e)
        {
            // The reload happens only for a single selection, once the indexed metadata is ready,
            // and while no save is running. This keeps a save's own indexing from reloading the
            // panel mid-write.
            if (!e.MetadataReady || _currentFilePaths.Count != 1 || IsMetadataOperationInProgress)
                return;

            // Both sides are normalized with GetFullPath and compared case-insensitively, so
            // different spellings of the same path still match.
            var indexed = Path.GetFullPath(Path.Combine(e.FolderPath, e.File.RelativePath));
            var shown = _currentFilePaths.Any(p =>
                string.Equals(Path.GetFullPath(p), indexed, StringComparison.OrdinalIgnoreCase));
            if (!shown)
                return;

            // The reload is queued on the UI thread, where the bound field collections live.
            Dispatcher.UIThread.InvokeAsync(() => LoadFilesAsync(_currentFilePaths));
        }

        private void FieldItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only value and dirty-flag changes affect whether there are pending edits; other
            // property changes are ignored.
            if (e.PropertyName is nameof(MetadataFieldItem.EditableValue)
                or nameof(MetadataFieldItem.IsDirty))
            {
                UpdatePendingChangesState();
            }
        }

        private async void MetadataViewModeComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // This returns while LoadMetadataDisplaySettingsAsync sets the index from stored
            // settings, and when there is nowhere to save.
            if (_isUpdatingViewMode || _navigationStateService is null)
                return;

            // Index 1 selects the Complete field list; any other index, including -1 for no
            // selection, selects Essential.
            var viewMode = MetadataViewModeComboBox?.SelectedIndex == 1
                ? MetadataFieldListMode.Complete
                : MetadataFieldListMode.Essential;

            // A new settings object carries the new view mode and copies the three essential
            // tag-key lists unchanged.
            _displaySettings = new MetadataDisplaySettings
            {
                ViewMode = viewMode,
                EssentialFileTagKeys = _displaySettings.EssentialFileTagKeys,
                EssentialExifTagKeys = _displaySettings.EssentialExifTagKeys,
                EssentialIptcTagKeys = _displaySettings.EssentialIptcTagKeys
            };

            // The lists refresh before the save, so the view changes at once. A failed save is
            // only logged and the in-memory mode stays in effect.
            RefreshDisplayItems();
            try
            {
                await _navigationStateService.SaveMetadataDisplaySettingsAsync(_displaySettings);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to save metadata display settings.");
            }
        }

        private void MetadataTabControl_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // The SelectionChanged of the lists and pickers inside the tabs bubbles up to here; only
            // a change of tab counts (a picker set by the Releases tab's own load would reload the
            // tab without end).
            if (!ReferenceEquals(e.Source, sender))
                return;
            // Each tab is identified by the string in its Tag. A non-TabItem or missing tag yields
            // null, which selects no field tab.
            var selected = (MetadataTabControl?.SelectedItem as TabItem)?.Tag as string;
            IsMetadataFieldTabSelected = selected is SingleSectionExif or SingleSectionIptc or SingleSectionFile;
            // Loading a section on tab change is fire-and-forget. It applies only to a single
            // selection with a live load token, and is cancelled when that token is.
            if (_currentFilePaths.Count == 1 && _loadCts?.IsCancellationRequested == false)
                _ = EnsureCurrentSingleSelectionSectionLoadedAsync(
                    forceReload: false,
                    _loadCts.Token,
                    selected);
            RefreshSupplementalPanelsIfActive();
        }

        /// <summary>
        /// Only the active Releases or Stocks tab is refreshed. An empty selection clears that
        /// panel instead of loading it, and the token falls back to None when no load is running.
        /// </summary>
        private void RefreshSupplementalPanelsIfActive()
        {
            var selected = (MetadataTabControl?.SelectedItem as TabItem)?.Tag as string;
            var ct = _loadCts?.Token ?? CancellationToken.None;

            if (string.Equals(selected, "Releases", StringComparison.Ordinal) && ReleasePanel is not null)
            {
                if (_currentFilePaths.Count == 0)
                {
                    ReleasePanel.ClearSelection();
                }
                else
                {
                    _ = ReleasePanel.LoadFilesAsync(_currentFilePaths, ct);
                }

                return;
            }

            if (string.Equals(selected, "Stocks", StringComparison.Ordinal) && StocksPanel is not null)
            {
                if (_currentFilePaths.Count == 0)
                {
                    StocksPanel.ClearSelection();
                }
                else
                {
                    _ = StocksPanel.LoadFilesAsync(_currentFilePaths, ct);
                }
            }
        }

        private async void LoadDetailedMetadataTabsButton_Click(object? sender, RoutedEventArgs e)
        {
            // Loads the field sections for the multi-selection through the lazy guard. The display
            // lists are rebuilt afterwards even if the guard skipped the load.
            await EnsureLazyMultiSelectionSectionLoadedAsync(
                LazySectionFields,
                LoadDetailedMetadataTabsAsync);
            RefreshDisplayItems();
        }

        private async void ApplyButton_Click(object? sender, RoutedEventArgs e)
        {
            // The await lets save failures be handled inside ApplyMetadataFieldChangesAsync rather
            // than escape this async void handler.
            await ApplyMetadataFieldChangesAsync();
        }

        /// <summary>
        /// Confirms the file's sidecar has not changed since the fields were read, before a
        /// metadata write goes ahead.
        ///
        /// Returns true when the write must stop: the sidecar was changed outside the app,
        /// so the edits the user is about to make would be built on a record that no longer
        /// matches what is in the file.
        ///
        /// Batch saves are not conflict checked here.
        /// </summary>
        private async Task<bool> ShouldAbandonSaveAsync(IReadOnlyList<string> paths)
        {
            if (_sidecarConflicts is null || paths.Count != 1)
                return false;

            try
            {
                var reconciliation = await _sidecarConflicts.ReconcileAsync(
                    paths[0], CancellationToken.None);

                foreach (var action in reconciliation.Actions)
                    Log.Information("[SIDECAR] {Action}", action);

                // The actions are only logged; whether the save stops depends solely on whether
                // the reconciliation discarded edits.
                return reconciliation.EditsWereDiscarded;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not check '{FilePath}' for conflicting metadata before saving.", paths[0]);
                // When the check itself fails, the save goes ahead unchecked rather than being
                // blocked.
                return false;
            }
        }

        // When there is no open catalog, fall back to the batch folder rather than skipping the
        // guard: the folder may still be a watched one.
        private async Task<MetadataBatchScope> TryBeginMetadataBatchAsync(
            IReadOnlyList<string> paths,
            IReadOnlyList<FileMetadataFieldUpdate> updates)
        {
            // Without a gate or paths, the scope comes back with no operation and no reason.
            if (_operationGate is null || paths.Count == 0)
                return new MetadataBatchScope(null, null);

            var catalogRoot = _catalogService?.Current?.FolderPath;
            if (string.IsNullOrWhiteSpace(catalogRoot))
                catalogRoot = Path.GetDirectoryName(paths[0]);
            if (string.IsNullOrWhiteSpace(catalogRoot))
                return new MetadataBatchScope(null, null);

            try
            {
                // The file identities are resolved first and passed into the operation plan,
                // together with the same updates that will be written.
                var identities = await MetadataBatchIdentity.ResolveAsync(
                    _catalogService, paths, CancellationToken.None);
                var batchScope = await _operationGate.BeginAsync(
                    catalogRoot,
                    MetadataOperationPlan.ForFiles(paths, updates, catalogRoot, identities),
                    CancellationToken.None);
                return new MetadataBatchScope(batchScope, null);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not open an operation for this metadata batch.");
                // The exception message becomes the reason that AskAboutUnprotectedBatchAsync
                // shows in the dialog.
                return new MetadataBatchScope(null, ex.Message);
            }
        }

        private async Task<(MetadataBatchScope Batch, bool Declined)> OpenMetadataBatchAsync(
            IReadOnlyList<string> paths,
            IReadOnlyList<FileMetadataFieldUpdate> updates)
        {
            // Gate the entry to save first, ahead of the protection policy below. On a decline
            // the batch is refused and nothing is written.
            if (!await SytaRio.App.Avalonia.Views.OriginalsChangeNotice.EnsureAcknowledgedAsync(
                    TopLevel.GetTopLevel(this) as Window))
            {
                // A refused acknowledgement returns an empty scope with Declined set, and
                // ApplyMetadataFieldChangesAsync stops without writing.
                return (new MetadataBatchScope(null, null), true);
            }
            while (true)
            {
                var batch = await TryBeginMetadataBatchAsync(paths, updates);

                // A single file proceeds even when protection failed; only multi-file batches ask
                // the user.
                if (!batch.ProtectionWasExpectedAndFailed || paths.Count <= 1)
                    return (batch, false);

                var outcome = await AskAboutUnprotectedBatchAsync(paths.Count, updates.Count, batch.Reason);
                if (outcome == UnprotectedBatchAction.Apply)
                    return (batch, false);
                // Any answer other than Apply or Retry, such as Cancel, declines the batch. Retry
                // loops back for as long as the user keeps choosing it.
                if (outcome != UnprotectedBatchAction.Retry)
                    return (batch, true);
                // Retry: ask the protection policy about the same targets once more.
            }
        }

        private async Task<UnprotectedBatchAction> AskAboutUnprotectedBatchAsync(
            int fileCount, int fieldCount, string? reason)
        {
            var window = TopLevel.GetTopLevel(this) as Window;
            // Without a window no dialog can be shown, so the answer defaults to Cancel, which the
            // caller treats as a decline.
            if (window is null)
            {
                Log.Warning("No window to ask about an unprotected metadata batch; nothing was saved.");
                return UnprotectedBatchAction.Cancel;
            }

            var dialog = new Views.MetadataProtectionDialog(fileCount, fieldCount, reason);
            // Closing the dialog without a choice yields null, which also maps to Cancel.
            return (await dialog.ShowDialog<UnprotectedBatchAction?>(window)) ?? UnprotectedBatchAction.Cancel;
        }

        private static async Task CompleteMetadataBatchAsync(IOperationScope scope)
        {
            try
            {
                await scope.CompleteAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not complete the metadata batch operation in the journal.");
            }
            finally
            {
                // The scope is disposed even when completing it in the journal fails; that failure
                // is only logged.
                await scope.DisposeAsync();
            }
        }

        private async Task ApplyMetadataFieldChangesAsync()
        {
            // The operation-in-progress flag also blocks a second save started while one is
            // running.
            if (_currentFilePaths.Count == 0 || _fileMetadataService is null || IsMetadataOperationInProgress)
                return;

            // File rows are excluded; only editable, dirty EXIF and IPTC rows are written.
            var dirtyItems = new[] { ExifFields, IptcFields }
                .SelectMany(fields => fields)
                .Where(item => !item.IsReadOnly && item.IsDirty)
                .ToList();

            if (dirtyItems.Count == 0)
                return;

            // The same update list is applied to every selected file, so a multi-selection
            // receives identical values.
            var updates = dirtyItems
                .Select(item =>
                {
                    var field = item.ToField();
                    return new FileMetadataFieldUpdate
                    {
                        Field = field,
                        NewValue = field.Value
                    };
                })
                .ToList();

            // A copy of the paths is taken, so a selection change during the awaits does not
            // change which files are written.
            var paths = _currentFilePaths.ToList();

            try
            {
                // The operation starts before the conflict check, so the early returns below still
                // reach EndMetadataOperation in the finally block.
                BeginMetadataOperation(paths.Count, paths.Count == 1
                    ? $"Saving {dirtyItems.Count} field(s)…"
                    : $"Saving {dirtyItems.Count} field(s) to {paths.Count} files…");

                // If the sidecar changed since the fields were read, stop and re-read instead.
                if (await ShouldAbandonSaveAsync(paths))
                {
                    StatusMessage = Localizer.Tr("SidecarConflict_DiscardEdits");
                    // Reloading replaces the conflicted rows with what the file now holds, so the
                    // user's edits are dropped.
                    await LoadFilesAsync(paths, CancellationToken.None);
                    return;
                }

                var (batch, declined) = await OpenMetadataBatchAsync(paths, updates);
                if (declined)
                {
                    StatusMessage = Localizer.Tr("MetadataDockPanel_Status_SaveStoppedUnprotected");
                    return;
                }
                var batchScope = batch.Scope;
                // The ambient scope is entered only when a batch operation was opened, and is
                // disposed before that batch is completed.
                var ambientScope = batchScope is null ? null : _operationGate!.EnterScope(batchScope);
                try
                {
                    // Files are written one after another. An exception stops the loop with the
                    // earlier files already written, and the finally block still completes the
                    // batch.
                    for (var index = 0; index < paths.Count; index++)
                    {
                        var filePath = paths[index];
                        // The sidecar rewrite this triggers in the catalog service is our own, not the
                        // user's — declare it or the watcher re-syncs the file over these very fields.
                        using (_catalogService?.BeginSelfWrite(filePath))
                        {
                            await _fileMetadataService.UpdateFieldsAsync(filePath, updates, CancellationToken.None);
                            if (_catalogService is not null)
                            {
                                await _catalogService.SyncFileMetadataAsync(filePath, CancellationToken.None);
                                // After the metadata is synced into the catalog, the file's stored
                                // hashes are invalidated because its bytes have changed.
                                await _catalogService.InvalidateFileHashesAsync(filePath, CancellationToken.None);
                            }
                        }
                        ReportMetadataOperation(index + 1, paths.Count);
                    }
                }
                finally
                {
                    ambientScope?.Dispose();
                    if (batchScope is not null)
                        await CompleteMetadataBatchAsync(batchScope);
                }

                // The values are read back from the saved files and keyed by (Section, TagKey).
                // Rows without an entry are marked saved with no stored value.
                var storedValueLookup = await ReadStoredValuesAfterSaveAsync(paths);

                foreach (var item in dirtyItems)
                {
                    if (storedValueLookup is not null &&
                        storedValueLookup.TryGetValue((item.Section, item.TagKey), out var storedRead))
                    {
                        item.ApplySavedValue(item.EditableValue, storedRead.Value, storedRead.IsMixed, true);
                    }
                    else
                    {
                        item.ApplySavedValue(item.EditableValue, null, false, false);
                    }
                }

                UpdatePendingChangesState();
                // For a single file the draft is re-persisted. The saved rows should now be clean,
                // so only fields from unloaded sections remain. A multi-selection instead deletes
                // every file's draft by saving null.
                if (paths.Count == 1)
                {
                    await PersistMetadataEditDraftAsync(
                        paths[0],
                        CancellationToken.None);
                }
                else
                {
                    foreach (var filePath in paths)
                    {
                        if (_catalogService is not null)
                        {
                            await _catalogService.SaveMetadataEditDraftAsync(
                                filePath,
                                draft: null,
                                CancellationToken.None);
                        }
                        RaiseMetadataDraftState(
                            filePath,
                            hasMetadataDraft: false,
                            hasAiDraft: null,
                            hasAiError: null);
                    }
                }
                // The four status messages vary by whether protection was expected but failed, and
                // by whether one file or several were written.
                StatusMessage = batch.ProtectionWasExpectedAndFailed
                    ? paths.Count == 1
                        ? Localizer.TrFormat("MetadataDockPanel_Status_SavedUnprotectedSingleFormat", dirtyItems.Count)
                        : Localizer.TrFormat("MetadataDockPanel_Status_SavedUnprotectedFormat", dirtyItems.Count, paths.Count)
                    : paths.Count == 1
                        ? $"Saved {dirtyItems.Count} field(s) to the file."
                        : $"Saved {dirtyItems.Count} field(s) to {paths.Count} files.";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save metadata for {Count} file(s).", paths.Count);
                // Pending changes are recomputed so that HasPendingChanges matches whichever rows
                // are still dirty after the failure.
                UpdatePendingChangesState();
                StatusMessage = Localizer.TrFormat("MetadataDockPanel_Status_SaveFailedFormat", ex.Message);
            }
            finally
            {
                // This runs on every path after BeginMetadataOperation: success, early return and
                // failure.
                EndMetadataOperation();
            }
        }
    }
}
