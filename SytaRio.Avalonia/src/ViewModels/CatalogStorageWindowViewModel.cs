/*
 * Shows the storage volumes, the catalogs on the selected volume and that volume's placement
 * preference, and sends all reads and writes to the injected storage service on thread-pool tasks.
 * Every load, save and move goes through RunAsync. RunAsync allows one operation at a time, sets
 * the busy flag that freezes the selection setters and disables the commands, and turns failures
 * into a localized status line. Choosing a volume clears its catalog list and reloads it, while
 * saving a preference or scheduling a move patches the in-memory lists instead of reloading.
 * Nothing loads until RefreshAsync is called, and Dispose cancels whatever is running.
 */
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;
namespace SytaRio.App.Avalonia.ViewModels;

public sealed class CatalogStorageWindowViewModel
    : ObservableObject, IDisposable
{
    private readonly ICatalogStorageManagementService storage;
    private CatalogStorageVolume? selectedVolume;
    private CatalogStorageChoice? selectedPreference;
    private CatalogStorageRow? selectedCatalog;
    private bool isBusy;
    private bool disposed;
    /// <summary>
    /// Cancelled by Dispose, which ends any in-flight service call that honours its token; RunAsync
    /// then swallows the resulting cancellation.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private string statusKey = string.Empty;
    /// <summary>
    /// The status is kept as a localization key plus format arguments rather than finished text, so
    /// Status can be re-translated when the language changes.
    /// </summary>
    private object[] statusArguments = Array.Empty<object>();

    public IReadOnlyList<CatalogStorageVolume> Volumes { get; private set; }
        = Array.Empty<CatalogStorageVolume>();
    public IReadOnlyList<CatalogStorageRow> Catalogs { get; private set; }
        = Array.Empty<CatalogStorageRow>();
    public IReadOnlyList<CatalogStorageChoice> Preferences { get; } = new[]
    {
        new CatalogStorageChoice(CatalogStoragePreference.Automatic),
        new CatalogStorageChoice(CatalogStoragePreference.PreferSystemDrive),
        new CatalogStorageChoice(CatalogStoragePreference.PreferDataDrive)
    };

    public CatalogStorageWindowViewModel(ICatalogStorageManagementService storage)
    {
        this.storage = storage;
        RefreshCommand = new AsyncRelayCommand(
            RefreshAsync,
            () => !IsBusy);
        SavePreferenceCommand = new AsyncRelayCommand(
            SavePreferenceAsync,
            () => CanEditPreference && SelectedPreference is not null &&
                  SelectedPreference.Value != SelectedVolume!.Preference);
        MoveCommand = new AsyncRelayCommand(
            MoveAsync,
            () => !IsBusy && SelectedCatalog?.Entry.PendingPlacement is null &&
                  Destination is not null);
        // The Localizer instance holds this handler until Dispose removes it.
        Localizer.Instance.LanguageChanged += LanguageChanged;
    }

    public CatalogStorageVolume? SelectedVolume
    {
        get => selectedVolume;
        set
        {
            // Ignoring changes while busy keeps a running load or write from having its volume
            // swapped underneath it.
            if (IsBusy || disposed || value == selectedVolume) return;
            ApplyVolume(value);
            if (value is not null)
                _ = RunAsync(ct => LoadCatalogsAsync(value, ct), "CatalogStorage_LoadFailed");
        }
    }

    public CatalogStorageChoice? SelectedPreference
    {
        get => selectedPreference;
        set
        {
            if (!CanEditPreference || value is null) return;
            if (SetProperty(ref selectedPreference, value))
                SavePreferenceCommand.NotifyCanExecuteChanged();
        }
    }

    public CatalogStorageRow? SelectedCatalog
    {
        get => selectedCatalog;
        set
        {
            if (IsBusy) return;
            ApplySelectedCatalog(value);
        }
    }

    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand SavePreferenceCommand { get; }
    public IAsyncRelayCommand MoveCommand { get; }

    public Func<CatalogStorageEntry, CatalogStoragePreference, Task<bool>>? ConfirmMoveAsync { get; set; }

    public bool IsBusy => isBusy;
    public bool IsWriting { get; private set; }
    public bool HasVolume => SelectedVolume is not null;
    public bool HasCatalogs => Catalogs.Count > 0;
    public bool CanEditPreference => !IsBusy && SelectedVolume?.CanSavePreference == true;
    public string Status => statusKey.Length == 0
        ? string.Empty
        : Localizer.TrFormat(statusKey, statusArguments);
    public string VolumeIdentity =>
        SelectedVolume?.VolumeId is { Length: > 0 } identity
            ? Localizer.TrFormat("CatalogStorage_VolumeIdFormat", identity)
            : Localizer.Tr("CatalogStorage_NoVolumeId");
    public string AutomaticPlacement => SelectedVolume is null ? string.Empty
        : Localizer.TrFormat("CatalogStorage_AutoPlacementFormat",
            PlacementLabel(SelectedVolume.AutomaticPlacement));
    public string MoveButtonText => Destination is { } destination
        ? Localizer.Tr($"CatalogStorage_MoveTo{destination}")
        : Localizer.Tr("CatalogStorage_Move");

    /// <summary>
    /// A pending placement wins; otherwise the catalog moves to the opposite drive, and any other
    /// current placement (such as Automatic) yields no destination. Example: current
    /// PreferDataDrive with nothing pending gives PreferSystemDrive, and MoveButtonText looks up
    /// "CatalogStorage_MoveToPreferSystemDrive".
    /// </summary>
    private CatalogStoragePreference? Destination =>
        SelectedCatalog?.Entry is { } entry &&
        (entry.PendingPlacement ??
            (entry.CurrentPlacement == CatalogStoragePreference.PreferDataDrive
                ? CatalogStoragePreference.PreferSystemDrive
                : entry.CurrentPlacement == CatalogStoragePreference.PreferSystemDrive
                    ? CatalogStoragePreference.PreferDataDrive
                    : null)) is { } destination
            ? destination
            : null;

    public Task RefreshAsync() => RunAsync(async ct =>
    {
        SetStatus("CatalogStorage_Loading");
        var previousVolume = SelectedVolume;
        var previousCatalog = SelectedCatalog?.Entry.CatalogId;
        var volumes = await Task.Run(() => storage.GetVolumesAsync(ct), ct);
        ct.ThrowIfCancellationRequested();
        Volumes = volumes;
        OnPropertyChanged(nameof(Volumes));
        // Keeps the user on the same volume across a refresh when it still exists, matched by
        // SameVolume, and otherwise falls back to the first volume or to null when the list is
        // empty.
        var volume = volumes.FirstOrDefault(candidate => SameVolume(candidate, previousVolume))
                     ?? volumes.FirstOrDefault();
        ApplyVolume(volume);
        if (volume is not null)
            await LoadCatalogsAsync(volume, ct, previousCatalog);
        else
            SetStatus("CatalogStorage_NoVolumes");
    }, "CatalogStorage_LoadFailed");

    private async Task LoadCatalogsAsync(
        CatalogStorageVolume volume,
        CancellationToken ct,
        Guid? preserveCatalog = null)
    {
        SetStatus("CatalogStorage_Loading");
        var entries = await Task.Run(() => storage.GetCatalogsAsync(volume, ct), ct);
        ct.ThrowIfCancellationRequested();
        ApplyCatalogs(entries, preserveCatalog);
        SetStatus(HasCatalogs ? string.Empty : "CatalogStorage_NoCatalogs");
    }

    private Task SavePreferenceAsync() => RunAsync(async ct =>
    {
        // The command's CanExecute already checked these, but they are checked again because state
        // can change between enabling the command and running it.
        if (SelectedVolume is not { CanSavePreference: true } volume ||
            SelectedPreference is not { } choice ||
            choice.Value == volume.Preference)
            return;
        await WriteAsync(() => storage.SetPreferenceAsync(volume, choice.Value, ct), ct);
        ct.ThrowIfCancellationRequested();
        // The volume is replaced by a copy carrying the new preference rather than being changed,
        // and the copy is swapped into both Volumes and the selection.
        var updated = volume with { Preference = choice.Value };
        Volumes = Volumes.Select(item => item == volume ? updated : item).ToArray();
        OnPropertyChanged(nameof(Volumes));
        // Written through the field because the SelectedVolume setter returns early while busy and
        // would otherwise clear and reload the catalogs.
        SetProperty(ref selectedVolume, updated, nameof(SelectedVolume));
        SetStatus("CatalogStorage_PreferenceSaved");
    }, "CatalogStorage_SaveFailed");

    private Task MoveAsync() => RunAsync(async ct =>
    {
        if (SelectedCatalog is not { } row || Destination is not { } destination) return;
        var catalog = row.Entry;
        // Without a confirmation callback the move proceeds unasked; a false answer ends the
        // operation with no status change.
        if (ConfirmMoveAsync is not null && !await ConfirmMoveAsync(catalog, destination)) return;
        ct.ThrowIfCancellationRequested();
        await WriteAsync(() => storage.MoveCatalogAsync(catalog, destination, ct), ct);
        ct.ThrowIfCancellationRequested();
        // Only the moved catalog gets its pending placement; reselecting it by id leaves
        // MoveCommand disabled because a move is now pending.
        var catalogs = Catalogs.Select(r => r.Entry == catalog
            ? catalog with { PendingPlacement = destination }
            : r.Entry);
        ApplyCatalogs(catalogs, catalog.CatalogId);
        SetStatus("CatalogStorage_MoveScheduled");
    }, "CatalogStorage_MoveFailed");

    private async Task WriteAsync(Func<Task> action, CancellationToken ct)
    {
        IsWriting = true;
        // IsWriting is reset in finally, so it also drops back to false when the write throws or
        // is cancelled.
        try { await Task.Run(action, ct); }
        finally { IsWriting = false; }
    }

    private async Task RunAsync(
        Func<CancellationToken, Task> action,
        string errorKey)
    {
        if (IsBusy || disposed) return;
        isBusy = true;
        NotifyState();
        try { await action(lifetime.Token); }
        catch (OperationCanceledException) when (disposed) { }
        catch (Exception ex)
        {
            Log.Warning(ex, "Catalog storage operation failed ({Operation})", errorKey);
            // The exception message becomes the status format argument after the error key.
            if (!disposed) SetStatus(errorKey, ex.Message);
        }
        finally
        {
            isBusy = false;
            // Re-evaluates the commands and CanEditPreference now that the busy flag is cleared;
            // skipped once disposed.
            if (!disposed) NotifyState();
        }
    }

    private void ApplyVolume(CatalogStorageVolume? volume)
    {
        SetProperty(ref selectedVolume, volume, nameof(SelectedVolume));
        // Assign the choice whose underlying preference matches so the ComboBox visibly
        // reflects the active drive after a programmatic switch.
        var match = Preferences.FirstOrDefault(option => option.Value == volume?.Preference);
        SetProperty(ref selectedPreference, match, nameof(SelectedPreference));
        // Clearing the catalogs also clears the selected catalog, since no id is passed to
        // preserve.
        ApplyCatalogs(Array.Empty<CatalogStorageEntry>());
        OnPropertyChanged(nameof(HasVolume));
        OnPropertyChanged(nameof(VolumeIdentity));
        OnPropertyChanged(nameof(AutomaticPlacement));
        NotifyState();
    }

    private void ApplyCatalogs(
        IEnumerable<CatalogStorageEntry> entries,
        Guid? preserveCatalog = null)
    {
        Catalogs = entries
            .Select(entry => new CatalogStorageRow(entry))
            .ToArray();
        OnPropertyChanged(nameof(Catalogs));
        OnPropertyChanged(nameof(HasCatalogs));
        // With no id to preserve the predicate is always false, so the selection becomes null; new
        // row objects are built each time, so a preserved selection is a new instance.
        ApplySelectedCatalog(Catalogs.FirstOrDefault(row =>
            preserveCatalog is { } id && row.Entry.CatalogId == id));
    }

    private void ApplySelectedCatalog(CatalogStorageRow? row)
    {
        // Follow-up notifications are skipped when the selection did not change.
        if (!SetProperty(ref selectedCatalog, row, nameof(SelectedCatalog))) return;
        OnPropertyChanged(nameof(MoveButtonText));
        MoveCommand.NotifyCanExecuteChanged();
    }

    private static bool SameVolume(CatalogStorageVolume candidate, CatalogStorageVolume? previous)
    {
        if (previous is null) return false;
        // Volumes are matched by a non-empty VolumeId compared ordinally; when the previous volume
        // has no id, its path is compared using FolderPaths.Comparison.
        return previous.VolumeId is { Length: > 0 } id
            ? string.Equals(candidate.VolumeId, id, StringComparison.Ordinal)
            : string.Equals(candidate.Path, previous.Path, FolderPaths.Comparison);
    }

    private void SetStatus(string key, params object[] args)
    {
        statusKey = key;
        statusArguments = args;
        OnPropertyChanged(nameof(Status));
    }

    private void NotifyState()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanEditPreference));
        RefreshCommand.NotifyCanExecuteChanged();
        SavePreferenceCommand.NotifyCanExecuteChanged();
        MoveCommand.NotifyCanExecuteChanged();
    }

    private void LanguageChanged(object? sender, EventArgs e)
    {
        foreach (var preference in Preferences) preference.RefreshText();
        foreach (var row in Catalogs) row.RefreshText();
        OnPropertyChanged(nameof(VolumeIdentity));
        OnPropertyChanged(nameof(AutomaticPlacement));
        OnPropertyChanged(nameof(MoveButtonText));
        OnPropertyChanged(nameof(Status));
    }

    /// <summary>
    /// The key is built from the enum name, so PreferDataDrive looks up
    /// "CatalogStorage_Placement_PreferDataDrive".
    /// </summary>
    internal static string PlacementLabel(CatalogStoragePreference placement)
        => Localizer.Tr($"CatalogStorage_Placement_{placement}");

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Localizer.Instance.LanguageChanged -= LanguageChanged;
        // Cancel is called before Dispose so that running operations observe the cancellation.
        lifetime.Cancel();
        lifetime.Dispose();
    }

}

