/*
 * Connects a duplicate-image results window to its view model. The constructors build or accept
 * the view model, hook up its deletion-confirmation callback and events, and unhook and dispose it
 * when the window closes. Deletion and exclusion events from the view model are raised again on
 * the window for the owner. Member cards load their previews when attached or rebound, and clear
 * them when detached or replaced. Closing during a deletion is deferred: the view model is
 * cancelled, and the window closes itself once IsDeleting turns false.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

public partial class DuplicateImagesWindow : Window
{
    /// <summary>
    /// Width of the resource column while collapsed. The next two constants bound the column while
    /// it is expanded and clamp its MaxWidth when the grid is resized.
    /// </summary>
    private const double ResourcePaneCollapsedWidth = 42d;
    private const double ResourcePaneMinimumWidth = 190d;
    private const double ResourcePaneMaximumWidth = 520d;
    private readonly Func<DuplicateImageFile, Task>? openFileAsync;
    private readonly Func<DuplicateImageFile, Task>? revealFileAsync;
    private bool autoStartReference;
    private bool closeRequested;
    private bool initialized;
    /// <summary>
    /// Last expanded width of the resource column, kept while the column is collapsed so that
    /// expanding it restores the user's width; starts at 262.
    /// </summary>
    private double resourcePaneWidth = 262d;

    public DuplicateImagesWindow()
    {
        InitializeComponent();
        ResourceExclusionsToggle.IsCheckedChanged += (_, _) => UpdateResourcePaneWidth();
        // Caps the resource column so the column at index 2 keeps its MinWidth plus the 8-pixel
        // splitter. A 700-wide grid with a 400 minimum gives 700-400-8 = 292. A 300-wide grid
        // gives a negative value, which is clamped up to 190.
        DuplicateResultsGrid.SizeChanged += (_, args) =>
        {
            const double splitterWidth = 8d;
            var pane = DuplicateResultsGrid.ColumnDefinitions;
            pane[0].MaxWidth = Math.Clamp(
                args.NewSize.Width - pane[2].MinWidth - splitterWidth,
                ResourcePaneMinimumWidth,
                ResourcePaneMaximumWidth);
        };
    }

    /// <summary>
    /// Builds the view model from the services and request, then stores the callbacks. Null
    /// callbacks make the Open and Reveal buttons do nothing. With autoStartReference true, a
    /// search runs on the first open when the view model has a reference.
    /// </summary>
    public DuplicateImagesWindow(
        IDuplicateImageService searchService,
        IDuplicateImageDeletionService deletionService,
        IDuplicateImageReportStore reportStore,
        DuplicateImageSearchRequest request,
        Func<DuplicateImageFile, Task>? openFileAsync = null,
        Func<DuplicateImageFile, Task>? revealFileAsync = null,
        bool autoStartReference = true,
        IReadOnlyList<string>? resourcePaths = null,
        Func<CancellationToken, Task<IReadOnlyList<string>>>? loadIndexedResourcePaths = null)
        : this(new DuplicateImagesWindowViewModel(
            searchService,
            deletionService,
            reportStore,
            request,
            resourcePaths,
            loadIndexedResourcePaths))
    {
        this.openFileAsync = openFileAsync;
        this.revealFileAsync = revealFileAsync;
        this.autoStartReference = autoStartReference;
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML controls exist before DataContext is
    /// set. The Closed handler unsubscribes and disposes the view model, so the window owns it and
    /// it should not be reused after close.
    /// </summary>
    public DuplicateImagesWindow(DuplicateImagesWindowViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.ConfirmDeletionAsync = ConfirmDeletionAsync;
        viewModel.FilesDeleted += OnFilesDeleted;
        viewModel.ExcludedResourcesChanged += OnExcludedResourcesChanged;
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        Opened += OnOpened;
        Closed += (_, _) =>
        {
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            viewModel.FilesDeleted -= OnFilesDeleted;
            viewModel.ExcludedResourcesChanged -= OnExcludedResourcesChanged;
            viewModel.ConfirmDeletionAsync = null;
            viewModel.Dispose();
        };
    }

    /// <summary>
    /// Null whenever DataContext is not a DuplicateImagesWindowViewModel, which every handler below
    /// checks before use.
    /// </summary>
    public DuplicateImagesWindowViewModel? ViewModel => DataContext as DuplicateImagesWindowViewModel;
    public event Action<IReadOnlyList<string>>? FilesDeleted;
    public event EventHandler<DuplicateImageResourceSelection>? ExcludedResourcesChanged;

    private void OnFilesDeleted(object? sender, IReadOnlyList<string> paths)
    {
        FilesDeleted?.Invoke(paths);
    }

    private void OnExcludedResourcesChanged(object? sender, DuplicateImageResourceSelection selection)
    {
        ExcludedResourcesChanged?.Invoke(this, selection);
    }

    /// <summary>
    /// Expanding restores the saved width and the 190 minimum. Collapsing first saves the current
    /// absolute width, but only if it exceeds 42, so a collapsed width never overwrites the
    /// remembered one. MinWidth is then dropped to 0, otherwise the 190 minimum would hold the
    /// column open.
    /// </summary>
    private void UpdateResourcePaneWidth()
    {
        var paneColumn = DuplicateResultsGrid.ColumnDefinitions[0];
        if (ResourceExclusionsToggle.IsChecked == true)
        {
            paneColumn.MinWidth = ResourcePaneMinimumWidth;
            paneColumn.Width = new GridLength(resourcePaneWidth);
            return;
        }

        if (paneColumn.Width.IsAbsolute && paneColumn.Width.Value > ResourcePaneCollapsedWidth)
        {
            resourcePaneWidth = paneColumn.Width.Value;
        }

        paneColumn.MinWidth = 0;
        paneColumn.Width = new GridLength(ResourcePaneCollapsedWidth);
    }

    /// <summary>
    /// The initialized flag limits the automatic search to one run per window, even if Opened fires
    /// again.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        if (initialized)
        {
            return;
        }

        initialized = true;
        if (autoStartReference && ViewModel is { HasReference: true } viewModel)
        {
            await viewModel.SearchCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Tag records which member this card loaded, so a later rebind or detach clears that exact
    /// preview.
    /// </summary>
    private async void MemberCard_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is Control { DataContext: DuplicateImageMemberViewModel member } control && ViewModel is { } viewModel)
        {
            control.Tag = member;
            await viewModel.LoadPreviewAsync(member);
        }
    }

    /// <summary>
    /// A recycled card that receives a different member clears the old member's preview; a card
    /// rebound to the same object keeps it. The new preview loads only while the card is in a
    /// visual tree (TopLevel found). Otherwise the AttachedToVisualTree handler loads it later.
    /// </summary>
    private async void MemberCard_DataContextChanged(object? sender, EventArgs e)
    {
        if (sender is not Control control)
        {
            return;
        }

        if (control.Tag is DuplicateImageMemberViewModel oldMember && !ReferenceEquals(oldMember, control.DataContext))
        {
            oldMember.ClearPreview();
        }

        control.Tag = control.DataContext;
        if (TopLevel.GetTopLevel(control) is not null &&
            control.DataContext is DuplicateImageMemberViewModel member && ViewModel is { } viewModel)
        {
            await viewModel.LoadPreviewAsync(member);
        }
    }

    private void MemberCard_DetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is Control control && control.Tag is DuplicateImageMemberViewModel member)
        {
            // List recycling can reuse the same files under different group tabs,
            // so detach the card from the exact preview instance it loaded.
            member.ClearPreview();
            control.Tag = null;
        }
    }

    /// <summary>
    /// Marks the other files for deletion and keeps this one, as decided by the view model; does
    /// nothing without a view model.
    /// </summary>
    private void KeepThis_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: DuplicateImageMemberViewModel member })
        {
            ViewModel?.KeepThisAndMarkOthers(member);
        }
    }

    private async void DeleteFile_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: DuplicateImageMemberViewModel member } && ViewModel is { } viewModel)
        {
            await viewModel.DeleteFileAsync(member);
        }
    }

    /// <summary>
    /// Errors from the open callback go to the view model's error reporting instead of escaping an
    /// async void handler. They are dropped if there is no view model.
    /// </summary>
    private async void OpenFile_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: DuplicateImageMemberViewModel member })
        {
            try
            {
                if (openFileAsync is not null)
                {
                    await openFileAsync(member.File);
                }
            }
            catch (Exception exception)
            {
                if (ViewModel is { } viewModel)
                {
                    viewModel.ReportError(exception);
                }
            }
        }
    }

    /// <summary>
    /// Same pattern as OpenFile_Click, using the reveal callback.
    /// </summary>
    private async void RevealFile_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: DuplicateImageMemberViewModel member })
        {
            try
            {
                if (revealFileAsync is not null)
                {
                    await revealFileAsync(member.File);
                }
            }
            catch (Exception exception)
            {
                if (ViewModel is { } viewModel)
                {
                    viewModel.ReportError(exception);
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when the top level has no clipboard.
    /// </summary>
    private async void CopyPath_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: DuplicateImageMemberViewModel member } &&
            TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(member.File.FullPath);
        }
    }

    /// <summary>
    /// Returns true only when the user clicks the delete button. Permanent deletion first needs the
    /// originals-change notice to be acknowledged. The method also aborts if cancellation was
    /// requested while that notice was open.
    /// </summary>
    private async Task<bool> ConfirmDeletionAsync(DuplicateImageDeleteConfirmation confirmation)
    {
        if (confirmation.Permanent && !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
        {
            return false;
        }

        var viewModel = ViewModel;
        if (viewModel is null || viewModel.IsCancellationRequested)
        {
            return false;
        }

        var text = Localizer.TrFormat(confirmation.Permanent
                ? "Duplicates_ConfirmPermanentFormat"
                : "Duplicates_ConfirmRecycleFormat",
            confirmation.Files.Count,
            ByteSizeFormatter.Format(confirmation.TotalBytes));
        // Lists at most six paths. For nine files, six paths are shown, followed by a "more" line
        // formatted with 3.
        text += Environment.NewLine + Environment.NewLine + string.Join(
            Environment.NewLine,
            confirmation.Files.Take(6).Select(static file => file.FullPath));
        if (confirmation.Files.Count > 6)
        {
            text += Environment.NewLine + Localizer.TrFormat("Duplicates_MoreFilesFormat", confirmation.Files.Count - 6);
        }

        var confirmed = false;
        // Copies this window's Background so the dialog matches it.
        var dialog = new Window
        {
            Title = Localizer.Tr("Duplicates_ConfirmTitle"),
            Width = 620,
            MinWidth = 460,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 700,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Background
        };
        // IsCancel makes Escape trigger this button. Closing the dialog by any route other than
        // the delete button leaves confirmed false.
        var cancel = new Button { Content = Localizer.Tr("Common_Cancel"), IsCancel = true, MinWidth = 100 };
        var delete = new Button { Content = Localizer.Tr(confirmation.Permanent ? "Duplicates_PermanentlyDelete" : "Duplicates_MoveToRecycle"), MinWidth = 160 };
        cancel.Click += (_, _) => dialog.Close();
        delete.Click += (_, _) =>
        {
            confirmed = true;
            dialog.Close();
        };
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 18,
            Children =
            {
                new ScrollViewer
                {
                    MaxHeight = 500,
                    Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 10,
                    Children = { cancel, delete }
                }
            }
        };

        // If cancellation is requested while the dialog is open, for example by closing the window
        // during a deletion, the dialog closes unconfirmed. The finally block detaches this
        // handler even if ShowDialog throws.
        PropertyChangedEventHandler cancelHandler = (_, args) =>
        {
            if (args.PropertyName == nameof(DuplicateImagesWindowViewModel.IsCancellationRequested) &&
                viewModel.IsCancellationRequested)
            {
                dialog.Close();
            }
        };
        viewModel.PropertyChanged += cancelHandler;
        try
        {
            await dialog.ShowDialog(this);
        }
        finally
        {
            viewModel.PropertyChanged -= cancelHandler;
        }

        return confirmed;
    }

    /// <summary>
    /// Completes a deferred close. It acts only after OnClosing set closeRequested, and only once
    /// IsDeleting reports false.
    /// </summary>
    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (closeRequested && e.PropertyName == nameof(ViewModel.IsDeleting) && ViewModel?.IsDeleting == false)
        {
            Close();
        }
    }

    /// <summary>
    /// Closing while a deletion runs is refused and the view model is cancelled.
    /// ViewModel_PropertyChanged calls Close again later, and that call passes through here because
    /// IsDeleting is then false.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (ViewModel?.IsDeleting == true)
        {
            closeRequested = true;
            ViewModel.Cancel();
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();
}
