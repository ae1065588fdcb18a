/*
 * Shows an archive's contents as a browsable folder gallery with a photo or video preview. The
 * folder tree is built step by step from entry batches that the open delegate streams in. Each
 * batch is cut into chunks of 128 and marshalled to the UI thread. Only items that land in the
 * folder being shown are added to the gallery. Thumbnails for on-screen cards load one batch at a
 * time after a 180 ms quiet period, through the finished session or, while listing continues,
 * through a partial open. Opening a preview can pause the listing thread through a shared
 * TaskCompletionSource. Every load token is linked to a lifetime source that Dispose and archive
 * errors cancel.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.App.Avalonia.Controls;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Services.Archives;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

public partial class ArchiveBrowserView : UserControl, IDisposable
{
    /// <summary>
    /// Node of the tree built from entry paths. Folders maps child names ordinally for path lookup.
    /// Children holds both folder items and media items in arrival order and is sorted only when
    /// shown.
    /// </summary>
    private sealed class Folder(string name, Folder? parent)
    {
        public string Name { get; } = name;
        public Folder? Parent { get; } = parent;
        public Dictionary<string, Folder> Folders { get; } = new(StringComparer.Ordinal);
        public List<ArchiveBrowserItem> Children { get; } = [];
    }

    private readonly ArchiveBrowserService service;
    /// <summary>
    /// Called once with the path, the lifetime token and a batch callback that may run off the UI
    /// thread. The returned task yields the session when listing ends.
    /// </summary>
    private readonly Func<string, CancellationToken, Action<IReadOnlyList<ArchiveMediaEntry>>,
        Task<ArchiveBrowserSession>> openArchive;
    /// <summary>
    /// True only when no delegate was passed and service.OpenAsync is used. It decides whether a
    /// preview pauses the listing and whether Up at the root closes the view.
    /// </summary>
    private readonly bool ownsListing;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// While set, AddBatch blocks on its task between chunks. It is volatile because the listing
    /// thread reads it.
    /// </summary>
    private volatile TaskCompletionSource? listingPause;
    /// <summary>
    /// Lets only one photo open and decode at a time, so rapid Next presses queue instead of
    /// decoding in parallel.
    /// </summary>
    private readonly SemaphoreSlim photoDecode = new(1, 1);
    /// <summary>
    /// A new thumbnail batch waits here until a cancelled one has left LoadThumbnailsAsync.
    /// </summary>
    private readonly SemaphoreSlim thumbnailBatchGate = new(1, 1);
    private readonly Folder root = new("", null);
    private Folder folder;
    private ArchiveBrowserSession? session;
    /// <summary>
    /// Media items whose gallery elements are currently prepared, which means only non-folder items
    /// with a set Entry.
    /// </summary>
    private readonly HashSet<ArchiveBrowserItem> realized = [];
    /// <summary>
    /// Items already tried, so a failed or empty thumbnail is not requested again until the set is
    /// cleared.
    /// </summary>
    private readonly HashSet<ArchiveBrowserItem> attempted = [];
    /// <summary>
    /// Debounce: every prepare or clear restarts it, so loading begins 180 ms after the gallery
    /// stops changing.
    /// </summary>
    private readonly DispatcherTimer scrollSettled = new() { Interval = TimeSpan.FromMilliseconds(180) };
    private CancellationTokenSource? thumbnailLoad;
    /// <summary>
    /// Items of the running batch, used to judge whether that batch is still worth finishing.
    /// </summary>
    private IReadOnlyCollection<ArchiveBrowserItem> thumbnailBatch = Array.Empty<ArchiveBrowserItem>();
    private CancellationTokenSource? previewLoad;
    private ArchiveVideoLease? activeVideo;
    private ArchiveBrowserItem? selected;
    /// <summary>
    /// Ordered media items that Previous and Next step through.
    /// </summary>
    private ArchiveBrowserItem[] mediaInFolder = Array.Empty<ArchiveBrowserItem>();
    private string folderLabel = "";
    /// <summary>
    /// Folder path waiting to appear in the tree. The gallery stays hidden while it is set.
    /// </summary>
    private string? requestedFolder;
    private int streamedEntries;
    /// <summary>
    /// True until the open delegate completes or an error is shown.
    /// </summary>
    private bool reading = true;
    private bool closed;
    private bool actualSize;
    private Exception? error;
    private Exception? listingError;
    private bool photoUnreadable;
    /// <summary>
    /// Length and write time are read once on load, handed to OpenPartial, and exposed through
    /// ArchiveVersion (zero until then).
    /// </summary>
    private long archiveLength;
    private long archiveModifiedTicks;
    private bool loadingMedia;
    private VideoPreviewControl? videoPlayer;

    public string ArchivePath { get; }
    public string CurrentFolder => folderLabel;
    internal (long Length, long ModifiedTicks) ArchiveVersion => (archiveLength, archiveModifiedTicks);

    public event EventHandler<string>? FolderChanged;
    public event EventHandler? CloseRequested;
    public event EventHandler<ArchiveNotSupportedException>? InvalidArchive;

    /// <summary>
    /// An empty internalFolder means the root. Any other value becomes a pending request that is
    /// shown once listing creates it.
    /// </summary>
    public ArchiveBrowserView(string archivePath, ArchiveBrowserService service,
        string internalFolder = "", Func<string, CancellationToken, Action<IReadOnlyList<ArchiveMediaEntry>>,
            Task<ArchiveBrowserSession>>? openArchive = null)
    {
        ArchivePath = archivePath;
        this.service = service;
        this.openArchive = openArchive ?? service.OpenAsync;
        ownsListing = openArchive == null;
        folder = root;
        requestedFolder = internalFolder.Length == 0 ? null : internalFolder;
        InitializeComponent();
        // Starts with an empty AvaloniaList so AddListingBatch can cast it and append to it.
        Gallery.ItemsSource = new AvaloniaList<ArchiveBrowserItem>();
        scrollSettled.Tick += LoadRealizedThumbnails;
        Localizer.Instance.LanguageChanged += LanguageChanged;
        Loaded += OnLoaded;
        UpdateChrome();
    }

    /// <summary>
    /// Reads the file identity on the thread pool, then awaits the open delegate. Its continuations
    /// resume on the UI thread, where fields are written.
    /// </summary>
    private async void OnLoaded(object? _, RoutedEventArgs __)
    {
        try
        {
            var identity = await Task.Run(() =>
            {
                var info = new FileInfo(ArchivePath);
                return (info.Length, info.LastWriteTimeUtc.Ticks);
            });
            archiveLength = identity.Length;
            archiveModifiedTicks = identity.Item2;
            var token = lifetime.Token;
            // Runs on whatever thread the opener uses. For example, a batch of 300 entries is
            // handed over as 128, 128 and 44, each at Background priority.
            void AddBatch(IReadOnlyList<ArchiveMediaEntry> batch)
            {
                foreach (var chunk in batch.Chunk(128))
                {
                    if (token.IsCancellationRequested)
                        break;
                    // Blocks the listing thread while a preview loads. If the lifetime token is
                    // cancelled, Wait throws OperationCanceledException out of the callback.
                    listingPause?.Task.Wait(token);
                    if (Dispatcher.UIThread.CheckAccess())
                        AddListingBatch(chunk);
                    else
                        Dispatcher.UIThread.Invoke(() => AddListingBatch(chunk), DispatcherPriority.Background);
                }
            }

            var stream = openArchive(ArchivePath, token, AddBatch);
            var listing = await stream;
            // Clearing reading makes AddListingBatch ignore any later batches and stops the
            // paused-listing path in OpenMediaAsync.
            reading = false;
            session = listing;
            // Runs a thumbnail pass now that a full session exists, for cards realized earlier.
            scrollSettled.Start();
        }
        catch (OperationCanceledException) when (closed)
        {
        }
        catch (ArchiveNotSupportedException ex)
        {
            ShowArchiveError(ex);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "No archive session for {ArchivePath}", ArchivePath);
            ShowArchiveError(ex);
        }
        finally
        {
            // Controls are not refreshed once the view is disposed.
            if (!closed) UpdateChrome();
        }
    }

    internal void RejectArchive(ArchiveNotSupportedException error) => ShowArchiveError(error);

    /// <summary>
    /// Only the first failure counts. Cancelling lifetime stops the listing and every linked
    /// thumbnail and preview token for good, and the emptied root is shown with the error as
    /// status.
    /// </summary>
    private void ShowArchiveError(Exception failure)
    {
        if (closed || listingError != null)
            return;
        listingError = failure;
        reading = false;
        session = null;
        requestedFolder = null;
        lifetime.Cancel();
        ReturnToFolder();
        root.Children.Clear();
        root.Folders.Clear();
        ShowFolder(root);
        // Only errors flagged as an invalid archive raise InvalidArchive.
        if (failure is ArchiveNotSupportedException { IsInvalidArchive: true } invalid)
            InvalidArchive?.Invoke(this, invalid);
    }

    /// <summary>
    /// Each path is split on '/', intermediate segments become folders once, and the last segment
    /// becomes a media item. For example, "a/b/c.jpg" in an empty tree creates a, then b inside a,
    /// then c.jpg inside b; while the root is shown, only the "a" folder item joins the gallery.
    /// </summary>
    private void AddListingBatch(IEnumerable<ArchiveMediaEntry> batch)
    {
        // Late batches after close or after listing ended or failed are dropped.
        if (closed || !reading) return;
        var additions = new List<ArchiveBrowserItem>();
        void AddChild(Folder parent, ArchiveBrowserItem item)
        {
            parent.Children.Add(item);
            // New items for the shown folder are appended unsorted. ShowFolder applies the sorted
            // order the next time it runs.
            if (parent == folder)
                additions.Add(item);
        }

        foreach (var entry in batch)
        {
            streamedEntries++;
            var parts = entry.Path.Split('/');
            var current = root;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                var name = parts[i];
                if (!current.Folders.TryGetValue(name, out var child))
                {
                    child = new Folder(name, current);
                    current.Folders.Add(name, child);
                    // A folder card has a null entry, which is what makes it a folder item.
                    AddChild(current, new ArchiveBrowserItem(name, null));
                }
                current = child;
            }
            AddChild(current, new ArchiveBrowserItem(parts[^1], entry));
        }
        ((AvaloniaList<ArchiveBrowserItem>)Gallery.ItemsSource!).AddRange(additions);
        // A pending requested folder may have been created by this batch.
        TryShowRequestedFolder();
        // The running entry count is shown only in gallery mode.
        if (reading && selected == null)
            Status.Text = $"{Localizer.Tr("ArchiveBrowser_Reading")} ({streamedEntries:N0})";
    }

    /// <summary>
    /// Old cards go away, so realized thumbnails are dropped and the attempted set resets.
    /// </summary>
    private void ShowFolder(Folder nextFolder)
    {
        StopThumbnails();
        foreach (var item in realized)
            item.Thumbnail = null;
        realized.Clear();
        attempted.Clear();
        bool changed = folder != nextFolder;
        folder = nextFolder;
        var names = new Stack<string>();
        // Walks up to the root. For b inside a, it pushes "b" and then "a", so the label becomes
        // "a/b"; the root gives "".
        for (Folder? item = folder; item.Parent != null; item = item.Parent)
            names.Push(item.Name);
        folderLabel = string.Join("/", names);
        // A preview's error is kept while a preview is open.
        if (selected == null) error = null;
        // Folders come first, then names in case-insensitive order.
        var visible = folder.Children.OrderByDescending(item => item.IsFolder)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        mediaInFolder = visible.Where(item => !item.IsFolder).ToArray();
        Gallery.ItemsSource = new AvaloniaList<ArchiveBrowserItem>(visible);
        GalleryScroll.Offset = new Vector();
        UpdateChrome();
        // FolderChanged is raised only when the folder really changed.
        if (changed) FolderChanged?.Invoke(this, folderLabel);
    }

    /// <summary>
    /// Closes any preview and tries the path. While listing, a path not found yet stays pending.
    /// Once listing has ended, a path not found is dropped and FolderChanged reports the folder
    /// still shown.
    /// </summary>
    public void NavigateToFolder(string path)
    {
        if (closed) return;
        if (selected != null) ReturnToFolder();
        requestedFolder = path;
        TryShowRequestedFolder();
        if (requestedFolder != null && !reading)
        {
            requestedFolder = null;
            FolderChanged?.Invoke(this, folderLabel);
        }
        UpdateChrome();
    }

    /// <summary>
    /// Walks names ordinally and skips empty segments, so "a//b/" equals "a/b" and "" or "/" means
    /// the root. Any missing segment leaves the request pending.
    /// </summary>
    private void TryShowRequestedFolder()
    {
        if (requestedFolder == null)
            return;
        var candidate = root;
        foreach (string part in requestedFolder.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!candidate.Folders.TryGetValue(part, out var next))
                return;
            candidate = next;
        }
        requestedFolder = null;
        // Even for the same folder, the chrome is refreshed so the gallery, hidden while the
        // request was pending, reappears.
        if (candidate != folder)
            ShowFolder(candidate);
        else
            UpdateChrome();
    }

    /// <summary>
    /// Only media cards are tracked, because folders never get thumbnails.
    /// </summary>
    private void Gallery_Prepared(object? _, ItemsRepeaterElementPreparedEventArgs e)
    {
        if (closed || listingError != null) return;
        if (e.Element is Control { DataContext: ArchiveBrowserItem { IsFolder: false } item })
        {
            realized.Add(item);
            ScheduleThumbnails();
        }
    }

    /// <summary>
    /// Dropping the attempted mark lets a card that scrolls back into view be tried again.
    /// </summary>
    private void Gallery_Clearing(object? _, ItemsRepeaterElementClearingEventArgs e)
    {
        if (e.Element is Control { DataContext: ArchiveBrowserItem item })
        {
            realized.Remove(item);
            attempted.Remove(item);
            item.Thumbnail = null;
            ScheduleThumbnails();
        }
    }

    /// <summary>
    /// Restarts the debounce only when thumbnails have a source (a session or an ongoing listing),
    /// the gallery is showing and the view is open.
    /// </summary>
    private void ScheduleThumbnails()
    {
        scrollSettled.Stop();
        if ((session != null || reading) && selected == null && !closed)
            scrollSettled.Start();
    }

    /// <summary>
    /// After this, the cancelled batch's finally sees a different thumbnailLoad and leaves the
    /// shared fields alone.
    /// </summary>
    private void StopThumbnails()
    {
        scrollSettled.Stop();
        thumbnailLoad?.Cancel();
        thumbnailLoad = null;
        thumbnailBatch = Array.Empty<ArchiveBrowserItem>();
    }

    /// <summary>
    /// A running batch is kept if any of its items is still on screen. Otherwise it is cancelled
    /// and a fresh batch starts from the current cards.
    /// </summary>
    private async void LoadRealizedThumbnails(object? _, EventArgs __)
    {
        scrollSettled.Stop();
        if (closed || selected != null || (session == null && !reading)) return;
        if (thumbnailLoad != null)
        {
            if (thumbnailBatch.Any(realized.Contains))
                return;
            StopThumbnails();
        }

        // Keyed by entry ordinal so each delivered thumbnail maps back to its card.
        var cards = realized.Where(i => i.Thumbnail == null && !attempted.Contains(i))
            .ToDictionary(i => i.Entry!.Ordinal);
        if (cards.Count == 0) return;
        // Linked to lifetime so Dispose or an archive error cancels it as well.
        using var load = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        thumbnailLoad = load;
        thumbnailBatch = cards.Values;
        var ct = load.Token;
        var acquired = false;
        try
        {
            await thumbnailBatchGate.WaitAsync(ct);
            acquired = true;
            var requested = cards.Values.Select(i => i.Entry!).ToArray();
            // While listing, OpenPartial opens just the requested entries using the identity
            // captured on load.
            await (session ?? service.OpenPartial(ArchivePath, archiveLength, archiveModifiedTicks, requested))
                .LoadThumbnailsAsync(requested, async (entry, bytes) =>
                {
                    // Decodes wherever the callback runs. The bitmap is set on the UI thread only
                    // if the batch is current and the card is still realized; otherwise it is
                    // disposed.
                    ct.ThrowIfCancellationRequested();
                    using var input = new MemoryStream(bytes, false);
                    var bitmap = new Bitmap(input);
                    var item = cards[entry.Ordinal];
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (ct.IsCancellationRequested || !realized.Contains(item))
                        {
                            bitmap.Dispose();
                            return;
                        }
                        item.Thumbnail = bitmap;
                    });
                }, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (ArchiveNotSupportedException ex) when (ex.IsInvalidArchive)
        {
            if (!ct.IsCancellationRequested)
                RejectArchive(ex);
        }
        catch (Exception ex)
        {
            // Other failures are only logged, and the items are still marked attempted, so a
            // failing batch is not retried in a loop.
            Log.Warning(ex, "Could not load archive thumbnails for {ArchivePath}", ArchivePath);
        }
        finally
        {
            if (acquired)
                thumbnailBatchGate.Release();
            // Only the current batch clears state, so a superseded batch cannot wipe its
            // replacement's fields.
            if (load == thumbnailLoad)
            {
                thumbnailLoad = null;
                thumbnailBatch = Array.Empty<ArchiveBrowserItem>();
                // Items that scrolled away were already removed and stay eligible.
                attempted.UnionWith(cards.Values.Where(realized.Contains));
                // Picks up cards that became visible during this batch.
                ScheduleThumbnails();
            }
        }
    }

    /// <summary>
    /// Folder cards navigate by name within the current folder. Media opens only while a session
    /// exists or listing continues.
    /// </summary>
    private void Item_Click(object? sender, RoutedEventArgs e)
    {
        if (closed || listingError != null || sender is not Control { DataContext: ArchiveBrowserItem item }) return;
        if (item.IsFolder)
        {
            requestedFolder = null;
            if (folder.Folders.TryGetValue(item.Name, out var next))
                ShowFolder(next);
        }
        else if (session != null || reading)
            _ = OpenMediaAsync(item);
    }

    private async Task OpenMediaAsync(ArchiveBrowserItem item)
    {
        if (item.Entry is not { } entry) return;
        // This is the first preview opened from the folder. mediaInFolder is rebuilt from what has
        // streamed so far, in the same name order ShowFolder uses for non-folders, so that
        // Previous and Next have a stable sequence; while listing, the listing pauses.
        if (selected == null)
        {
            // Pauses only when this view drives a listing that is still running. The pause lasts
            // until this load finishes.
            if (ownsListing && session == null)
                listingPause = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            mediaInFolder = folder.Children.Where(i => !i.IsFolder)
                .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        // Each open cancels the previous preview, whose finally then sees a different previewLoad
        // and does nothing.
        StopThumbnails();
        ClearPreview();
        selected = item;
        loadingMedia = true;
        error = null;
        photoUnreadable = false;
        UpdateChrome();
        Focus();
        using var load = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        previewLoad = load;
        var ct = load.Token;
        try
        {
            var browserSession = session
                ?? service.OpenPartial(ArchivePath, archiveLength, archiveModifiedTicks, new[] { entry });
            if (item.IsVideo)
            {
                // The lease is disposed if anything fails before it is stored in activeVideo,
                // including player setup.
                var opened = await browserSession.OpenVideoAsync(entry, ct);
                try
                {
                    ct.ThrowIfCancellationRequested();
                    // The player is created once and reused for later videos. It is disposed only
                    // in Dispose.
                    if (videoPlayer == null)
                    {
                        var player = new VideoPreviewControl();
                        try
                        {
                            player.Initialize(App.Services.GetRequiredService<LibVlcRuntimeService>());
                        }
                        catch
                        {
                            player.Dispose();
                            throw;
                        }
                        VideoHost.Content = videoPlayer = player;
                    }
                    videoPlayer.LoadSession(opened.Session);
                    activeVideo = opened;
                }
                catch
                {
                    opened.Dispose();
                    throw;
                }
                // The video is shown before poster caching, so a slow or failed poster capture
                // doesn't delay playback. Such failures are only logged.
                loadingMedia = false;
                UpdateChrome();

                try
                {
                    await opened.CachePosterAsync(videoPlayer.CapturePosterAsync, ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    Log.Debug(ex, "Could not cache archive video poster for {Entry}", entry.Path);
                }
            }
            else
            {
                // Waits for an earlier photo's decode. Cancellation while waiting throws
                // OperationCanceledException, which is swallowed below.
                await photoDecode.WaitAsync(ct);
                try
                {
                    using var file = await browserSession.OpenFileAsync(entry, ct);
                    ct.ThrowIfCancellationRequested();
                    Bitmap? bitmap = await ImagePreviewWindowViewModel.TryLoadBitmapAsync(file.Path, ct);
                    // A newer preview owns Photo after cancellation, so a late bitmap is disposed
                    // instead of shown.
                    if (ct.IsCancellationRequested)
                        bitmap?.Dispose();
                    else
                    {
                        Photo.Source = bitmap;
                        loadingMedia = false;
                        photoUnreadable = bitmap == null;
                        UpdateChrome();
                    }
                }
                finally { photoDecode.Release(); }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (ArchiveNotSupportedException ex) when (ex.IsInvalidArchive)
        {
            if (!ct.IsCancellationRequested)
                RejectArchive(ex);
        }
        catch (Exception ex)
        {
            // Failures from a superseded load are ignored.
            if (ct.IsCancellationRequested) return;
            error = ex; loadingMedia = false;
            Log.Warning(ex, "Could not open {Entry} from {Archive}", entry.Path, ArchivePath);
            UpdateChrome();
        }
        finally
        {
            // Only the latest load clears previewLoad and releases the pause, so listing resumes
            // once that preview has loaded or failed, even while it stays open.
            if (previewLoad == load)
            {
                previewLoad = null;
                listingPause?.TrySetResult();
                listingPause = null;
            }
        }
    }

    /// <summary>
    /// Detaches the player, cancels the load and disposes the video lease. The old bitmap is
    /// disposed only after Photo no longer references it, and fit-to-view is restored.
    /// </summary>
    private void ClearPreview()
    {
        videoPlayer?.ClearSession();
        previewLoad?.Cancel();
        previewLoad = null;
        activeVideo?.Dispose();
        activeVideo = null;
        var old = Photo.Source as Bitmap;
        Photo.Source = null;
        old?.Dispose();
        SetPhotoSize(false);
    }

    /// <summary>
    /// Actual size turns stretching off and enables scrollbars. Fit mode scales the image uniformly
    /// with scrollbars disabled.
    /// </summary>
    private void SetPhotoSize(bool actual)
    {
        actualSize = actual;
        PhotoScroll.HorizontalScrollBarVisibility =
            PhotoScroll.VerticalScrollBarVisibility =
            actual ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        Photo.Stretch = actual ? global::Avalonia.Media.Stretch.None : global::Avalonia.Media.Stretch.Uniform;
    }

    private void Photo_DoubleTapped(object? _, TappedEventArgs __)
        => SetPhotoSize(!actualSize);

    /// <summary>
    /// Resumes any paused listing and clears the attempted set, so every card still on screen gets
    /// another thumbnail try.
    /// </summary>
    private void ReturnToFolder()
    {
        listingPause?.TrySetResult();
        listingPause = null;
        ClearPreview();
        selected = null;
        loadingMedia = false;
        error = null;
        photoUnreadable = false;
        attempted.Clear();
        UpdateChrome();
        ScheduleThumbnails();
    }

    private void Up_Click(object? _, RoutedEventArgs __) => NavigateUp();
    private void Back_Click(object? _, RoutedEventArgs __) => ReturnToFolder();
    private void Previous_Click(object? _, RoutedEventArgs __) => Step(-1);
    private void Next_Click(object? _, RoutedEventArgs __) => Step(1);
    /// <summary>
    /// In the gallery this asks to close the view. In a preview it returns to the gallery.
    /// </summary>
    private void Cancel_Click(object? _, RoutedEventArgs __)
    {
        if (selected == null) CloseRequested?.Invoke(this, EventArgs.Empty);
        else ReturnToFolder();
    }

    /// <summary>
    /// At the root, a view that doesn't own its listing asks to close instead of doing nothing.
    /// </summary>
    private void NavigateUp()
    {
        requestedFolder = null;
        if (folder.Parent != null) ShowFolder(folder.Parent);
        else if (!ownsListing) CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns -1 when no preview is open. For example, at index 3 of 5, Next opens index 4; at
    /// index 4, Next yields 5 and is ignored.
    /// </summary>
    private int CurrentIndex => selected == null ? -1 : Array.IndexOf(mediaInFolder, selected);
    private void Step(int direction)
    {
        int next = CurrentIndex + direction;
        if (next >= 0 && next < mediaInFolder.Length) _ = OpenMediaAsync(mediaInFolder[next]);
    }

    /// <summary>
    /// Backspace works only in the gallery, and arrow keys only in a preview. Keys that don't match
    /// return without being marked handled.
    /// </summary>
    private void Browser_KeyDown(object? _, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                if (selected != null) ReturnToFolder();
                else CloseRequested?.Invoke(this, EventArgs.Empty);
                break;
            case Key.Back when selected == null: NavigateUp(); break;
            case Key.Left when selected != null: Step(-1); break;
            case Key.Right when selected != null: Step(1); break;
            default: return;
        }
        e.Handled = true;
    }

    private void LanguageChanged(object? _, EventArgs __) => UpdateChrome();
    /// <summary>
    /// Recomputes all visibility and the status text from the fields. Status precedence is: listing
    /// error in gallery, preview error, unreadable photo, loading, preview name, reading, empty
    /// folder, item count.
    /// </summary>
    private void UpdateChrome()
    {
        bool preview = selected != null;
        string arch = Path.GetFileName(ArchivePath);
        string current = selected?.Entry?.Path ?? folderLabel;
        FolderPath.Text = current.Length == 0 ? arch : arch + " / " + current;
        // The gallery stays hidden while a requested folder is still pending.
        GalleryScroll.IsVisible = !preview && requestedFolder == null;
        UpButton.IsVisible = !preview;
        // At the root, Up stays enabled only when it would close the view.
        UpButton.IsEnabled = folder.Parent != null || !ownsListing;
        BackButton.IsVisible = PreviewPanel.IsVisible = NextButton.IsVisible = preview;
        PreviousButton.IsVisible = preview;
        PreviousButton.IsEnabled = preview && CurrentIndex > 0;
        NextButton.IsEnabled = preview && CurrentIndex < mediaInFolder.Length - 1;
        VideoHost.IsVisible = selected is { IsVideo: true };
        PhotoScroll.IsVisible = !VideoHost.IsVisible;
        // Because && binds before ||, the spinner shows while listing in the gallery or while any
        // media loads.
        Busy.IsVisible = CancelButton.IsVisible = reading && !preview || loadingMedia;
        Status.Text = !preview && listingError != null ? ArchiveBrowserMessages.FormatError(listingError) :
            error != null ? ArchiveBrowserMessages.FormatError(error) :
            photoUnreadable && selected != null ? Localizer.TrFormat("ImagePreviewWindowVm_UnableToLoadForFormat", selected.Name) :
            loadingMedia ? Localizer.TrFormat("ArchiveBrowser_PreparingFormat", selected!.Name) :
            preview ? selected.Name :
            reading ? Localizer.Tr("ArchiveBrowser_Reading") :
            folder.Children.Count == 0 ? Localizer.Tr("ArchiveBrowser_Empty") :
            Localizer.TrFormat("ArchiveBrowser_ItemCountFormat", folder.Children.Count);
    }

    /// <summary>
    /// Detaching disposes the view, so it cannot be shown again afterwards.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        Dispose();
    }

    /// <summary>
    /// Repeat calls do nothing. Lifetime is cancelled before the pause is released, so the freed
    /// listing thread sees cancellation and AddListingBatch ignores anything that still arrives.
    /// </summary>
    public void Dispose()
    {
        if (closed) return;
        closed = true;
        Loaded -= OnLoaded;
        Localizer.Instance.LanguageChanged -= LanguageChanged;
        scrollSettled.Tick -= LoadRealizedThumbnails;
        StopThumbnails();
        ClearPreview();
        lifetime.Cancel();
        listingPause?.TrySetResult();
        lifetime.Dispose();
        videoPlayer?.Dispose();
        foreach (var item in realized) item.Thumbnail = null;
        realized.Clear(); attempted.Clear();
        Gallery.ItemsSource = null;
        selected = null;
        session = null;
        mediaInFolder = Array.Empty<ArchiveBrowserItem>();
        // Emptying the tree and resetting folder to root drops every item reference the view held.
        root.Folders.Clear();
        root.Children.Clear();
        folder = root;
    }
}
