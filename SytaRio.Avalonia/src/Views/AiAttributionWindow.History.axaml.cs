/*
 * Shows AI tag batches with the items and logs of the selected batch, all read from the owner
 * window's app context. A refresh reloads the batch list, selects the first batch and then loads
 * that batch's items and logs, and this reload also updates the status. The window subscribes to
 * the refresh coordinator's completion event when it is built and unsubscribes when it closes.
 * Completion callbacks that arrive off the UI thread are posted to it. Further handlers open a
 * batch's log files or folder, and another selects an asset in the main window's browser.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SytaRio.AI.Abstractions;
using SytaRio.App.Avalonia.Services;
using SytaRio.Core;
using SytaRio.Data;

namespace SytaRio.App.Avalonia.Views;

public partial class AiAttributionWindow : Window, INotifyPropertyChanged
{
    private readonly MainWindow _owner;
    private readonly AiAttributionRefreshCoordinator _refreshCoordinator;

    /// <summary>
    /// Passes no owner and no coordinator; the null checks below then give the "storage is
    /// unavailable" status instead of loaded data.
    /// </summary>
    public AiAttributionWindow()
        : this(null!, null!)
    {
    }

    internal AiAttributionWindow(MainWindow owner, AiAttributionRefreshCoordinator refreshCoordinator)
    {
        _owner = owner;
        _refreshCoordinator = refreshCoordinator;
        InitializeComponent();
        DataContext = this;
        // The handler is attached before the coordinator is told the window opened. OnClosed
        // removes it again, so a closed window stops receiving completion callbacks.
        if (_refreshCoordinator is not null)
        {
            _refreshCoordinator.OnRefreshComplete += OnRefreshComplete;
        }
        _refreshCoordinator?.NotifyWindowOpened();
    }

    public AiAttributionBatch? SelectedBatch => AttributionList.SelectedItem as AiAttributionBatch;

    public ObservableCollection<AiAttributionBatch> Batches { get; } = [];

    public ObservableCollection<AiItemSummary> Items { get; } = [];

    public ObservableCollection<AiAttributionLog> Logs { get; } = [];

    private void OnRefreshComplete(object? sender, EventArgs e)
    {
        // The completion event may be raised off the UI thread. CheckAccess decides whether to
        // update now or queue the update with Post.
        if (CheckAccess())
        {
            RefreshStatus();
        }
        else
        {
            Dispatcher.UIThread.Post(() => RefreshStatus());
        }
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // The first load goes through the same path as the Refresh button.
        RefreshClicked(this, new RoutedEventArgs());
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        if (_refreshCoordinator is not null)
        {
            _refreshCoordinator.OnRefreshComplete -= OnRefreshComplete;
            _refreshCoordinator.NotifyWindowClosed();
        }
    }

    private void RefreshClicked(object? sender, RoutedEventArgs e)
    {
        var context = _owner?.AppContext;
        if (context is null)
        {
            StatusMessage = "Attribution storage is unavailable.";
            return;
        }

        Batches.Clear();
        foreach (var batch in context.AiAttribution.ListBatches())
        {
            Batches.Add(batch);
        }

        AttributionList.SelectedIndex = Batches.Count > 0 ? 0 : -1;
        // For one batch this reads "Showing 1 tag batch.", and for three it reads "Showing 3 tag
        // batches.". A busy coordinator replaces the count message only when batches exist.
        StatusMessage = Batches.Count == 0
            ? "No tag batches yet. Choose Tag Image... from the AI menu."
            : _refreshCoordinator is not null && _refreshCoordinator.IsBusy ? "Shared refresh is running." : $"Showing {Batches.Count} tag batch{(Batches.Count == 1 ? "" : "es")}.";
        // Called directly with empty arguments so that the item and log lists are rebuilt for the
        // selection after every refresh.
        BatchSelected(this, new SelectionChangedEventArgs(SelectingItemsControl.SelectionChangedEvent, null!, null!));
    }

    /// <summary>
    /// The optional parameters let this serve as a click handler and also be called directly.
    /// Without a coordinator it builds an idle state that holds only the batch count.
    /// </summary>
    private void RefreshStatus(object? sender = null, RoutedEventArgs? e = null)
    {
        if (_refreshCoordinator is not null)
        {
            ShowActiveRefreshState(_refreshCoordinator.SnapshotState());
        }
        else
        {
            BindSharedStatus(new AiAttributionRefreshState(
                _owner?.AppContext?.AiAttribution.ListBatches().Count ?? 0,
                0,
                0,
                IsBusy: false,
                AiAttributionRefreshPhase.Idle,
                CurrentBatch: 0,
                TotalBatches: 0));
        }
    }

    private void BatchSelected(object? sender, SelectionChangedEventArgs e)
    {
        var context = _owner?.AppContext;
        var batch = SelectedBatch;
        // Both lists are cleared before the null check, so a cleared selection also empties them.
        Items.Clear();
        Logs.Clear();
        if (context is null || batch is null)
        {
            return;
        }

        foreach (var item in context.AiAttribution.ListItems(batch.Id))
        {
            Items.Add(item);
        }
        foreach (var log in context.AiAttribution.ListLogs(batch.Id))
        {
            Logs.Add(log);
        }

        RefreshStatus();
    }

    private void OpenLogClicked(object? sender, RoutedEventArgs e)
    {
        var batch = SelectedBatch;
        // Matches only a non-null, non-empty path.
        if (batch?.LogFolderPath is { Length: > 0 } path)
        {
            _owner?.LogEntry($"AI attribution logs folder opened: '{path}'.");
            NativeShellService.OpenFolder(path);
        }
    }

    private MediaFile? GetMediaFile(Guid assetId)
    {
        return _owner?.AppContext?.Repository.GetByKey2(assetId);
    }

    private Asset? GetAsset(Guid assetId)
    {
        return _owner?.AppContext?.Repository.GetByKey(assetId);
    }

    private void NavigateToAsset(Guid assetId)
    {
        var assets = _owner?.AppContext?.Assets;
        if (assets is null)
        {
            return;
        }

        // Groups are searched in case-insensitive key order, and the first group that contains the
        // asset wins. If no group has it, nothing changes.
        foreach (var group in assets.Groups.OrderBy(group => group.GroupKey, StringComparer.OrdinalIgnoreCase))
        {
            var member = assets.Assets.ListAssetsInGroup(group.Id).FirstOrDefault(a => a.Id == assetId);
            if (member is null)
            {
                continue;
            }

            // The group's selected asset is set first. Then the main window switches to browse and
            // organize media mode, sorts by AI batch, reloads the library and selects the group.
            group.SelectedAssetId = member.Id;
            _owner?.SetWindowState(AppWindowMode.Browse, true);
            _owner?.SetAppMode(AppOperationMode.Organize, AppMode.Media);
            _owner?.AppContext!.MediaWorkspaceSelectedMediaSortMode = MediaSortMode.AiBatch;
            _owner?.RefreshUserLibrary();
            _owner?.EnsureAssetGroupSelected(group.Id);
            _owner!.LogActivity($"Viewing Asset '{member.Id}'.");
            return;
        }
    }

    private void FoldersClicked(object? sender, RoutedEventArgs e)
    {
        var batch = SelectedBatch;
        // Opens only the first listed log file that exists on disk. If none is listed or found, it
        // falls back to opening the batch's log folder.
        if (batch?.AdditionalLogPaths is { Length: > 0 } paths)
        {
            foreach (var logPath in paths)
            {
                if (System.IO.File.Exists(logPath))
                {
                    _owner?.LogEntry($"AI attribution log opened: '{logPath}'.");
                    NativeShellService.OpenFile(logPath);
                    return;
                }
            }
        }

        OpenLogClicked(sender, e);
    }
}
