/*
 * Defines nested helper types that MainWindow uses for transfers: payload and reorder-plan
 * records, a recorder that turns collected paths into an EngineTransferCompletion, and
 * DragSourcePreparation, which holds the state of a drag from this window. When a
 * DragSourcePreparation is disposed, it observes any unobserved transfer grant, refreshes the view
 * model, then releases watcher suppression, restores the window's enabled state and performs any
 * close that was put off until the drag finished.
 */
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Layout;
using Avalonia.Themes.Fluent;
using Avalonia.VisualTree;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.ViewModels;
using System.Text.Json;
using Serilog;
using SytaRio.Data;
using SytaRio.Core.Interfaces;
using Windows.Win32;
using SytaRio.Core;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Services.VisualIntelligence;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : Window
{
    private sealed record TransferPayload(
        IReadOnlyList<string> Paths,
        bool Move,
        string Source,
        string? OriginId = null,
        Guid? TransferGrantId = null);
    private sealed record PreviewReorderPlan(
        IReadOnlyList<ImageFileItem> MovingImages,
        int InsertIndex);

    private sealed class TransferCompletionRecorder
    {
        internal List<string> MovedSourcePaths { get; } = [];
        internal List<string> TransferredTargetPaths { get; } = [];
        internal bool WasCancelled { get; set; }

        internal EngineTransferCompletion ToResult() => new()
        {
            MovedSourcePaths = MovedSourcePaths.ToArray(),
            TransferredTargetPaths = TransferredTargetPaths.ToArray(),
            WasCancelled = WasCancelled || TransferredTargetPaths.Count == 0
        };
    }

    private sealed class DragSourcePreparation(
        MainWindow owner,
        MainWindowViewModel? vm,
        IReadOnlyList<string> paths,
        bool folders,
        IDisposable? watcherSuppression) : IAsyncDisposable
    {
        private MainWindow owner = owner;
        private bool disposed;

        internal MainWindowViewModel? ViewModel => vm;
        internal IReadOnlyList<string> Paths => paths;
        internal int SourcePathCount => paths.Count;
        internal EngineTransferGrant? Grant { get; set; }
        internal bool CatalogWasClosed { get; set; }
        internal bool CompletionObserved { get; set; }
        internal bool ShouldRefresh { get; set; }
        internal bool InputWasDisabled { get; set; }
        internal bool PreviousIsEnabled { get; set; }

        internal async Task ReconcileNativeMoveAsync(DragDropEffects nativeEffect)
        {
            // Reconciliation applies only when the native drop reported Move for files. Folder
            // drags are refreshed during disposal instead.
            if (nativeEffect != DragDropEffects.Move || folders || vm is null) return;
            // The file checks run off the UI thread. On Windows the set ignores case, so two paths
            // differing only in case count as one missing source.
            var missingSources = await Task.Run(() => paths
                .Where(IsMissingNativeSource)
                .ToHashSet(OperatingSystem.IsWindows()
                    ? StringComparer.OrdinalIgnoreCase
                    : StringComparer.Ordinal));
            if (missingSources.Count > 0)
                await vm.RemoveDeletedFilesAsync(missingSources);
        }

        private static bool IsMissingNativeSource(string path)
        {
            try
            {
                File.GetAttributes(path);
            }
            catch (FileNotFoundException) { return true; }
            catch (DirectoryNotFoundException) { return true; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return false;
        }

        public async ValueTask DisposeAsync()
        {
            // This guard makes a second dispose call do nothing, so the refresh and the state
            // restore run once.
            if (disposed) return;
            disposed = true;
            try
            {
                // If a grant was issued but its completion was never observed, it is observed here
                // with DragDropEffects.None.
                if (!CompletionObserved && Grant is not null)
                    await owner.ObserveDragTransferCompletionAsync(this, DragDropEffects.None);
                if (vm is not null && (folders || CatalogWasClosed || ShouldRefresh))
                    await vm.RefreshAsync();
                if (folders && vm is not null)
                {
                    // Folder drags refresh each moved folder's parent. A root path has no parent
                    // and is skipped.
                    await vm.RefreshFolderNodesAsync(paths
                        .Select(Path.GetDirectoryName)
                        .Where(path => path is not null)
                        .Select(path => path!));
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not refresh the source view after drag transfer.");
            }
            finally
            {
                watcherSuppression?.Dispose();
                if (InputWasDisabled)
                    owner.IsEnabled = PreviousIsEnabled;
                owner.isAwaitingDragTransferCompletion = false;
                // A close requested during the drag was deferred. It happens now, and the flag is
                // cleared first.
                if (owner.closeAfterDragTransfer)
                {
                    owner.closeAfterDragTransfer = false;
                    owner.Close();
                }
            }
        }
    }

    private readonly record struct UpdateDialogButton(
        string Id,
        string Label,
        bool IsDefault = false,
        bool IsCancel = false);
}
