/*
 * Plays a MediaPlaybackSession's stream URI through a LibVLC media player and draws the decoded
 * frames itself. VLC format, lock and display callbacks fill an unmanaged RV32 buffer, which is
 * copied row by row into the WriteableBitmap shown by VideoImage. Player events arrive off the UI
 * thread and are posted to the dispatcher. There, a set of flags (opened, playing, seeking,
 * reached end, restarting after end) drives the play button, seek slider, time text and the
 * loading and error overlays. Initialize must run before LoadSession. Version counters for media
 * preparation, seek maps and seek operations let late async results from an older media, map or
 * seek be dropped. Slider seeks pass through a debounce timer and optional sync-frame snapping,
 * and complete either on player time or position events or through a two-second watchdog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Services;
using SytaRio.Core.Models;
using SytaRio.Core.Video;
using LibVLCSharp.Shared;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using VlcMediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using VlcMedia = LibVLCSharp.Shared.Media;

namespace SytaRio.App.Avalonia.Controls;

/// <summary>
/// Self-hosted video preview control.
/// Consumes the generic technical MediaPlaybackSession exposed by SytaRio.Core,
/// then paints decoded frames into an Avalonia WriteableBitmap.
/// </summary>
public partial class VideoPreviewControl : UserControl, IDisposable
{
    /// <summary>
    /// Window before the media length inside which playback counts as ended. With a 60000 ms
    /// length, any time at or above 59500 ms makes Play or a seek restart the media first.
    /// </summary>
    private const long EndReachedToleranceMs = 500;
    /// <summary>
    /// A seek counts as landed when player time is within this many ms of the target. For a 10000
    /// ms target, 11200 passes and 11600 fails, unless the position-ratio check passes.
    /// </summary>
    private const long SeekCompletionToleranceMs = 1500;
    /// <summary>
    /// Fallback tolerance on the normalized 0..1 position, used by IsPendingSeekSatisfied when the
    /// time check misses. On a 100000 ms media this is about 2000 ms.
    /// </summary>
    private const float SeekCompletionToleranceRatio = 0.02f;
    /// <summary>
    /// Delay before a single surface click toggles playback. A second press inside this window
    /// cancels the toggle and raises SurfaceDoubleClicked instead.
    /// </summary>
    private const int DoubleClickDelayMs = 500;
    /// <summary>
    /// Polls player time every 250 ms while media is playing, keeping the slider and time text in
    /// step.
    /// </summary>
    private readonly DispatcherTimer _positionTimer;
    /// <summary>
    /// Restarted by every user slider change, so one seek is issued only after 180 ms without a
    /// further change.
    /// </summary>
    private DispatcherTimer _scrubDebounceTimer;
    private LibVlcRuntimeService? _runtimeService;
    private VlcMediaPlayer? _player;
    private VlcMedia? _media;
    private MediaPlaybackSession? _session;
    /// <summary>
    /// Media length in ms, taken from parsing, LengthChanged or polling. Zero means unknown: the
    /// slider is disabled and seeks use SeekTo instead of Position.
    /// </summary>
    private long _mediaLengthMs;
    private bool _isMediaOpened;
    private bool _isPlaying;
    private bool _isDraggingSeekBar;
    /// <summary>
    /// Set while code writes SeekSlider.Value, so SeekSlider_ValueChanged ignores those writes and
    /// does not start a seek.
    /// </summary>
    private bool _isUpdatingSeekBar;
    private bool _isDisposed;
    /// <summary>
    /// Remembers that media was paused when a seek began, so CompletePendingSeek pauses it again
    /// once the seek lands.
    /// </summary>
    private bool _pauseAfterSeek;
    private bool _isSeekInProgress;
    private bool _isInitialLoadInProgress;
    private bool _hasReachedEnd;
    /// <summary>
    /// True between Stop and Play in RestartPlaybackAfterEndReached. This makes Player_Stopped keep
    /// the pending seek, which Player_Playing then applies.
    /// </summary>
    private bool _isRestartingAfterEndSeek;
    /// <summary>
    /// Incremented per seek; a watchdog acts only if its captured value still matches, so only the
    /// latest seek's watchdog can complete it.
    /// </summary>
    private int _seekOperationVersion;
    /// <summary>
    /// Bumped on each LoadSession so PrepareMediaAsync discards parse results that belong to an
    /// earlier load.
    /// </summary>
    private int _mediaPreparationVersion;
    /// <summary>
    /// Bumped by SetSeekMapTask; ObserveSeekMapAsync stores a map only if no newer task has been
    /// set since it started.
    /// </summary>
    private int _seekMapVersion;
    /// <summary>
    /// Target of the seek in flight, null when none. Time and position events only do work while it
    /// has a value.
    /// </summary>
    private long? _pendingSeekTimeMs;
    private Task<VideoSeekMap>? _seekMapTask;
    private VideoSeekMap? _seekMap;
    /// <summary>
    /// Pending delayed single-click toggle; cancelled and disposed by CancelPendingSurfaceClick.
    /// </summary>
    private CancellationTokenSource? _surfaceClickCts;
    /// <summary>
    /// Set by the second press of a double click, so the release that follows does not schedule a
    /// toggle.
    /// </summary>
    private bool _suppressNextSurfaceRelease;

    // --- Manual video frame rendering ---
    private const uint MaxVideoDimension = 1920;
    /// <summary>
    /// Delegates are kept in fields so the garbage collector does not reclaim them while native VLC
    /// code holds pointers to them. ReleasePlayer clears them only after the player is disposed.
    /// </summary>
    private VlcMediaPlayer.LibVLCVideoFormatCb? _videoFormatCb;
    private VlcMediaPlayer.LibVLCVideoCleanupCb? _videoCleanupCb;
    private VlcMediaPlayer.LibVLCVideoLockCb? _videoLockCb;
    private VlcMediaPlayer.LibVLCVideoUnlockCb? _videoUnlockCb;
    private VlcMediaPlayer.LibVLCVideoDisplayCb? _videoDisplayCb;
    /// <summary>
    /// Guards the unmanaged frame buffer and its size fields. These are shared by the VLC
    /// decode-thread callbacks, ReleasePlayer and the poster capture on the UI thread.
    /// </summary>
    private readonly object _frameLock = new();
    /// <summary>
    /// Buffer VLC decodes into; allocated with AllocHGlobal in OnVideoFormat and freed only through
    /// FreeFrameBuffer.
    /// </summary>
    private IntPtr _frameBuffer = IntPtr.Zero;
    private int _frameBufferSize;
    private int _videoWidth;
    private int _videoHeight;
    private int _videoStride;
    /// <summary>
    /// Created and replaced on the UI thread, but read without the lock by OnVideoDisplay on the
    /// decode thread.
    /// </summary>
    private WriteableBitmap? _videoBitmap;
    // Set by CapturePosterAsync; completed from the VLC decode thread.
    private TaskCompletionSource? _posterFrame;

    /// <summary>
    /// Raised on a left-button double press over the interaction surface.
    /// </summary>
    public event EventHandler? SurfaceDoubleClicked;

    public VideoPreviewControl()
    {
        InitializeComponent();

        _positionTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _positionTimer.Tick += PositionTimer_Tick;

        _scrubDebounceTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(180)
        };
        _scrubDebounceTimer.Tick += ScrubDebounce_Tick;

        // The surface's press handler for double clicks is attached on the Bubble route once the
        // slider template is applied, not in the constructor.
        SeekSlider.TemplateApplied += SeekSlider_TemplateApplied;
    }

    /// <summary>
    /// Must run before LoadSession; a null service throws. EnsurePlayerInitialized creates the
    /// player only if none exists yet.
    /// </summary>
    public void Initialize(LibVlcRuntimeService runtimeService)
    {
        ArgumentNullException.ThrowIfNull(runtimeService);
        _runtimeService = runtimeService;
        EnsurePlayerInitialized();
    }

    /// <summary>
    /// Clears the current map at once, so snapping falls back to plain VLC seeks until the new task
    /// completes; a null task just turns snapping off. The captured version lets a later call
    /// supersede this task.
    /// </summary>
    public void SetSeekMapTask(Task<VideoSeekMap>? seekMapTask)
    {
        _seekMapVersion++;
        _seekMapTask = seekMapTask;
        _seekMap = null;

        if (seekMapTask is not null)
        {
            var version = _seekMapVersion;
            _ = ObserveSeekMapAsync(seekMapTask, version);
        }
    }

    /// <summary>
    /// Capture first decoded frame and draw/resize preview as smaller thumbnail before PNG serialization.
    /// </summary>
    public async Task<byte[]?> CapturePosterAsync(CancellationToken ct)
    {
        // Throws unless called on the UI thread. Waits for the next frame the display callback
        // copies, then scales it into a thumbnail, encodes it and returns the bytes. Returns null
        // when there is no session.
        Dispatcher.UIThread.VerifyAccess();
        var session = _session;
        if (session is null)
            return null;

        var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Installing the new signal cancels any earlier capture still waiting, so only the latest
        // caller receives a frame. The earlier caller's await then throws.
        Interlocked.Exchange(ref _posterFrame, signal)?.TrySetCanceled();

        try
        {
            // Completed from OnVideoDisplay after a frame copy; continuations run asynchronously,
            // so this method's remaining work never runs on the decode thread.
            await signal.Task.WaitAsync(ct);
            ct.ThrowIfCancellationRequested();
            // If LoadSession replaced the session during the wait, the frame belongs to another
            // video, so nothing is returned.
            if (session != _session || _videoBitmap is null)
                return null;

            var fullSize = _videoBitmap.PixelSize;
            // Fits the longer side into 320 px without enlarging. For example, 1920x1080 gives a
            // scale of 1/6 and a 320x180 thumbnail, while 200x100 stays 200x100.
            var scale = Math.Min(1d, 320d / Math.Max(fullSize.Width, fullSize.Height));
            var thumbnailSize = new PixelSize(
                Math.Max(1, (int)(fullSize.Width * scale)),
                Math.Max(1, (int)(fullSize.Height * scale)));
            using var rendered = new RenderTargetBitmap(thumbnailSize, new Vector(96, 96));
            // Holding the frame lock stops OnVideoDisplay from copying into the bitmap while it is
            // being drawn.
            lock (_frameLock)
                using (var context = rendered.CreateDrawingContext())
                    context.DrawImage(_videoBitmap, new Rect(0, 0, thumbnailSize.Width, thumbnailSize.Height));
            using var output = new MemoryStream();
            rendered.Save(output);
            return output.ToArray();
        }
        finally
        {
            // Clears the shared slot only if it still holds this call's signal, so a newer
            // capture's signal is not wiped.
            Interlocked.CompareExchange(ref _posterFrame, null, signal);
        }
    }

    /// <summary>
    /// Immediately clears any previous media state while the next local proxy is created.
    /// </summary>
    public void ShowPreparingState(string? statusText = null)
    {
        // Resets every playback flag and control to an empty, disabled state and shows the loading
        // overlay. Setting _isInitialLoadInProgress makes buffering events report opening
        // progress. It does not stop the player or release media; LoadSession does that next.
        statusText ??= Localizer.Tr("VideoPreviewControl_Loading_Status");
        CancelPendingSurfaceClick();
        _positionTimer.Stop();
        _scrubDebounceTimer?.Stop();
        _isMediaOpened = false;
        _isPlaying = false;
        _isDraggingSeekBar = false;
        _isUpdatingSeekBar = false;
        _pauseAfterSeek = false;
        _isSeekInProgress = false;
        _isInitialLoadInProgress = true;
        _hasReachedEnd = false;
        _isRestartingAfterEndSeek = false;
        _pendingSeekTimeMs = null;
        _mediaLengthMs = 0;

        CompatibilityWarningText.Text = string.Empty;
        CompatibilityWarningText.IsVisible = false;

        SetPlayPauseVisual(false);
        PlayPauseButton.IsEnabled = false;
        SeekSlider.IsEnabled = false;
        SeekSlider.Maximum = 1;
        SeekSlider.Value = 0;
        TimeText.Text = "00:00 / 00:00";

        HideError();
        ShowLoading(statusText);
    }

    public void LoadSession(MediaPlaybackSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Order matters here. The session is recorded and the preparation version bumped first, so
        // parses of older media are ignored. Then the UI is reset, the old media is stopped and
        // released, and the new media is created and started. Failures show the error overlay
        // instead of throwing.
        _session = session;
        _mediaPreparationVersion++;
        var preparationVersion = _mediaPreparationVersion;
        ShowPreparingState("Connecting to local media stream...");

        try
        {
            EnsurePlayerInitialized();
        }
        catch (Exception exception)
        {
            ShowError(
                "The embedded VLC playback runtime could not be initialized.",
                exception.Message);
            return;
        }

        CompatibilityWarningText.Text = session.CompatibilityWarning ?? string.Empty;
        CompatibilityWarningText.IsVisible = !string.IsNullOrWhiteSpace(session.CompatibilityWarning);

        try
        {
            _player?.Stop();
        }
        catch
        {
            // A previous session may already be gone. Ignore and load the next session.
        }

        ReleaseMedia();

        try
        {
            var libVlc = _runtimeService!.GetLibVlc();
            var streamUri = session.StreamUri;
            _media = new VlcMedia(libVlc, streamUri);
            // The network-caching option sets a 500 ms cache for the local stream; the two clock
            // options follow the existing latency comment.
            _media.AddOption(":network-caching=500");
            // Reduce startup latency
            _media.AddOption(":clock-jitter=0");
            _media.AddOption(":clock-synchro=0");

            _player!.Media = _media;
            // Parsing runs alongside Play and is not awaited; its duration is used only if this
            // media is still current.
            _ = PrepareMediaAsync(_media, preparationVersion);
            // A false return means VLC refused to start; failures after starting arrive through
            // the EncounteredError event.
            if (!_player.Play())
                ShowError(
                    "The selected video could not be played.",
                    "The embedded VLC playback engine rejected the local media stream.");
        }
        catch (Exception exception)
        {
            ShowError(
                "The selected video could not be played.",
                BuildPlaybackFailureHint(exception.Message));
        }
    }

    /// <summary>
    /// Tears down media, player and bitmap. A later LoadSession creates a new player through
    /// EnsurePlayerInitialized, provided a runtime service was set.
    /// </summary>
    public void Shutdown()
    {
        CancelPendingSurfaceClick();
        _positionTimer.Stop();
        _scrubDebounceTimer?.Stop();

        try
        {
            _player?.Stop();
        }
        catch
        {
        }

        ReleaseMedia();
        ReleasePlayer();
        // The bitmap is detached from VideoImage before it is disposed, so the image never keeps a
        // disposed source.
        VideoImage.Source = null;
        _videoBitmap?.Dispose();
        _videoBitmap = null;
    }

    /// <summary>
    /// Unlike Shutdown, keeps the player and bitmap for reuse. It drops the media, session and seek
    /// map, resets the flags and controls, and hides both overlays.
    /// </summary>
    public void ClearSession()
    {
        CancelPendingSurfaceClick();
        _positionTimer.Stop();
        _scrubDebounceTimer?.Stop();

        try
        {
            _player?.Stop();
        }
        catch
        {
        }

        ReleaseMedia();
        _session = null;
        _seekMapTask = null;
        _seekMap = null;

        _mediaLengthMs = 0;
        _isMediaOpened = false;
        _isPlaying = false;
        _isDraggingSeekBar = false;
        _isUpdatingSeekBar = false;
        _pauseAfterSeek = false;
        _isSeekInProgress = false;
        _isInitialLoadInProgress = false;
        _hasReachedEnd = false;
        _isRestartingAfterEndSeek = false;
        _pendingSeekTimeMs = null;

        CompatibilityWarningText.Text = string.Empty;
        CompatibilityWarningText.IsVisible = false;

        SetPlayPauseVisual(false);
        PlayPauseButton.IsEnabled = false;
        SeekSlider.IsEnabled = false;
        SeekSlider.Maximum = 1;
        SeekSlider.Value = 0;
        TimeText.Text = "00:00 / 00:00";

        HideLoading();
        HideError();
    }

    /// <summary>
    /// Repeated calls do nothing; only the first runs Shutdown.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
            return;

        _isDisposed = true;
        Shutdown();
    }

    private void PlayPauseButton_Click(object? sender, RoutedEventArgs e)
    {
        TogglePlayback();
    }

    /// <summary>
    /// If the geometry resource is not found, the current icon stays, but the tooltip is still
    /// switched.
    /// </summary>
    private void SetPlayPauseVisual(bool isPlaying)
    {
        var key = isPlaying ? "IconPauseGeometry" : "IconPlayGeometry";
        if (this.TryFindResource(key, out var data) && data is Geometry geometry)
        {
            PlayPauseIcon.Data = geometry;
        }

        ToolTip.SetTip(PlayPauseButton, Localizer.Tr(isPlaying
            ? "VideoPreviewControl_Action_Pause"
            : "VideoPreviewControl_Action_Play"));
    }

    /// <summary>
    /// Only a left release that ends on the surface, or with no other element capturing the
    /// pointer, counts. The toggle is delayed by ScheduleSurfaceToggle so a double click can still
    /// cancel it.
    /// </summary>
    private void InteractionSurface_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.Pointer.Captured is not null && e.Pointer.Captured != InteractionSurface)
            return;

        if (e.InitialPressMouseButton != MouseButton.Left)
            return;

        var point = e.GetCurrentPoint(InteractionSurface);
        if (point.Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonReleased)
            return;

        // The release that ends a double click must not schedule a new single-click toggle.
        if (_suppressNextSurfaceRelease)
        {
            _suppressNextSurfaceRelease = false;
            e.Handled = true;
            return;
        }

        if (!_isMediaOpened)
            return;

        ScheduleSurfaceToggle();
        e.Handled = true;
    }

    private void InteractionSurface_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A ClickCount of 2 or more marks the second press of a double click. It cancels the
        // toggle scheduled by the first release and raises the event instead.
        if (e.ClickCount >= 2)
        {
            var point = e.GetCurrentPoint(InteractionSurface);
            if (point.Properties.IsLeftButtonPressed)
            {
                CancelPendingSurfaceClick();
                _suppressNextSurfaceRelease = true;
                SurfaceDoubleClicked?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
            }
        }
    }

    private void SeekSlider_TemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        // Attach the double click handler to the interaction surface
        InteractionSurface.AddHandler(
            InputElement.PointerPressedEvent,
            InteractionSurface_PointerPressed,
            RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Marks the slider as being dragged, which stops PositionTimer_Tick from overwriting it, and
    /// shows the target time at once. Restarting the debounce timer turns a drag into a single seek
    /// issued 180 ms after the last change.
    /// </summary>
    private void SeekSlider_ValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (_isUpdatingSeekBar)
            return;

        if (!_isMediaOpened || !SeekSlider.IsEnabled)
            return;

        _isDraggingSeekBar = true;
        UpdateTimeDisplay(TimeSpan.FromMilliseconds(Math.Max(0, SeekSlider.Value)));

        _scrubDebounceTimer?.Stop();
        _scrubDebounceTimer?.Start();
    }

    /// <summary>
    /// Stops the timer so it fires once, then seeks to the rounded slider value. _isDraggingSeekBar
    /// stays set until CompletePendingSeek runs or the seek throws.
    /// </summary>
    private void ScrubDebounce_Tick(object? sender, EventArgs e)
    {
        _scrubDebounceTimer?.Stop();
        if (_player is null || !_isMediaOpened)
        {
            _isDraggingSeekBar = false;
            return;
        }

        try
        {
            SeekToRequestedPosition((long)Math.Round(Math.Max(0, SeekSlider.Value)));
        }
        catch (Exception exception)
        {
            _isDraggingSeekBar = false;
            ShowError(
                "The selected video could not be played.",
                BuildPlaybackFailureHint(exception.Message));
        }
    }

    /// <summary>
    /// _isPlaying is flipped right away, and player events confirm it later. When playback has
    /// ended, or time is within 500 ms of the length, the player is stopped first so Play starts
    /// over from the beginning instead of sitting at the end.
    /// </summary>
    private void TogglePlayback()
    {
        if (_player is null || !_isMediaOpened)
            return;

        try
        {
            if (_isPlaying)
            {
                _player.Pause();
                _isPlaying = false;
            }
            else
            {
                if (_hasReachedEnd ||
                    (_mediaLengthMs > 0 && _player.Time >= _mediaLengthMs - EndReachedToleranceMs))
                {
                    _hasReachedEnd = false;
                    _isRestartingAfterEndSeek = false;
                    try
                    {
                        _player.Stop();
                    }
                    catch
                    {
                        // Restart below if VLC cannot stop a near-ended media item cleanly.
                    }
                }

                _player.Play();
                _isPlaying = true;
            }

            UpdateControlState();
        }
        catch (Exception exception)
        {
            ShowError(
                "The selected video could not be played.",
                BuildPlaybackFailureHint(exception.Message));
        }
    }

    private void ScheduleSurfaceToggle()
    {
        // Replaces any earlier pending toggle, so only the most recent single click can fire.
        CancelPendingSurfaceClick();
        var cts = new CancellationTokenSource();
        _surfaceClickCts = cts;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(DoubleClickDelayMs, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            if (cts.IsCancellationRequested)
                return;

            // Cancellation is checked again on the UI thread, because a double click may cancel
            // after the delay ends but before this callback runs.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!cts.IsCancellationRequested && _isMediaOpened)
                {
                    TogglePlayback();
                }
            }, DispatcherPriority.Background);
        });
    }

    private void CancelPendingSurfaceClick()
    {
        // The exchange hands each source to exactly one caller, so it is cancelled and disposed
        // once even if this method runs twice.
        var cts = Interlocked.Exchange(ref _surfaceClickCts, null);
        if (cts is null)
            return;

        try
        {
            cts.Cancel();
        }
        catch
        {
        }
        finally
        {
            cts.Dispose();
        }
    }

    /// <summary>
    /// Picks up length changes the events may have missed. The slider value is capped at its
    /// maximum because time can run past a stale length.
    /// </summary>
    private void PositionTimer_Tick(object? sender, EventArgs e)
    {
        if (_player is null || !_isMediaOpened)
            return;

        var positionMs = Math.Max(0, _player.Time);
        var lengthMs = Math.Max(0, _player.Length);
        if (lengthMs > 0 && lengthMs != _mediaLengthMs)
        {
            _mediaLengthMs = lengthMs;
            UpdateControlState();
        }

        if (!_isDraggingSeekBar)
        {
            _isUpdatingSeekBar = true;
            try
            {
                SeekSlider.Value = Math.Min(positionMs, SeekSlider.Maximum);
            }
            finally
            {
                _isUpdatingSeekBar = false;
            }
            UpdateTimeDisplay(TimeSpan.FromMilliseconds(positionMs));
        }
    }

    /// <summary>
    /// Parsing is limited to 3000 ms. The result is checked once on the parse continuation and
    /// again on the UI thread, since another LoadSession may happen in between. A zero or negative
    /// duration leaves the length to LengthChanged or polling.
    /// </summary>
    private async Task PrepareMediaAsync(VlcMedia media, int version)
    {
        try
        {
            // Metadata is useful, but poster generation and playback should not wait indefinitely.
            await media.Parse(MediaParseOptions.ParseNetwork, timeout: 3000);
        }
        catch
        {
            // VLC may still play media whose metadata cannot be fully parsed up front.
        }

        if (!ReferenceEquals(media, _media) || version != _mediaPreparationVersion)
            return;

        var durationMs = Math.Max(0, media.Duration);
        if (durationMs <= 0)
            return;

        _ = Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (!ReferenceEquals(media, _media) || version != _mediaPreparationVersion)
                return;

            _mediaLengthMs = durationMs;
            UpdateControlState();
            UpdateTimeDisplay(TimeSpan.Zero);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// The version is checked after the await and again on the UI thread, where _seekMap is
    /// written. A faulted or cancelled task leaves no map, so seeks go to VLC unsnapped.
    /// </summary>
    private async Task ObserveSeekMapAsync(Task<VideoSeekMap> seekMapTask, int version)
    {
        VideoSeekMap seekMap;
        try
        {
            seekMap = await seekMapTask.ConfigureAwait(false);
        }
        catch
        {
            return;
        }

        if (version != _seekMapVersion || _isDisposed)
            return;

        _ = Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (version == _seekMapVersion && !_isDisposed)
                _seekMap = seekMap;
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Applies a user seek only after bounding and optional sync-frame snapping. Sparse source
    /// seek maps are opportunistic hints; failure or absence intentionally falls back to VLC.
    /// </summary>
    private void SeekToRequestedPosition(long requestedPositionMs)
    {
        // Clamps the request to the known length, snaps it and bumps the seek version. It then
        // records the pending target and whether to pause afterwards, and shows the loading
        // overlay. For a 60000 ms media, a 75000 ms request becomes 60000 before snapping.
        if (_player is null)
            return;

        var durationMs = Math.Max(0, _mediaLengthMs);
        var targetPositionMs = requestedPositionMs;
        if (durationMs > 0)
            targetPositionMs = Math.Min(targetPositionMs, durationMs);

        targetPositionMs = SnapToSyncFrame(targetPositionMs, durationMs);

        var seekOperationVersion = Interlocked.Increment(ref _seekOperationVersion);
        _pendingSeekTimeMs = targetPositionMs;
        _isSeekInProgress = true;
        // The seek is carried out while playing; when the media was paused, CompletePendingSeek
        // pauses it again.
        _pauseAfterSeek = !_isPlaying;
        Serilog.Log.Information("[VIDEO] Seek requested. TargetMs={TargetMs}; DurationMs={DurationMs}; IsPlaying={IsPlaying}", targetPositionMs, durationMs, _isPlaying);
        ShowLoading("Seeking video...");

        // At or near the end, playback is restarted instead of seeking directly. Because
        // _isRestartingAfterEndSeek is set, Player_Stopped keeps the pending target, and
        // Player_Playing applies it once playback resumes.
        if (_hasReachedEnd ||
            (durationMs > 0 && _player.Time >= durationMs - EndReachedToleranceMs))
        {
            RestartPlaybackAfterEndReached();
            ScheduleSeekCompletionWatchdog(seekOperationVersion);

            _isUpdatingSeekBar = true;
            try
            {
                SeekSlider.Value = targetPositionMs;
            }
            finally
            {
                _isUpdatingSeekBar = false;
            }

            UpdateTimeDisplay(TimeSpan.FromMilliseconds(targetPositionMs));
            return;
        }

        // Unpauses so the seek lands while decoding runs; if SetPause throws, Play is used
        // instead.
        if (!_player.IsPlaying)
        {
            try
            {
                _player.SetPause(false);
            }
            catch
            {
                _player.Play();
            }
        }

        ApplyPendingSeek(targetPositionMs, durationMs);

        _isUpdatingSeekBar = true;
        try
        {
            SeekSlider.Value = targetPositionMs;
        }
        finally
        {
            _isUpdatingSeekBar = false;
        }

        UpdateTimeDisplay(TimeSpan.FromMilliseconds(targetPositionMs));
        ScheduleSeekCompletionWatchdog(seekOperationVersion);
    }

    private void RestartPlaybackAfterEndReached()
    {
        if (_player is null)
            return;

        _hasReachedEnd = false;
        // Set before Stop so the resulting Stopped event keeps the seek state. It is cleared again
        // only when both Play and SetPause fail.
        _isRestartingAfterEndSeek = true;

        try
        {
            _player.Stop();
        }
        catch
        {
            // Restarting below can still recover some engine states where Stop is already complete.
        }

        try
        {
            _player.Play();
        }
        catch
        {
            try
            {
                _player.SetPause(false);
            }
            catch
            {
                _isRestartingAfterEndSeek = false;
            }
        }
    }

    private long SnapToSyncFrame(long requestedPositionMs, long durationMs)
    {
        // Takes a seek-map task that has already finished but whose UI-thread assignment has not
        // run yet.
        if (_seekMap is null &&
            _seekMapTask is { IsCompletedSuccessfully: true, Result: { } seekMap })
            _seekMap = seekMap;

        // Without sync frames, the request is returned unchanged; a snapped value is clamped to
        // the range from zero to the duration.
        if (_seekMap is not { HasSyncFrames: true })
            return requestedPositionMs;

        var snappedPositionMs = _seekMap.SnapToSyncFrame(requestedPositionMs);
        if (durationMs > 0)
            snappedPositionMs = Math.Min(snappedPositionMs, durationMs);

        return Math.Max(0, snappedPositionMs);
    }

    private void ApplyPendingSeek(long targetPositionMs, long durationMs)
    {
        if (_player is null)
            return;

        // With a known length, the seek uses a normalized position: 30000 of 60000 ms gives 0.5,
        // and 60000 of 60000 is clamped to 0.9995. With an unknown length, it falls back to a
        // time-based SeekTo.
        if (durationMs > 0)
        {
            // Keep the derived float just below 1 so a requested end-of-media position does not
            // trigger VLC's end transition before the final frame can be displayed/stabilized.
            _player.Position = (float)Math.Clamp(
                (double)targetPositionMs / durationMs,
                0,
                0.9995);
            return;
        }

        _player.SeekTo(TimeSpan.FromMilliseconds(targetPositionMs));
    }

    /// <summary>
    /// Clears the seek state, dragging flag and loading overlay, and pauses again if the media was
    /// paused before the seek. The final reset only runs when the flag is already false.
    /// </summary>
    private void CompletePendingSeek()
    {
        var completedTargetMs = _pendingSeekTimeMs;
        _pendingSeekTimeMs = null;
        _isSeekInProgress = false;
        _isDraggingSeekBar = false;
        HideLoading();
        Serilog.Log.Information("[VIDEO] Seek completed. TargetMs={TargetMs}; PlayerTimeMs={PlayerTimeMs}", completedTargetMs, _player?.Time);

        if (_pauseAfterSeek)
        {
            _pauseAfterSeek = false;
            try
            {
                _player?.SetPause(true);
            }
            catch
            {
                // VLC may ignore SetPause during some transition states.
            }

            return;
        }

        _pauseAfterSeek = false;
    }

    /// <summary>
    /// Returns false when no seek is pending. A time within 1500 ms passes; otherwise, if a
    /// position is given and the length is known, the normalized distance decides. Example: a 30000
    /// ms target in 100000 ms gives 0.3, so a position of 0.315 passes.
    /// </summary>
    private bool IsPendingSeekSatisfied(long timeMs, float? position = null)
    {
        if (!_pendingSeekTimeMs.HasValue)
            return false;

        if (Math.Abs(timeMs - _pendingSeekTimeMs.Value) <= SeekCompletionToleranceMs)
            return true;

        if (!position.HasValue || _mediaLengthMs <= 0)
            return false;

        var targetPosition = (float)Math.Clamp(
            (double)_pendingSeekTimeMs.Value / _mediaLengthMs,
            0,
            1);

        // A landed keyframe can remain within ~2% of the requested normalized position while
        // still missing the exact timestamp. This prevents Play/Pause from becoming no-ops.
        return Math.Abs(position.Value - targetPosition) <= SeekCompletionToleranceRatio;
    }

    /// <summary>
    /// Two seconds after a seek, on the UI thread, a seek that is still the latest, still pending
    /// and not yet satisfied is accepted wherever the player stands. The slider moves to the
    /// current time and CompletePendingSeek clears the overlay and dragging state.
    /// </summary>
    private void ScheduleSeekCompletionWatchdog(int seekOperationVersion)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(2000).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            if (_isDisposed)
                return;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_isDisposed ||
                    seekOperationVersion != _seekOperationVersion ||
                    !_pendingSeekTimeMs.HasValue)
                {
                    return;
                }

                // With no player, time is -1 and clamps to 0.
                var currentTimeMs = Math.Max(0, _player?.Time ?? -1);
                if (IsPendingSeekSatisfied(currentTimeMs, _player?.Position))
                    return;

                Serilog.Log.Warning(
                    "[VIDEO] Seek watchdog recovered stalled seek. TargetMs={TargetMs}; PlayerTimeMs={PlayerTimeMs}",
                    _pendingSeekTimeMs,
                    currentTimeMs);

                _isUpdatingSeekBar = true;
                try
                {
                    SeekSlider.Value = Math.Min(Math.Max(0L, currentTimeMs), SeekSlider.Maximum);
                }
                finally
                {
                    _isUpdatingSeekBar = false;
                }

                UpdateTimeDisplay(TimeSpan.FromMilliseconds(Math.Max(0L, currentTimeMs)));
                CompletePendingSeek();
            }, DispatcherPriority.Background);
        });
    }

    private void Player_Opening(object? sender, EventArgs e)
    {
        // VLC raises these events on its own threads, so each handler posts to the UI thread
        // before touching fields or controls.
        Dispatcher.UIThread.Post(() =>
        {
            _isInitialLoadInProgress = true;
            ShowLoading("Opening video with embedded VLC runtime...");
        }, DispatcherPriority.Background);
    }

    private void Player_Buffering(object? sender, MediaPlayerBufferingEventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // While opening or seeking, shows the buffer percentage; otherwise the overlay is
            // hidden once buffering reaches 100.
            if (_isInitialLoadInProgress || !_isMediaOpened)
            {
                ShowLoading($"Opening video... {e.Cache:0}%");
            }
            else if (_isSeekInProgress)
            {
                ShowLoading($"Seeking video... {e.Cache:0}%");
            }
            else if (e.Cache >= 100)
            {
                HideLoading();
            }
        }, DispatcherPriority.Background);
    }

    private void Player_Playing(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Marks the media as opened, which enables the controls and position polling. A
            // pending seek, such as one from an end restart, is applied now that the player runs;
            // the loading overlay stays until the seek completes.
            _isMediaOpened = true;
            _isPlaying = true;
            _isInitialLoadInProgress = false;
            _hasReachedEnd = false;
            _isRestartingAfterEndSeek = false;
            HideError();
            _positionTimer.Start();
            UpdateControlState();

            if (_pendingSeekTimeMs.HasValue)
            {
                ApplyPendingSeek(
                    _pendingSeekTimeMs.Value,
                    Math.Max(0, _mediaLengthMs));
            }
            else
            {
                HideLoading();
            }
        }, DispatcherPriority.Background);
    }

    private void Player_Paused(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _isPlaying = false;
            // The overlay stays while a seek is pending, since CompletePendingSeek itself issues
            // this pause.
            if (!_pendingSeekTimeMs.HasValue)
                HideLoading();
            UpdateControlState();
        }, DispatcherPriority.Background);
    }

    private void Player_Stopped(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _isPlaying = false;
            _isInitialLoadInProgress = false;
            _hasReachedEnd = false;
            // During an end restart the seek state survives; any other stop drops a pending seek.
            if (!_isRestartingAfterEndSeek)
            {
                _isSeekInProgress = false;
                _pauseAfterSeek = false;
                _pendingSeekTimeMs = null;
                HideLoading();
            }
            UpdateControlState();
        }, DispatcherPriority.Background);
    }

    private void Player_EndReached(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Clears the seek state, stops polling and pins the slider and time to the full
            // length. _hasReachedEnd makes the next Play or seek restart the media.
            _isPlaying = false;
            _isInitialLoadInProgress = false;
            _hasReachedEnd = true;
            _pauseAfterSeek = false;
            _isSeekInProgress = false;
            _pendingSeekTimeMs = null;
            _positionTimer.Stop();
            HideLoading();

            _isUpdatingSeekBar = true;
            try
            {
                SeekSlider.Value = SeekSlider.Maximum;
            }
            finally
            {
                _isUpdatingSeekBar = false;
            }

            UpdateTimeDisplay(GetNaturalDuration());
            UpdateControlState();
        }, DispatcherPriority.Background);
    }

    private void Player_EncounteredError(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _positionTimer.Stop();
            // Marking the media as not opened disables the controls and makes surface clicks and
            // timer ticks return early.
            _isMediaOpened = false;
            _isPlaying = false;
            _isInitialLoadInProgress = false;
            _hasReachedEnd = false;
            _pauseAfterSeek = false;
            _isSeekInProgress = false;
            _pendingSeekTimeMs = null;
            UpdateControlState();
            ShowError(
                "The selected video could not be played.",
                BuildPlaybackFailureHint(null));
        }, DispatcherPriority.Background);
    }

    private void Player_LengthChanged(object? sender, MediaPlayerLengthChangedEventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _mediaLengthMs = Math.Max(0, e.Length);
            UpdateControlState();
        }, DispatcherPriority.Background);
    }

    private void Player_TimeChanged(object? sender, MediaPlayerTimeChangedEventArgs e)
    {
        // The early return on the VLC thread avoids posting on every time tick when no seek is
        // pending. IsPendingSeekSatisfied checks again on the UI thread, since the seek may have
        // completed before the post runs.
        if (!_pendingSeekTimeMs.HasValue)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            if (IsPendingSeekSatisfied(e.Time))
                CompletePendingSeek();
        }, DispatcherPriority.Background);
    }

    private void Player_PositionChanged(object? sender, MediaPlayerPositionChangedEventArgs e)
    {
        if (!_pendingSeekTimeMs.HasValue)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            // Unlike TimeChanged, this passes the normalized position too, so the ratio tolerance
            // can complete a seek.
            if (IsPendingSeekSatisfied(_player?.Time ?? -1L, e.Position))
                CompletePendingSeek();
        }, DispatcherPriority.Background);
    }

    private void EnsurePlayerInitialized()
    {
        if (_player is not null)
            return;

        if (_runtimeService is null)
            throw new InvalidOperationException("VideoPreviewControl was not initialized with a VLC runtime service.");

        // Created once and kept until ReleasePlayer. VLC key and mouse handling is disabled, and
        // the video callbacks make VLC decode into this control's buffer.
        _player = _runtimeService.CreateMediaPlayer();
        _player.EnableKeyInput = false;
        _player.EnableMouseInput = false;
        _player.Opening += Player_Opening;
        _player.Buffering += Player_Buffering;
        _player.Playing += Player_Playing;
        _player.Paused += Player_Paused;
        _player.Stopped += Player_Stopped;
        _player.EndReached += Player_EndReached;
        _player.EncounteredError += Player_EncounteredError;
        _player.LengthChanged += Player_LengthChanged;
        _player.PositionChanged += Player_PositionChanged;
        _player.TimeChanged += Player_TimeChanged;

        // --- Manual video frame rendering setup ---
        _videoFormatCb = OnVideoFormat;
        _videoCleanupCb = OnVideoCleanup;
        _videoLockCb = OnVideoLock;
        _videoUnlockCb = OnVideoUnlock;
        _videoDisplayCb = OnVideoDisplay;

        // The format callbacks set the frame size and buffer, and the lock, unlock and display
        // callbacks then run for each decoded frame.
        _player.SetVideoFormatCallbacks(_videoFormatCb, _videoCleanupCb);
        _player.SetVideoCallbacks(_videoLockCb, _videoUnlockCb, _videoDisplayCb);
    }

    private void ReleaseMedia()
    {
        _media?.Dispose();
        _media = null;
    }

    private void ReleasePlayer()
    {
        if (_player is null)
            return;

        // Handlers are detached before disposal so no late events reach the control. The frame
        // buffer is freed under the lock after the player is gone.
        _player.Opening -= Player_Opening;
        _player.Buffering -= Player_Buffering;
        _player.Playing -= Player_Playing;
        _player.Paused -= Player_Paused;
        _player.Stopped -= Player_Stopped;
        _player.EndReached -= Player_EndReached;
        _player.EncounteredError -= Player_EncounteredError;
        _player.LengthChanged -= Player_LengthChanged;
        _player.PositionChanged -= Player_PositionChanged;
        _player.TimeChanged -= Player_TimeChanged;
        _player.Dispose();
        _player = null;

        _videoFormatCb = null;
        _videoCleanupCb = null;
        _videoLockCb = null;
        _videoUnlockCb = null;
        _videoDisplayCb = null;

        lock (_frameLock)
        {
            FreeFrameBuffer();
        }
    }

    /// <summary>
    /// VLC calls this on its thread when the source format is known. It requests RV32 at 4 bytes
    /// per pixel, turns zero dimensions into 1 and scales down to fit 1920 while keeping the aspect
    /// ratio. Example: 3840x2160 scales by 0.5 to 1920x1080, with a 7680-byte pitch and an
    /// 8294400-byte buffer.
    /// </summary>
    private uint OnVideoFormat(ref IntPtr opaque, IntPtr chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        var w = width == 0 ? 1u : width;
        var h = height == 0 ? 1u : height;

        if (w > MaxVideoDimension || h > MaxVideoDimension)
        {
            var scale = Math.Min((double)MaxVideoDimension / w, (double)MaxVideoDimension / h);
            w = Math.Max(1u, (uint)Math.Round(w * scale));
            h = Math.Max(1u, (uint)Math.Round(h * scale));
        }

        var pitch = w * 4u;

        WriteChroma(chroma, "RV32");

        width = w;
        height = h;
        pitches = pitch;
        lines = h;

        // The old buffer is freed and the new size fields set under one lock, so the lock and
        // display callbacks never see a half-updated buffer.
        lock (_frameLock)
        {
            FreeFrameBuffer();

            _videoWidth = (int)w;
            _videoHeight = (int)h;
            _videoStride = (int)pitch;
            _frameBufferSize = (int)(pitch * h);
            _frameBuffer = Marshal.AllocHGlobal(_frameBufferSize);
        }

        // The bitmap must be built on the UI thread. Until its size matches, OnVideoDisplay skips
        // frames through its size check.
        Dispatcher.UIThread.Post(() =>
        {
            EnsureVideoBitmap((int)w, (int)h);
        }, DispatcherPriority.Background);

        // A non-zero return tells VLC the format and buffer were accepted.
        return 1;
    }

    private void OnVideoCleanup(ref IntPtr opaque)
    {
        lock (_frameLock)
        {
            FreeFrameBuffer();
        }
    }

    private IntPtr OnVideoLock(IntPtr opaque, IntPtr planes)
    {
        lock (_frameLock)
        {
            // Gives VLC the single buffer as the only plane, writing its pointer into the planes
            // array.
            Marshal.WriteIntPtr(planes, _frameBuffer);
            return _frameBuffer;
        }
    }

    private void OnVideoUnlock(IntPtr opaque, IntPtr picture, IntPtr planes)
    {
        // No operation required
    }

    /// <summary>
    /// Copies the decoded frame into the bitmap row by row, since the bitmap's RowBytes may differ
    /// from the VLC pitch. Each row copies the smaller of the two strides. Frames are skipped while
    /// the buffer is missing or the bitmap size differs.
    /// </summary>
    private unsafe void OnVideoDisplay(IntPtr opaque, IntPtr picture)
    {
        var bitmap = _videoBitmap;
        if (bitmap is null)
            return;

        lock (_frameLock)
        {
            if (_frameBuffer == IntPtr.Zero || _frameBufferSize <= 0)
                return;

            try
            {
                using var lockedFramebuffer = bitmap.Lock();
                if (lockedFramebuffer.Size.Width != _videoWidth || lockedFramebuffer.Size.Height != _videoHeight)
                    return;

                var srcStride = _videoStride;
                var dstStride = lockedFramebuffer.RowBytes;
                var copyBytes = Math.Min(srcStride, dstStride);

                var srcPtr = (byte*)_frameBuffer;
                var dstPtr = (byte*)lockedFramebuffer.Address;

                for (var y = 0; y < _videoHeight; y++)
                {
                    Buffer.MemoryCopy(
                        srcPtr + ((long)y * srcStride),
                        dstPtr + ((long)y * dstStride),
                        dstStride,
                        copyBytes);
                }
            }
            catch
            {
                // Failed to lock or write framebuffer, silently ignore to prevent crashing VLC background threads
                return;
            }
        }

        // Signalled only after a successful copy, so a waiting poster capture finds the bitmap
        // filled. The repaint is posted at Render priority.
        Volatile.Read(ref _posterFrame)?.TrySetResult();
        Dispatcher.UIThread.Post(() =>
        {
            VideoImage.InvalidateVisual();
        }, DispatcherPriority.Render);
    }

    private static void WriteChroma(IntPtr chroma, string fourCc)
    {
        for (var i = 0; i < 4; i++)
        {
            // VLC's chroma field holds four bytes; shorter codes are padded with zero bytes.
            Marshal.WriteByte(chroma, i, i < fourCc.Length ? (byte)fourCc[i] : (byte)0);
        }
    }

    private void EnsureVideoBitmap(int width, int height)
    {
        // Keeps the bitmap when the size is unchanged. Otherwise VideoImage is switched to the new
        // bitmap before the old one is disposed.
        if (_videoBitmap is not null && _videoBitmap.PixelSize.Width == width && _videoBitmap.PixelSize.Height == height)
            return;

        var previousBitmap = _videoBitmap;
        _videoBitmap = new WriteableBitmap(
            new PixelSize(width, height),
            new Vector(96, 96),
            PixelFormat.Bgra8888,
            AlphaFormat.Opaque);

        VideoImage.Source = _videoBitmap;
        previousBitmap?.Dispose();
    }

    /// <summary>
    /// All shown callers hold _frameLock. A zero pointer is skipped, and the size reset to 0 makes
    /// OnVideoDisplay skip frames until a new buffer exists.
    /// </summary>
    private void FreeFrameBuffer()
    {
        if (_frameBuffer != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_frameBuffer);
            _frameBuffer = IntPtr.Zero;
        }
        _frameBufferSize = 0;
    }

    private void UpdateControlState()
    {
        var duration = GetNaturalDuration();
        var hasDuration = duration > TimeSpan.Zero;
        var isSeekable = _player?.IsSeekable == true;

        PlayPauseButton.IsEnabled = _isMediaOpened;
        SetPlayPauseVisual(_isPlaying);

        // Seeking requires opened media, a known length and VLC reporting the media as seekable.
        // The maximum is the length in ms, or 1 when unknown.
        SeekSlider.IsEnabled = _isMediaOpened && hasDuration && isSeekable;
        SeekSlider.Maximum = hasDuration ? duration.TotalMilliseconds : 1;
    }

    private void UpdateTimeDisplay(TimeSpan position)
    {
        var duration = GetNaturalDuration();
        // Position is clamped to the range from zero to the duration; an unknown duration shows as
        // 00:00.
        var normalizedPosition = position < TimeSpan.Zero ? TimeSpan.Zero : position;
        if (duration > TimeSpan.Zero && normalizedPosition > duration)
            normalizedPosition = duration;

        TimeText.Text = $"{FormatTime(normalizedPosition)} / {FormatTime(duration)}";
    }

    private TimeSpan GetNaturalDuration()
    {
        if (_mediaLengthMs > 0)
            return TimeSpan.FromMilliseconds(_mediaLengthMs);

        return TimeSpan.Zero;
    }

    private void ShowLoading(string statusText)
    {
        LoadingStatusText.Text = statusText;
        LoadingOverlay.IsVisible = true;
    }

    private void HideLoading()
    {
        LoadingOverlay.IsVisible = false;
    }

    private void ShowError(string message, string hint)
    {
        HideLoading();
        ErrorMessageText.Text = message;
        ErrorHintText.Text = hint;
        ErrorOverlay.IsVisible = true;
    }

    private void HideError()
    {
        ErrorOverlay.IsVisible = false;
    }

    private string BuildPlaybackFailureHint(string? playerError)
    {
        const string genericHint =
            "The embedded VLC playback engine could not decode this stream. " +
            "The file may be damaged or use an unsupported feature.";

        // The session's compatibility warning, when present, replaces the generic text, and any
        // player message is appended after it.
        if (string.IsNullOrWhiteSpace(playerError))
            return _session?.CompatibilityWarning ?? genericHint;

        return $"{_session?.CompatibilityWarning ?? genericHint} Player details: {playerError}";
    }

    private static string FormatTime(TimeSpan value)
    {
        if (value <= TimeSpan.Zero)
            return "00:00";

        // Switches to hh:mm:ss at one hour or more: 3725 s shows 01:02:05, while 125 s shows
        // 02:05.
        return value.TotalHours >= 1
            ? value.ToString(@"hh\:mm\:ss")
            : value.ToString(@"mm\:ss");
    }
}
