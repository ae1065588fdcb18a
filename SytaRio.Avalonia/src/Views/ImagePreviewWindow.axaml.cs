/*
 * Drives a preview window that shows one item from a list of images and videos, with an optional
 * filmstrip. Pointer, wheel and key input either change the selection or switch between
 * fit-to-window and actual-size display; a single click switches after a short delay, and a double
 * click closes the window. Each SelectedImage change from the view model raises
 * SelectedImageChanged and scrolls the filmstrip. It then either starts an asynchronous video load
 * or tears the video down and returns to fit mode. StopPreview runs once on close and unhooks
 * handlers, cancels pending work and disposes the video control and view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Core.Video;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace SytaRio.App.Avalonia.Views
{
    public partial class ImagePreviewWindow : Window
    {
        /// <summary>
        /// These services come from App.Services when the window is constructed, so each one is
        /// null if there is no container or nothing is registered; LoadVideoAsync checks all four
        /// before it opens a video.
        /// </summary>
        private readonly IVideoPlaybackService? _videoPlaybackService = App.Services?.GetService<IVideoPlaybackService>();
        private readonly IMediaFileResolver? _mediaFileResolver = App.Services?.GetService<IMediaFileResolver>();
        private readonly IVideoSeekMapService? _videoSeekMapService = App.Services?.GetService<IVideoSeekMapService>();
        private readonly LibVlcRuntimeService? _libVlcRuntimeService = App.Services?.GetService<LibVlcRuntimeService>();
        /// <summary>
        /// This is the session currently handed to VideoPreview. Its PlaybackToken is revoked
        /// through the resolver whenever it is replaced, deactivated or stopped.
        /// </summary>
        private MediaPlaybackSession? _activeVideoSession;
        /// <summary>
        /// A new source is created on each LoadVideoAsync call, and the previous one is cancelled
        /// then, so an older open that is still awaiting is abandoned when a newer selection
        /// arrives.
        /// </summary>
        private System.Threading.CancellationTokenSource? _videoLoadCts;
        private bool _videoInitialized;
        /// <summary>
        /// A press must move more than this many pixels on either axis, in PreviewScroll
        /// coordinates, before it counts as a pan rather than a click.
        /// </summary>
        private const double DragThreshold = 4;
        private const int WheelNavDebounceMs = 140;
        /// <summary>
        /// A second plain click released within this many milliseconds of the first closes the
        /// window. The 320 ms toggle delay is longer, so the second click cancels the pending
        /// toggle before it fires.
        /// </summary>
        private const int DoubleClickIntervalMs = 300;
        private const int ClickToggleDebounceMs = 320;
        private bool _isActualSize;
        private bool _isPointerDown;
        private bool _hasDragged;
        private Point _dragStartPoint;
        private Vector _dragStartOffset;
        /// <summary>
        /// Both values are Environment.TickCount64 readings. A _lastClickTick of 0 means no first
        /// click is waiting for a partner.
        /// </summary>
        private long _lastWheelNavTick;
        private long _lastClickTick;
        private DispatcherTimer? _clickToggleTimer;

        public ImagePreviewWindow()
            : this(new ImagePreviewWindowViewModel())
        {
        }

        public ImagePreviewWindow(ImagePreviewWindowViewModel viewModel)
        {
            InitializeComponent();
            WindowChromeBehavior.Attach(this);
            DataContext = viewModel;
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            // The view model calls back through this to learn which filmstrip indices are
            // currently realized.
            viewModel.FilmstripViewportProvider = GetFilmstripViewport;
            VideoPreview.SurfaceDoubleClicked += VideoPreview_SurfaceDoubleClicked;
            // StopPreview is guarded by previewStopped, so a second call does nothing.
            Closed += (_, _) => StopPreview();
        }

        public event EventHandler<ImageFileItem>? SelectedImageChanged;

        /// <summary>
        /// Nothing happens if DataContext is not an ImagePreviewWindowViewModel.
        /// </summary>
        public async Task ShowImagesAsync(IReadOnlyList<ImageFileItem> images, ImageFileItem selectedImage, bool allowFilmstrip = true)
        {
            if (DataContext is ImagePreviewWindowViewModel viewModel)
            {
                await viewModel.InitializeAsync(images, selectedImage, allowFilmstrip);
            }
        }

        /// <summary>
        /// Returns the lowest and highest index among the realized filmstrip containers and skips
        /// negative indices. With containers at 5, 3 and 7 the result is (3, 7). With none, first
        /// stays int.MaxValue and last stays int.MinValue, so last &lt; first and the result is
        /// null.
        /// </summary>
        private (int First, int Last)? GetFilmstripViewport()
        {
            int first = int.MaxValue;
            int last = int.MinValue;
            foreach (var container in FilmstripList.GetRealizedContainers())
            {
                int index = FilmstripList.IndexFromContainer(container);
                if (index < 0)
                {
                    continue;
                }

                if (index < first)
                {
                    first = index;
                }

                if (index > last)
                {
                    last = index;
                }
            }

            return last < first ? null : (first, last);
        }

        private void FilmstripList_ContainerPrepared(object? sender, ContainerPreparedEventArgs e)
        {
            if (DataContext is ImagePreviewWindowViewModel viewModel)
            {
                viewModel.OnFilmstripContainerRealized(e.Index);
            }
        }

        private void FilmstripList_ContainerClearing(object? sender, ContainerClearingEventArgs e)
        {
            if (DataContext is ImagePreviewWindowViewModel viewModel)
            {
                viewModel.OnFilmstripContainerRecycled(FilmstripList.IndexFromContainer(e.Container));
            }
        }

        private void FilmstripList_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            if (DataContext is ImagePreviewWindowViewModel viewModel)
            {
                // Wheel down (negative Delta.Y) moves to the next item and wheel up to the
                // previous one. Unlike the preview wheel handler, there is no debounce here.
                viewModel.SelectAdjacentImage(e.Delta.Y < 0 ? 1 : -1);
                e.Handled = true;
            }
        }

        private void MinimizeButton_Click(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeRestoreButton_Click(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void CloseWindowButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        private void Preview_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(PreviewScroll).Properties.IsLeftButtonPressed)
            {
                return;
            }

            // Start point and start offset are kept so that panning is computed from the press
            // position, not accumulated move by move.
            _isPointerDown = true;
            _hasDragged = false;
            _dragStartPoint = e.GetPosition(PreviewScroll);
            _dragStartOffset = PreviewScroll.Offset;

            if (_isActualSize)
            {
                // The pointer is captured only in actual-size mode, where panning exists, so moves
                // still arrive when the cursor leaves the scroll viewer.
                e.Pointer.Capture(PreviewScroll);
            }
        }

        private void Preview_PointerMoved(object? sender, PointerEventArgs e)
        {
            if (!_isPointerDown || !_isActualSize)
            {
                return;
            }

            var pos = e.GetPosition(PreviewScroll);
            var delta = pos - _dragStartPoint;

            // Once the threshold is crossed, _hasDragged stays true until the next press, so the
            // release is treated as a drag even if the pointer returns near the start.
            if (!_hasDragged)
            {
                if (Math.Abs(delta.X) > DragThreshold || Math.Abs(delta.Y) > DragThreshold)
                {
                    _hasDragged = true;
                }
            }

            if (_hasDragged)
            {
                var extent = PreviewScroll.Extent;
                var viewport = PreviewScroll.Viewport;
                var maxX = Math.Max(0, extent.Width - viewport.Width);
                var maxY = Math.Max(0, extent.Height - viewport.Height);

                // The offset moves opposite to the pointer so the content follows the cursor,
                // clamped to [0, extent - viewport]. Example: start offset (100, 50), pointer
                // delta (+30, -20), extent 2000×1500, viewport 800×600 gives (70, 70).
                var newX = Math.Clamp(_dragStartOffset.X - delta.X, 0, maxX);
                var newY = Math.Clamp(_dragStartOffset.Y - delta.Y, 0, maxY);
                PreviewScroll.Offset = new Vector(newX, newY);
            }
        }

        private void Preview_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            var wasPressed = _isPointerDown;
            var wasDragged = _hasDragged;
            _isPointerDown = false;

            if (_isActualSize)
            {
                e.Pointer.Capture(null);
            }

            // A release with no matching press, or one that ended a drag, clears the click
            // history, so a pan can never become half of a double click.
            if (!wasPressed || wasDragged)
            {
                _lastClickTick = 0;
                return;
            }

            var now = Environment.TickCount64;
            // Example: first release at tick 10000, second at 10250, so 250 ≤ 300 closes the
            // window. The pending toggle is cancelled first, so the mode does not flip while
            // closing.
            if (_lastClickTick != 0 && now - _lastClickTick <= DoubleClickIntervalMs)
            {
                _lastClickTick = 0;
                CancelClickToggle();
                e.Handled = true;
                MainWindow.PreviewMouseCloseTick = Environment.TickCount64;
                Close();
                return;
            }

            // Otherwise this release becomes the first click of a possible double click, and the
            // mode toggle waits for the debounce delay.
            _lastClickTick = now;
            ScheduleClickToggle();
        }

        private void Preview_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            if (DataContext is not ImagePreviewWindowViewModel viewModel)
            {
                return;
            }

            // In actual-size mode a plain wheel is left unhandled here. Ctrl+wheel pans
            // horizontally by at least 48 px or 10% of the viewport width. Example: viewport 1000
            // gives step 100, and Delta.Y of -1 moves offset X right by 100, clamped to the
            // scrollable range.
            if (_isActualSize)
            {
                if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
                {
                    var extent = PreviewScroll.Extent;
                    var viewport = PreviewScroll.Viewport;
                    var offset = PreviewScroll.Offset;
                    var step = Math.Max(48, viewport.Width * 0.1);
                    var newX = Math.Clamp(offset.X - e.Delta.Y * step, 0, Math.Max(0, extent.Width - viewport.Width));
                    PreviewScroll.Offset = new Vector(newX, offset.Y);
                    e.Handled = true;
                }

                return;
            }

            // In fit mode the wheel changes the selection at most once per 140 ms. Events inside
            // that window are still marked handled, so they are swallowed.
            var now = Environment.TickCount64;
            if (now - _lastWheelNavTick >= WheelNavDebounceMs)
            {
                _lastWheelNavTick = now;
                viewModel.SelectAdjacentImage(e.Delta.Y < 0 ? 1 : -1);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Each call discards any previous timer and starts a fresh one, so only the most recent
        /// single click can fire a toggle.
        /// </summary>
        private void ScheduleClickToggle()
        {
            CancelClickToggle();
            _clickToggleTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(ClickToggleDebounceMs)
            };

            _clickToggleTimer.Tick += ClickToggleTimer_Tick;
            _clickToggleTimer.Start();
        }

        /// <summary>
        /// A null _clickToggleTimer afterwards means no toggle is pending.
        /// </summary>
        private void CancelClickToggle()
        {
            if (_clickToggleTimer is null)
            {
                return;
            }

            _clickToggleTimer.Stop();
            _clickToggleTimer.Tick -= ClickToggleTimer_Tick;
            _clickToggleTimer = null;
        }

        private void ClickToggleTimer_Tick(object? sender, EventArgs e)
        {
            // The timer is one-shot: it is torn down before the mode flips.
            CancelClickToggle();

            if (_isActualSize)
            {
                SetFitMode();
            }
            else
            {
                SetActualSizeMode();
            }
        }

        /// <summary>
        /// Fit mode scales the image uniformly and disables both scrollbars; the scroll offset
        /// itself is not reset here.
        /// </summary>
        private void SetFitMode()
        {
            _isActualSize = false;
            PreviewImage.Stretch = Stretch.Uniform;
            PreviewScroll.HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
            PreviewScroll.VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
            PreviewScroll.Cursor = new global::Avalonia.Input.Cursor(StandardCursorType.Arrow);
        }

        private void SetActualSizeMode()
        {
            // Actual-size mode is refused when the view model has no preview, so the toggle leaves
            // the window in fit mode.
            if (DataContext is not ImagePreviewWindowViewModel vm || !vm.HasPreview)
            {
                return;
            }

            _isActualSize = true;
            PreviewImage.Stretch = Stretch.None;
            PreviewScroll.HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
            PreviewScroll.VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
            PreviewScroll.Cursor = new global::Avalonia.Input.Cursor(StandardCursorType.Hand);

            // Centering is posted at Loaded priority so it runs after layout has recomputed Extent
            // for the unstretched image.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(CenterActualSizeContent, global::Avalonia.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// The offset is set to half of the overflow on each axis, or 0 where the content is
        /// smaller. Example: extent 3000×2000, viewport 1000×800 gives (1000, 600).
        /// </summary>
        private void CenterActualSizeContent()
        {
            var extent = PreviewScroll.Extent;
            var viewport = PreviewScroll.Viewport;
            PreviewScroll.Offset = new Vector(
                Math.Max(0, (extent.Width - viewport.Width) / 2),
                Math.Max(0, (extent.Height - viewport.Height) / 2));
        }

        private async void Window_KeyDown(object? sender, KeyEventArgs e)
        {
            // Without the expected view model no key is handled, Escape included. Keys other than
            // Escape, Alt+F, Left and Right pass through unhandled.
            if (DataContext is not ImagePreviewWindowViewModel viewModel)
            {
                return;
            }

            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Alt))
            {
                await viewModel.ToggleFilmstripAsync();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Left)
            {
                viewModel.SelectAdjacentImage(-1);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Right)
            {
                viewModel.SelectAdjacentImage(1);
                e.Handled = true;
                return;
            }
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ImagePreviewWindowViewModel.SelectedImage))
            {
                return;
            }

            if (DataContext is not ImagePreviewWindowViewModel vm)
            {
                return;
            }

            var item = vm.SelectedImage;
            if (item != null)
            {
                SelectedImageChanged?.Invoke(this, item);
            }

            // Selection-changed handling runs only for SelectedImage changes. The event is raised
            // only for a non-null item, and the filmstrip scrolls only while it is visible.
            if (item is not null && vm.IsFilmstripVisible)
            {
                FilmstripList.ScrollIntoView(item);
            }

            // 视频文件：激活/销毁生命周期
            if (item is not null && MediaFileSupport.IsVideoPath(item.FilePath))
            {
                // The load is not awaited; LoadVideoAsync catches its own failures and reports
                // them on VideoPreview.
                _ = LoadVideoAsync(item.FilePath);
            }
            else
            {
                // A null or non-video selection cancels any load in flight, clears the video,
                // drops a pending click toggle and restores fit mode.
                DeactivateVideoPreview();
                CancelClickToggle();
                SetFitMode();
            }
        }

        private async Task LoadVideoAsync(string filePath)
        {
            _videoLoadCts?.Cancel();
            _videoLoadCts?.Dispose();
            _videoLoadCts = new System.Threading.CancellationTokenSource();
            var ct = _videoLoadCts.Token;

            // When a service is missing, the message is shown and the method returns, but the
            // fresh cancellation source has already replaced the old one.
            if (_videoPlaybackService == null || _mediaFileResolver == null || _videoSeekMapService == null || _libVlcRuntimeService == null)
            {
                VideoPreview.ShowPreparingState("Video preview services are not available.");
                return;
            }

            try
            {
                EnsureVideoInitialized();
                VideoPreview.ClearSession();
                VideoPreview.ShowPreparingState("Opening video...");

                var session = await _videoPlaybackService!.CreatePlaybackSessionAsync(filePath, ct);

                // If a newer selection cancelled this load while the session was being created,
                // the session is never shown and its token is revoked at once.
                if (ct.IsCancellationRequested)
                {
                    _mediaFileResolver!.Revoke(session.PlaybackToken);
                    return;
                }

                ActivateVideoSession(session);
            }
            catch (OperationCanceledException)
            {
                // Cancelled by newer load request.
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to open video preview for {FilePath}", filePath);
                VideoPreview.ShowPreparingState("Unable to open video: " + ex.Message);
            }
        }

        /// <summary>
        /// VideoPreview is initialized at most once per window, and only when the LibVLC runtime
        /// service exists.
        /// </summary>
        private void EnsureVideoInitialized()
        {
            if (_videoInitialized || _libVlcRuntimeService is null)
            {
                return;
            }

            VideoPreview.Initialize(_libVlcRuntimeService);
            _videoInitialized = true;
        }

        /// <summary>
        /// The old token is revoked before the new session is stored. The seek-map task is set
        /// before LoadSession, so the control has it when the session loads.
        /// </summary>
        private void ActivateVideoSession(MediaPlaybackSession session)
        {
            RevokeActiveVideoSession();
            _activeVideoSession = session;
            VideoPreview.SetSeekMapTask(CreateSeekMapTask(session));
            VideoPreview.LoadSession(session);
        }

        /// <summary>
        /// Returns null when the resolver or seek-map service is missing, or when the session's
        /// token no longer resolves; VideoPreview then receives no seek map.
        /// </summary>
        private Task<VideoSeekMap>? CreateSeekMapTask(MediaPlaybackSession session)
        {
            if (_mediaFileResolver is null || _videoSeekMapService is null)
            {
                return null;
            }

            if (!_mediaFileResolver.TryResolve(session.PlaybackToken, out var media))
            {
                return null;
            }

            return _videoSeekMapService.GetSeekMapAsync(media.FilePath).AsTask();
        }

        /// <summary>
        /// Only cancels the pending load; the source itself is disposed by the next LoadVideoAsync
        /// or by StopPreview.
        /// </summary>
        private void DeactivateVideoPreview()
        {
            _videoLoadCts?.Cancel();
            VideoPreview.ClearSession();
            RevokeActiveVideoSession();
        }

        /// <summary>
        /// The field is cleared even when there is no resolver to revoke through.
        /// </summary>
        private void RevokeActiveVideoSession()
        {
            if (_activeVideoSession == null || _mediaFileResolver is null)
            {
                _activeVideoSession = null;
                return;
            }

            _mediaFileResolver.Revoke(_activeVideoSession.PlaybackToken);
            _activeVideoSession = null;
        }

        private void VideoPreview_SurfaceDoubleClicked(object? sender, EventArgs e)
        {
            // The close is posted to the dispatcher instead of being called inside VideoPreview's
            // own event. The tick is stamped on MainWindow as in the click-based close.
            MainWindow.PreviewMouseCloseTick = Environment.TickCount64;
            global::Avalonia.Threading.Dispatcher.UIThread.Post(Close);
        }

        private bool previewStopped;

        /// <summary>
        /// Runs once: it detaches the view-model callbacks so no later selection change reaches
        /// this window. It then cancels the click timer and video load, revokes the session token,
        /// disposes VideoPreview, and finally disposes the view model if it is IDisposable.
        /// </summary>
        internal void StopPreview()
        {
            if (previewStopped) return;
            previewStopped = true;

            if (DataContext is ImagePreviewWindowViewModel vm)
            {
                vm.FilmstripViewportProvider = null;
                vm.PropertyChanged -= ViewModel_PropertyChanged;
            }

            CancelClickToggle();
            VideoPreview.SurfaceDoubleClicked -= VideoPreview_SurfaceDoubleClicked;
            _videoLoadCts?.Cancel();
            _videoLoadCts?.Dispose();
            RevokeActiveVideoSession();
            VideoPreview.Dispose();

            if (DataContext is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }
}
