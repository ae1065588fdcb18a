/*
 * Shows one selected media file at full size, with an optional filmstrip of neighbouring files
 * that gets small thumbnails only for the scrolled-into-view range. A selection change cancels the
 * previous load through previewLoadCts and starts LoadPreviewAsync. That method tries the decoders
 * in TryLoadBitmapAsync and falls back to a generated thumbnail. Filmstrip realize and recycle
 * events are debounced by ScheduleFilmstripDecode. ApplyFilmstripCacheWindow then computes a
 * bounded index window, cancels and evicts everything outside it, and starts thumbnail loads
 * inside it behind a decode semaphore shared by the whole process. Filmstrip visibility is
 * restored from and saved to the navigation state service, and Dispose cancels all work and hands
 * every bitmap back through UiBitmapMemoryDiagnosticsSource.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Services;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Services.Astro;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Serilog;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class ImagePreviewWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Items kept on each side of the visible range; a visible range of 10..20 becomes the window
    /// -22..52 before clamping to the list.
    /// </summary>
    private const int FilmstripPrefetchItems = 32;
    /// <summary>
    /// Upper bound on the window size; it applies once the visible span plus twice the prefetch
    /// exceeds 128, that is, when more than 64 items are visible.
    /// </summary>
    private const int FilmstripMaxCacheWindowItems = 128;
    /// <summary>
    /// Debounce delay in milliseconds after the last realize or recycle event before the window is
    /// recomputed.
    /// </summary>
    private const int FilmstripScrollSettleMs = 120;
    /// <summary>
    /// Pixel size of the longer thumbnail edge: portrait thumbnails are decoded to this height, all
    /// others to this width.
    /// </summary>
    private const int FilmstripDecodePixelSize = 100;
    /// <summary>
    /// A thumbnail whose generate plus decode time reaches this many milliseconds is logged at
    /// Information level instead of Debug.
    /// </summary>
    private const int FilmstripSlowThumbnailMs = 150;

    /// <summary>
    /// Static, so the limit is shared by every viewer instance in the process: half the logical
    /// processors, but at least 2 (16 processors give 8, 2 processors give 2).
    /// </summary>
    private static readonly SemaphoreSlim FilmstripDecodeGate =
        new(Math.Max(2, Environment.ProcessorCount / 2));

    private readonly INavigationStateService? navigationStateService;
    private readonly IThumbnailService? thumbnailService;
    /// <summary>
    /// Token source for the preview load currently running; a new one is created for each image
    /// selection.
    /// </summary>
    private CancellationTokenSource? previewLoadCts;
    /// <summary>
    /// Token source for the pending settle delay; each new schedule request cancels and replaces
    /// it.
    /// </summary>
    private CancellationTokenSource? filmstripSettleCts;
    private bool disposed;
    /// <summary>
    /// While true, OnIsFilmstripVisibleChanged does not persist the visibility change, so restored
    /// or forced values are not saved as the user's choice.
    /// </summary>
    private bool isRestoringFilmstripState;
    /// <summary>
    /// Backing field for Preview; the bitmap is owned by this view model and is replaced only
    /// through SetPreview.
    /// </summary>
    private Bitmap? preview;

    [ObservableProperty]
    private ImageFileItem? selectedImage;

    [ObservableProperty]
    private bool hasPreview;

    [ObservableProperty]
    private bool isPreviewLoading;

    [ObservableProperty]
    private bool isVideoMode;

    [ObservableProperty]
    private bool isFilmstripAvailable;

    [ObservableProperty]
    private bool isFilmstripVisible;

    /// <summary>
    /// Supplies the filmstrip's scroll-derived visible range
    /// (first..last item index). The set of realized container indices is
    /// used only as a fallback when no such range is available.
    /// </summary>
    public Func<(int First, int Last)?>? FilmstripViewportProvider
    {
        get;
        set;
    }

    /// <summary>
    /// Parent token linked into every thumbnail load; only Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource filmstripThumbnailCts = new();
    /// <summary>
    /// One token source per filmstrip index with a thumbnail load in progress;
    /// StartFilmstripThumbnail refuses an index that is already present, so each index has at most
    /// one load.
    /// </summary>
    private readonly Dictionary<int, CancellationTokenSource> filmstripInFlight = [];
    /// <summary>
    /// Indices of filmstrip containers the view currently has realized; used to derive a range only
    /// when no viewport provider range exists.
    /// </summary>
    private readonly HashSet<int> realizedFilmstripIndices = [];
    /// <summary>
    /// Indices whose items received a thumbnail from this view model; TrimFilmstripCache walks this
    /// set to release thumbnails that fall outside the window.
    /// </summary>
    private readonly HashSet<int> loadedFilmstripIndices = [];
    /// <summary>
    /// Inclusive bounds of the current cache window; lo greater than hi (the MaxValue/MinValue
    /// pair) means no window, and finished thumbnail loads are then discarded.
    /// </summary>
    private int filmstripCacheLo = int.MaxValue;
    private int filmstripCacheHi = int.MinValue;

    /// <summary>
    /// Holds the existing files from the passed list plus the selected image, or only the selected
    /// image when the filmstrip is not allowed.
    /// </summary>
    public ObservableCollection<ImageFileItem> FilmstripItems { get; } = [];

    [ObservableProperty]
    private bool isPreviewMessageVisible = true;

    [ObservableProperty]
    private string statusMessage = Localizer.Tr("ImagePreviewWindowVm_NoImageSelected");

    [ObservableProperty]
    private string windowTitle = Localizer.Tr("ImagePreviewWindowVm_DefaultTitle");

    /// <summary>
    /// Leaves both services null, so no filmstrip state is persisted, no thumbnails are loaded and
    /// the preview has no thumbnail fallback.
    /// </summary>
    public ImagePreviewWindowViewModel()
    {
    }

    public ImagePreviewWindowViewModel(
        INavigationStateService? navigationStateService,
        IThumbnailService? thumbnailService)
    {
        this.navigationStateService = navigationStateService;
        this.thumbnailService = thumbnailService;
    }

    public Bitmap? Preview
    {
        get => preview;
        private set
        {
            // Returning early on the same reference keeps the slot from being tracked twice for
            // one bitmap.
            if (ReferenceEquals(preview, value))
            {
                return;
            }

            // Attribute the Preview slot transition the instant its value
            // changes, before SetPreview's deferred dispose of the outgoing
            // bitmap runs. Track does NOT take ownership — ownership stays
            // explicit via SetPreview's DisposeBitmap.
            UiBitmapMemoryDiagnosticsSource.Track(
                this,
                UiBitmapComponent.Viewer,
                UiBitmapSlot.Preview,
                value);

            // SetProperty stores the value and raises PropertyChanged for Preview.
            SetProperty(ref preview, value);
        }
    }

    public async Task InitializeAsync(
        IReadOnlyList<ImageFileItem> images,
        ImageFileItem selectedImage,
        CancellationToken ct = default)
    {
        // Convenience overload that always allows the filmstrip.
        await InitializeAsync(images, selectedImage, allowFilmstrip: true, ct);
    }

    public async Task InitializeAsync(
        IReadOnlyList<ImageFileItem> images,
        ImageFileItem selectedImage,
        bool allowFilmstrip,
        CancellationToken ct = default)
    {
        // Single-item mode: the selected image becomes the only filmstrip entry and the strip is
        // hidden; the restoring flag keeps this forced hide from being saved.
        if (!allowFilmstrip)
        {
            FilmstripItems.Clear();
            FilmstripItems.Add(selectedImage);
            IsFilmstripAvailable = false;
            isRestoringFilmstripState = true;
            try
            {
                IsFilmstripVisible = false;
            }
            finally
            {
                isRestoringFilmstripState = false;
            }

            // Selection is assigned last so that OnSelectedImageChanged sees the final filmstrip
            // state.
            SelectedImage = selectedImage;
            return;
        }

        FilmstripItems.Clear();
        // Only files that still exist on disk are kept; a selected image missing from the list, or
        // filtered out, is appended at the end, so it can sit out of order.
        foreach (var image in images.Where(image => File.Exists(image.FilePath)))
        {
            FilmstripItems.Add(image);
        }

        if (!FilmstripItems.Contains(selectedImage))
        {
            FilmstripItems.Add(selectedImage);
        }

        // The filmstrip is offered only when there are at least two items to move between.
        IsFilmstripAvailable = FilmstripItems.Count > 1;
        // Visibility is restored before the selection is set, so OnSelectedImageChanged already
        // sees the restored IsFilmstripVisible and schedules thumbnail work if the strip is shown.
        await RestoreFilmstripStateAsync(ct);
        SelectedImage = selectedImage;
    }

    /// <summary>
    /// A filmstrip container entered the realized set. This only maintains
    /// the realized index set; thumbnail decoding is not started per item but
    /// scheduled once the range has settled.
    /// </summary>
    public void OnFilmstripContainerRealized(int index)
    {
        // Negative indices are ignored and do not restart the settle timer.
        if (index < 0)
        {
            return;
        }

        realizedFilmstripIndices.Add(index);
        // Every realize restarts the settle delay, so a fast scroll produces one window update
        // instead of one per container.
        ScheduleFilmstripDecode();
    }

    /// <summary>
    /// A filmstrip container left the realized set. This does NOT release the
    /// item's thumbnail. Eviction is range driven:
    /// ApplyFilmstripCacheWindow → TrimFilmstripCache releases every loaded
    /// thumbnail outside the settled range plus prefetch.
    /// </summary>
    public void OnFilmstripContainerRecycled(int index)
    {
        // A negative index is not removed, but the settle delay is still restarted.
        if (index >= 0)
        {
            realizedFilmstripIndices.Remove(index);
        }

        ScheduleFilmstripDecode();
    }

    /// <summary>
    /// Only the last call within the settle period reaches ApplyFilmstripCacheWindow; calls at 0,
    /// 50 and 100 ms lead to a single update at about 220 ms.
    /// </summary>
    private async void ScheduleFilmstripDecode()
    {
        if (disposed)
        {
            return;
        }

        // Coalesce live-scroll notifications: thumbnail activity starts only
        // after the realized range has settled.
        filmstripSettleCts?.Cancel();
        // The earlier waiter observes the cancellation before the source is disposed here and
        // leaves through its catch.
        filmstripSettleCts?.Dispose();
        var cts = new CancellationTokenSource();
        filmstripSettleCts = cts;
        try
        {
            await Task.Delay(FilmstripScrollSettleMs, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Guards against a cancellation that arrived just as the delay completed.
        if (cts.IsCancellationRequested)
        {
            return;
        }

        ApplyFilmstripCacheWindow();
    }

    private void ApplyFilmstripCacheWindow()
    {
        if (FilmstripItems.Count == 0)
        {
            return;
        }

        (int first, int last) viewport;
        // Provider range first, then the span of realized indices; null means no range is known at
        // all.
        if (ResolveFilmstripViewport() is { } resolved)
        {
            viewport = resolved;
        }
        else
        {
            // No range known: release held thumbnails instead of keeping a
            // default window.
            CancelFilmstripLoads(_ => true);
            // lo 1 and hi 0 put every index outside the window, so every loaded thumbnail is
            // released.
            TrimFilmstripCache(lo: 1, hi: 0);
            // Marks the window as empty so loads that are still finishing drop their bitmaps
            // instead of assigning them.
            filmstripCacheLo = int.MaxValue;
            filmstripCacheHi = int.MinValue;
            return;
        }

        var (first, last) = viewport;
        // Extend the visible range by the prefetch count on both sides.
        var lo = first - FilmstripPrefetchItems;
        var hi = last + FilmstripPrefetchItems;
        // An oversized window is recentred on the visible range: first 0 and last 99 give -32..131
        // (164 items), so center 49 yields -15..112, which clamps to 0..112.
        if (hi - lo + 1 > FilmstripMaxCacheWindowItems)
        {
            var center = first + (last - first) / 2;
            lo = center - FilmstripMaxCacheWindowItems / 2;
            hi = lo + FilmstripMaxCacheWindowItems - 1;
        }

        // Clamping to the list bounds can shrink the window at either end; a stale range lying
        // entirely past the list leaves lo above hi, so nothing is started and every thumbnail is
        // trimmed.
        lo = Math.Max(0, lo);
        hi = Math.Min(FilmstripItems.Count - 1, hi);
        filmstripCacheLo = lo;
        filmstripCacheHi = hi;

        // Cancel out-of-window loads before trimming so that no further results land outside the
        // new window.
        CancelFilmstripLoads(index => index < lo || index > hi);
        TrimFilmstripCache(lo, hi);

        // StartFilmstripThumbnail skips items that already have a thumbnail or are in flight, so
        // repeating this loop over an unchanged window starts nothing new.
        for (var index = lo; index <= hi; index++)
        {
            StartFilmstripThumbnail(index);
        }
    }

    /// <summary>
    /// Target range of the filmstrip: the scroll-derived range from
    /// FilmstripViewportProvider; without one, the span of the realized
    /// container indices; null when neither is available.
    /// </summary>
    private (int First, int Last)? ResolveFilmstripViewport()
    {
        // A provider range is used only when Last is not below First; otherwise the method falls
        // back to the realized set.
        if (FilmstripViewportProvider?.Invoke() is { } target && target.Last >= target.First)
        {
            return target;
        }

        if (realizedFilmstripIndices.Count == 0)
        {
            return null;
        }

        // The minimum and maximum realized index form the range, so gaps between realized
        // containers are covered too.
        var first = int.MaxValue;
        var last = int.MinValue;
        foreach (var index in realizedFilmstripIndices)
        {
            if (index < first)
            {
                first = index;
            }

            if (index > last)
            {
                last = index;
            }
        }

        return (first, last);
    }

    private void CancelFilmstripLoads(Func<int, bool> shouldCancel)
    {
        if (filmstripInFlight.Count == 0)
        {
            return;
        }

        // Keys are copied because entries are removed while iterating.
        foreach (var index in filmstripInFlight.Keys.ToList())
        {
            // Removing the entry before cancelling means the load's own finally block finds its
            // entry gone and does not dispose the source a second time.
            if (!shouldCancel(index) || !filmstripInFlight.Remove(index, out var cts))
            {
                continue;
            }

            cts.Cancel();
            cts.Dispose();
        }
    }

    private void TrimFilmstripCache(int lo, int hi)
    {
        if (loadedFilmstripIndices.Count == 0)
        {
            return;
        }

        // Copied because entries are removed during the loop.
        foreach (var index in loadedFilmstripIndices.ToList())
        {
            if (index < lo || index > hi)
            {
                // Stored indices can exceed the current list after the filmstrip was rebuilt, so
                // the item is released only when the index is still valid, while the index is
                // dropped either way.
                if (index >= 0 && index < FilmstripItems.Count)
                {
                    FilmstripItems[index].ReleaseFilmstripThumbnail();
                }

                loadedFilmstripIndices.Remove(index);
            }
        }
    }

    /// <summary>
    /// Fire-and-forget load of one filmstrip thumbnail: generate or locate the thumbnail file,
    /// decode it small off the UI thread, then assign it to the item if the window still exists.
    /// </summary>
    private async void StartFilmstripThumbnail(int index)
    {
        if (disposed || thumbnailService is null || index < 0 || index >= FilmstripItems.Count)
        {
            return;
        }

        var item = FilmstripItems[index];
        // Nothing is started for an item that already shows a thumbnail, has no path, or already
        // has a load running.
        if (item.HasFilmstripThumbnail ||
            string.IsNullOrWhiteSpace(item.FilePath) ||
            filmstripInFlight.ContainsKey(index))
        {
            return;
        }

        // The linked source is cancelled either individually by CancelFilmstripLoads or, for all
        // loads at once, through filmstripThumbnailCts at Dispose.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(filmstripThumbnailCts.Token);
        filmstripInFlight[index] = cts;
        var ct = cts.Token;
        var gateAcquired = false;

        try
        {
            // The wait itself is cancellable; gateAcquired records whether the finally block must
            // release the semaphore.
            await FilmstripDecodeGate.WaitAsync(ct);
            gateAcquired = true;

            var filePath = item.FilePath;
            var generateStopwatch = Stopwatch.StartNew();
            // Thumbnail generation runs on the thread pool and receives the same token.
            var thumbnailPath = await Task.Run(() => thumbnailService.GenerateThumbnailIfNeeded(filePath, ct), ct);
            var generateMs = generateStopwatch.ElapsedMilliseconds;
            // Stops when cancelled, when no thumbnail file exists, or when the item already shows
            // a thumbnail taken from this very path.
            if (ct.IsCancellationRequested || string.IsNullOrWhiteSpace(thumbnailPath) ||
                !File.Exists(thumbnailPath) || item.IsFilmstripThumbnailFromPath(thumbnailPath))
            {
                return;
            }

            var fileName = item.FileName;
            var decoded = await Task.Run(() =>
            {
                var decodeStopwatch = Stopwatch.StartNew();
                // The file is read once, so the orientation probe and the decode share the same
                // bytes.
                var thumbBytes = File.ReadAllBytes(thumbnailPath);
                var portrait = false;
                try
                {
                    using var probeMs = new MemoryStream(thumbBytes, writable: false);
                    portrait = RasterImage.Identify(probeMs) is { } probeInfo &&
                               probeInfo.Height > probeInfo.Width;
                }
                catch
                {
                    // Orientation probe failed — fall back to the landscape
                    // decode below.
                }

                using var ms = new MemoryStream(thumbBytes, writable: false);
                // Decoding the longer edge to FilmstripDecodePixelSize keeps every thumbnail
                // within 100 pixels on both sides.
                var bitmap = portrait
                    ? Bitmap.DecodeToHeight(
                        ms,
                        FilmstripDecodePixelSize,
                        BitmapInterpolationMode.MediumQuality)
                    : Bitmap.DecodeToWidth(
                        ms,
                        FilmstripDecodePixelSize,
                        BitmapInterpolationMode.MediumQuality);
                var decodeMs = decodeStopwatch.ElapsedMilliseconds;
                var orientation = portrait ? "portrait" : "landscape";
                if (generateMs + decodeMs >= FilmstripSlowThumbnailMs)
                {
                    Log.Information(
                        "[FILMSTRIP-THUMB] {File} orientation={Orientation} generateMs={GenerateMs} decodeMs={DecodeMs} decoded={W}x{H}",
                        fileName,
                        orientation,
                        generateMs,
                        decodeMs,
                        bitmap.PixelSize.Width,
                        bitmap.PixelSize.Height);
                }
                else
                {
                    Log.Debug(
                        "[FILMSTRIP-THUMB] {File} orientation={Orientation} generateMs={GenerateMs} decodeMs={DecodeMs} decoded={W}x{H}",
                        fileName,
                        orientation,
                        generateMs,
                        decodeMs,
                        bitmap.PixelSize.Width,
                        bitmap.PixelSize.Height);
                }

                return bitmap;
            }, ct);

            // An empty window means all thumbnails were released while this load ran, so the
            // decoded bitmap is disposed instead of assigned.
            if (disposed || filmstripCacheLo > filmstripCacheHi)
            {
                UiBitmapMemoryDiagnosticsSource.DisposeBitmap(decoded);
                return;
            }

            // Recording the index lets a later window change find and release this thumbnail.
            item.SetFilmstripThumbnail(decoded, thumbnailPath);
            loadedFilmstripIndices.Add(index);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            // A load cancelled while waiting never acquired the semaphore and must not release it.
            if (gateAcquired)
            {
                FilmstripDecodeGate.Release();
            }

            // Only the source this call created is removed and disposed; if CancelFilmstripLoads
            // already took it, or a newer load now owns the index, the entry is left alone.
            if (filmstripInFlight.TryGetValue(index, out var current) && ReferenceEquals(current, cts))
            {
                filmstripInFlight.Remove(index);
                cts.Dispose();
            }
        }
    }

    /// <summary>
    /// Releases the thumbnail of every item, not only those in the loaded set, then resets all
    /// index tracking and marks the window empty.
    /// </summary>
    private void ReleaseAllFilmstripThumbnails()
    {
        CancelFilmstripLoads(_ => true);
        foreach (var item in FilmstripItems)
        {
            item.ReleaseFilmstripThumbnail();
        }

        loadedFilmstripIndices.Clear();
        realizedFilmstripIndices.Clear();
        filmstripCacheLo = int.MaxValue;
        filmstripCacheHi = int.MinValue;
    }

    /// <summary>
    /// Does nothing when only one item exists; otherwise the flip is persisted through
    /// OnIsFilmstripVisibleChanged.
    /// </summary>
    public Task ToggleFilmstripAsync(CancellationToken ct = default)
    {
        if (!IsFilmstripAvailable)
        {
            return Task.CompletedTask;
        }

        IsFilmstripVisible = !IsFilmstripVisible;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves the selection by direction steps and clamps at the ends without wrapping: with 5
    /// items, +1 from index 4 stays at 4, and -3 from index 1 lands on 0. A selection missing from
    /// the list counts as index 0.
    /// </summary>
    public void SelectAdjacentImage(int direction)
    {
        if (FilmstripItems.Count == 0 || SelectedImage is null || direction == 0)
        {
            return;
        }

        var currentIndex = FilmstripItems.IndexOf(SelectedImage);
        if (currentIndex < 0)
        {
            currentIndex = 0;
        }

        var nextIndex = Math.Clamp(currentIndex + direction, 0, FilmstripItems.Count - 1);
        SelectedImage = FilmstripItems[nextIndex];
    }

    /// <summary>
    /// Without a navigation state service the filmstrip starts hidden; otherwise it is shown only
    /// if it is available and the stored value is true, so a null stored value means hidden.
    /// </summary>
    private async Task RestoreFilmstripStateAsync(CancellationToken ct)
    {
        if (navigationStateService is null)
        {
            IsFilmstripVisible = false;
            return;
        }

        // Keeps the restored value from being written straight back to storage.
        isRestoringFilmstripState = true;
        try
        {
            IsFilmstripVisible = IsFilmstripAvailable &&
                                 await navigationStateService.GetPreviewFilmstripVisibleAsync(ct) == true;
        }
        finally
        {
            isRestoringFilmstripState = false;
        }
    }

    /// <summary>
    /// Called fire-and-forget without a token; any failure from the service is swallowed.
    /// </summary>
    private async Task SaveFilmstripStateAsync(bool isVisible, CancellationToken ct = default)
    {
        if (navigationStateService is null)
        {
            return;
        }

        try
        {
            await navigationStateService.SavePreviewFilmstripVisibleAsync(isVisible, ct);
        }
        catch
        {
            // Saving viewer chrome state must never affect image preview.
        }
    }

    /// <summary>
    /// Runs on every selection change: cancels the previous preview load so that its result is
    /// never adopted, then sets up either the empty, the video or the image state.
    /// </summary>
    partial void OnSelectedImageChanged(ImageFileItem? value)
    {
        if (disposed)
        {
            return;
        }

        previewLoadCts?.Cancel();
        previewLoadCts?.Dispose();
        previewLoadCts = null;

        // A new selection also reschedules the filmstrip window, since the strip's visible range
        // may follow it.
        if (IsFilmstripVisible)
        {
            ScheduleFilmstripDecode();
        }

        if (value is null)
        {
            IsVideoMode = false;
            SetPreview(null);
            HasPreview = false;
            IsPreviewMessageVisible = true;
            StatusMessage = Localizer.Tr("ImagePreviewWindowVm_NoImageSelected");
            WindowTitle = Localizer.Tr("ImagePreviewWindowVm_DefaultTitle");
            return;
        }

        // Video files get no bitmap; the view switches to video mode and shows the file name.
        if (MediaFileSupport.IsVideoPath(value.FilePath))
        {
            SetPreview(null);
            HasPreview = false;
            IsPreviewMessageVisible = false;
            IsPreviewLoading = false;
            IsVideoMode = true;
            StatusMessage = value.FileName;
            WindowTitle = value.FileName;
            return;
        }

        IsVideoMode = false;
        // Each image load gets its own token, and the discarded task handles its own errors inside
        // LoadPreviewAsync.
        previewLoadCts = new CancellationTokenSource();
        _ = LoadPreviewAsync(value, previewLoadCts.Token);
    }

    partial void OnIsFilmstripVisibleChanged(bool value)
    {
        if (isRestoringFilmstripState || navigationStateService is null)
        {
            return;
        }

        _ = SaveFilmstripStateAsync(value);
    }

    private async Task LoadPreviewAsync(
        ImageFileItem image,
        CancellationToken ct)
    {
        // The loading state and title are shown before any decoding begins.
        IsPreviewLoading = true;
        HasPreview = false;
        IsPreviewMessageVisible = false;
        StatusMessage = Localizer.TrFormat("ImagePreviewWindowVm_LoadingFormat", image.FileName);
        WindowTitle = image.FileName;
        var scheduleStopwatch = Stopwatch.StartNew();

        Bitmap? nextPreview = null;
        var adopted = false;
        try
        {
            nextPreview = await TryLoadBitmapAsync(image.FilePath, ct);
            // A load superseded by a newer selection returns here; its finally block disposes the
            // unadopted bitmap and leaves IsPreviewLoading to the newer load.
            if (disposed || ct.IsCancellationRequested)
            {
                return;
            }

            if (nextPreview is null && thumbnailService is not null)
            {
                // Fall back to the cached thumbnail; generate one if needed.
                var preferredPath = await thumbnailService.GenerateThumbnailIfNeeded(image.FilePath, ct);
                if (!string.IsNullOrWhiteSpace(preferredPath) && File.Exists(preferredPath))
                {
                    nextPreview = await TryLoadBitmapAsync(preferredPath, ct);
                }
            }

            // Cancellation during the fallback surfaces as OperationCanceledException and is
            // silently caught below.
            ct.ThrowIfCancellationRequested();

            if (nextPreview is null)
            {
                StatusMessage = Localizer.TrFormat("ImagePreviewWindowVm_UnableToLoadForFormat", image.FileName);
                HasPreview = false;
                IsPreviewMessageVisible = true;
                return;
            }

            // Once handed to SetPreview the bitmap is owned there (it disposes
            // the bitmap itself if the view model is already disposed), so the
            // finally block must not dispose it again.
            SetPreview(nextPreview);
            adopted = true;
            HasPreview = true;
            IsPreviewMessageVisible = false;
            StatusMessage = image.FileName;
            var scheduleMs = scheduleStopwatch.ElapsedMilliseconds;
            // Loads that take 150 ms or more from scheduling to display are logged at Information
            // level.
            if (scheduleMs >= 150)
            {
                Log.Information("[PREVIEW-LOAD] {File} loadMs={LoadMs} decoded={W}x{H}", image.FileName, scheduleMs, nextPreview.PixelSize.Width, nextPreview.PixelSize.Height);
            }
            else
            {
                Log.Debug("[PREVIEW-LOAD] {File} loadMs={LoadMs} decoded={W}x{H}", image.FileName, scheduleMs, nextPreview.PixelSize.Width, nextPreview.PixelSize.Height);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (disposed || ct.IsCancellationRequested)
            {
                return;
            }

            StatusMessage = Localizer.TrFormat("ImagePreviewWindowVm_UnableToLoadFormat", ex.Message);
            HasPreview = false;
            IsPreviewMessageVisible = true;
        }
        finally
        {
            // A bitmap that was decoded but never handed to SetPreview is returned through
            // DisposeBitmap here, on every exit path.
            if (!adopted)
            {
                UiBitmapMemoryDiagnosticsSource.DisposeBitmap(nextPreview);
            }

            // Only a load that is still current clears the loading flag; a cancelled load leaves
            // it to its successor.
            if (!disposed && !ct.IsCancellationRequested)
            {
                IsPreviewLoading = false;
            }
        }
    }

    /// <summary>
    /// The only path that replaces Preview: after Dispose a non-null bitmap is disposed at once and
    /// Preview is not changed, while null still clears the current preview.
    /// </summary>
    private void SetPreview(Bitmap? nextPreview)
    {
        if (disposed && nextPreview is not null)
        {
            UiBitmapMemoryDiagnosticsSource.DisposeBitmap(nextPreview);
            return;
        }

        var previousPreview = preview;
        if (ReferenceEquals(previousPreview, nextPreview))
        {
            return;
        }

        Preview = nextPreview;
        // The outgoing bitmap is released through DisposeBitmap once the new
        // one has been assigned.
        UiBitmapMemoryDiagnosticsSource.DisposeBitmap(previousPreview);
    }

    /// <summary>
    /// Returns null on any failure, cancellation included. The decoders are tried in this order:
    /// astro renderer, raw embedded preview, oriented raster decode for rotated files, the Skia
    /// stream decode, and finally the raster decode as a fallback.
    /// </summary>
    internal static async Task<Bitmap?> TryLoadBitmapAsync(string filePath, CancellationToken ct)
    {
        try
        {
            var scheduleStopwatch = Stopwatch.StartNew();
            return await Task.Factory.StartNew(() =>
            {
                // Measures how long the long-running task waited before it began, reported
                // separately from decode time.
                var startDelayMs = scheduleStopwatch.ElapsedMilliseconds;
                var decodeStopwatch = Stopwatch.StartNew();
                var path = "skia";
                Bitmap? bitmap = null;
                try
                {
                    ct.ThrowIfCancellationRequested();

                    if (MediaFileSupport.IsAstroPath(filePath))
                    {
                        path = "fits";
                        using var fits = FitsPreviewRenderer.TryRender(filePath, int.MaxValue, ct);
                        if (fits is not null)
                        {
                            bitmap = ToBitmap(fits);
                        }

                        return bitmap;
                    }

                    if (RawImageDecoder.IsRawFile(filePath))
                    {
                        path = "raw";
                        // DecodeThumbnailJpeg is used only when DecodePreviewJpeg returns null.
                        var rawPreview = RawImageDecoder.DecodePreviewJpeg(filePath, null, 90)
                                         ?? RawImageDecoder.DecodeThumbnailJpeg(filePath, 2048, 90);
                        if (rawPreview is { Length: > 0 })
                        {
                        using var ms = new MemoryStream(rawPreview);
                            bitmap = new Bitmap(ms);
                        }

                        return bitmap;
                    }

                    // Rotierte Previews (EXIF Orientation ≠ 1) werden vollständig
                    // dekodiert und display-korrigiert statt roher Skia-JPEG-Bits.
                    if (GetExifOrientation(filePath) > 1)
                    {
                        // If the oriented decode fails, execution falls through to the plain Skia
                        // decode.
                        if (TryDecodeRasterImage(filePath) is { } oriented)
                        {
                            path = "imagesharp-oriented";
                            bitmap = oriented;
                            return bitmap;
                        }
                    }

                    try
                    {
                        // Any failure of the Skia decode switches to the raster decode, after
                        // first honouring cancellation.
                        using var stream = File.OpenRead(filePath);
                        bitmap = new Bitmap(stream);
                    }
                    catch
                    {
                        ct.ThrowIfCancellationRequested();
                        path = "imagesharp-fallback";
                        bitmap = TryDecodeRasterImage(filePath);
                    }

                    return bitmap;
                }
                finally
                {
                    // Logging runs in finally, so the decoder path and its success are recorded
                    // for early returns and exceptions too.
                    var decodeMs = decodeStopwatch.ElapsedMilliseconds;
                    var fileName = Path.GetFileName(filePath);
                    if (startDelayMs + decodeMs >= 150)
                    {
                        Log.Information("[PREVIEW-DECODE] {File} startDelayMs={StartDelayMs} decodeMs={DecodeMs} path={Path} ok={Ok}", fileName, startDelayMs, decodeMs, path, bitmap is not null);
                    }
                    else
                    {
                        Log.Debug("[PREVIEW-DECODE] {File} startDelayMs={StartDelayMs} decodeMs={DecodeMs} path={Path} ok={Ok}", fileName, startDelayMs, decodeMs, path, bitmap is not null);
                    }
                }
            }, ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        catch
        {
            // Exceptions from scheduling or decoding, cancellation included, all become null.
            return null;
        }
    }

    /// <summary>
    /// Liest den EXIF-Orientation-Tag (1..8) ohne vollständige Dekodierung.
    /// 1 = keine/neutrale Transformation; fehlend/Fehler → 1.
    /// </summary>
    private static int GetExifOrientation(string filePath)
    {
        try
        {
            // Identify liest nur Header-Metadaten, ohne Pixel zu dekodieren.
            if (RasterImage.Identify(filePath)?.Metadata?.ExifProfile is { } exif &&
                exif.TryGetValue(ExifTag.Orientation, out var orientation))
            {
                // The tag value is returned as read, without a check against the 1..8 range;
                // TryLoadBitmapAsync only tests it against 1.
                if (orientation?.Value is { } value)
                {
                    return value;
                }
            }
        }
        catch
        {
            // Metadaten-Probe scheitert für manche Formate — Neutral-Fallback.
        }

        return 1;
    }

    /// <summary>
    /// Konvertiert ein Raster in ein Avalonia-WriteableBitmap (Bgra8888,
    /// nicht vormultipliziert). Die Zeilen werden einzeln über einen
    /// Zwischenpuffer in den Framebuffer kopiert.
    /// </summary>
    private static Bitmap ToBitmap<TPixel>(RasterImage<TPixel> image)
        where TPixel : unmanaged, IPixel<TPixel>
    {
        var writeable = new WriteableBitmap(
            new PixelSize(image.Width, image.Height),
            new Vector(96, 96),
            PixelFormats.Bgra8888,
            AlphaFormat.Unpremul);

        // The conversion yields Bgra32 to match the Bgra8888 framebuffer byte for byte.
        using var converted = image.ConvertPixels<Bgra32>();
        using var frameBuffer = writeable.Lock();
        // Four bytes per pixel, so a 100-pixel row is 400 bytes; destStride can be larger because
        // of padding, so each row is placed at y times the stride, not packed.
        var rowBytes = converted.Width * 4;
        var scratch = new byte[rowBytes];
        var address = frameBuffer.Address;
        var destStride = frameBuffer.RowBytes;

        converted.ProcessRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var rowSpan = accessor.GetRowSpan(y);
                // Each row goes through the scratch array because Marshal.Copy copies from a
                // managed array to a raw address.
                MemoryMarshal.AsBytes(rowSpan).CopyTo(scratch);
                Marshal.Copy(scratch, 0, address + (y * destStride), rowBytes);
            }
        });

        return writeable;
    }

    /// <summary>
    /// Raster-Decode für Fälle, die der Skia-Codec nicht liefert oder die
    /// gedreht sind. EXIF Orientation wird display-korrigiert (AutoOrient),
    /// bevor das Raster in das WriteableBitmap kommt.
    /// </summary>
    private static Bitmap? TryDecodeRasterImage(string filePath)
    {
        try
        {
            // Loaded directly as Bgra32, so no further conversion is needed before copying.
            using var image = RasterImage.Load<Bgra32>(filePath);
            // Orientation is applied before the bitmap is sized, so width and height are those
            // after any rotation.
            image.Mutate(x => x.AutoOrient());

            var writeable = new WriteableBitmap(
                new PixelSize(image.Width, image.Height),
                new Vector(96, 96),
                PixelFormats.Bgra8888,
                AlphaFormat.Unpremul);

            // The framebuffer lock is scoped so that it is released before the bitmap is returned.
            using (var frameBuffer = writeable.Lock())
            {
                var rowBytes = image.Width * 4;
                var scratch = new byte[rowBytes];
                var address = frameBuffer.Address;
                var destStride = frameBuffer.RowBytes;

                image.ProcessRows(accessor =>
                {
                    for (var y = 0; y < accessor.Height; y++)
                    {
                        var rowSpan = accessor.GetRowSpan(y);
                        MemoryMarshal.AsBytes(rowSpan).CopyTo(scratch);
                        Marshal.Copy(scratch, 0, address + (y * destStride), rowBytes);
                    }
                });
            }

            return writeable;
        }
        catch
        {
            // Any load or copy failure yields null so the caller can try another decoder or report
            // failure.
            return null;
        }
    }

    /// <summary>
    /// Repeated calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set first so that async continuations that are still pending see it and discard their
        // results.
        disposed = true;
        previewLoadCts?.Cancel();
        previewLoadCts?.Dispose();
        previewLoadCts = null;

        // Laufende Settle-Verzögerung abbrechen und den Token aufräumen,
        // damit beim Schließen des Viewers kein Delay mehr aussteht.
        filmstripSettleCts?.Cancel();
        filmstripSettleCts?.Dispose();
        filmstripSettleCts = null;

        // The parent token is cancelled before the release, so no linked load can assign a
        // thumbnail afterwards; the source is disposed only once that cleanup is done.
        filmstripThumbnailCts.Cancel();
        ReleaseAllFilmstripThumbnails();
        filmstripThumbnailCts.Dispose();

        // With disposed already true and a null argument, SetPreview clears Preview and disposes
        // the current bitmap.
        SetPreview(null);
        // Lifecycle release: release any bitmaps still tracked for this view
        // model, since the owning window no longer needs them.
        UiBitmapMemoryDiagnosticsSource.ReleaseOwner(this);
    }
}