/// <summary>Display wrapper keeping combo item identity independent of UI text.</summary>
public sealed class CatalogStorageChoice : ObservableObject
{
    public CatalogStorageChoice(CatalogStoragePreference value) => Value = value;

    public CatalogStoragePreference Value { get; }
    public string Label => CatalogStorageWindowViewModel.PlacementLabel(Value);

    public void RefreshText() => OnPropertyChanged(nameof(Label));
}

/// <summary>Observable row; placement state is display data.</summary>
public sealed class CatalogStorageRow : ObservableObject
{
    public CatalogStorageRow(CatalogStorageEntry entry) => Entry = entry;

    public CatalogStorageEntry Entry { get; }
    public string Location => Localizer.TrFormat("CatalogStorage_CurrentPlacementFormat",
        CatalogStorageWindowViewModel.PlacementLabel(Entry.CurrentPlacement));
    public bool HasPendingMove => Entry.PendingPlacement is not null;
    public string PendingMove => Entry.PendingPlacement is { } placement
        ? Localizer.TrFormat("CatalogStorage_PendingPlacementFormat",
            CatalogStorageWindowViewModel.PlacementLabel(placement))
        : string.Empty;

    public void RefreshText()
    {
        OnPropertyChanged(nameof(Location));
        OnPropertyChanged(nameof(PendingMove));
    }
}
