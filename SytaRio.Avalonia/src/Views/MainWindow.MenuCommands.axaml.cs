/*
 * Menu and context-menu handlers for the main window open tools, dialogs and long-running jobs.
 * Each handler resolves its services from App.Services, shows a modal window, and reports problems
 * through ReportPendingOrError. Focus analysis runs through a chain of guards: a valid folder, the
 * trial check, visual-analysis availability, an offer to resume an unfinished run, a scope choice,
 * then a progress window and a catalog refresh. The choice dialogs are built in code and return -1
 * for cancel, 0 for the first option and 1 for the second. RAW separation follows an analyze,
 * acknowledge, confirm, progress and refresh sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only when the user pressed "Go to Settings". Closing with the Close button or
    /// the window frame leaves goToSettings false.
    /// </summary>
    private async Task<bool> ShowAiSetupRequiredDialogAsync()
    {
        var goToSettings = false;
        // Declared before the window is assigned so the button lambdas below can capture it and
        // close the dialog.
        Window? dialog = null;

        dialog = new Window
        {
            Title = Localization.Localizer.Tr("MainWindowCb_AiSetup_Title"),
            Width = 520,
            SizeToContent = SizeToContent.Height,
            MinWidth = 460,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var panel = new StackPanel
        {
            Margin = new global::Avalonia.Thickness(18),
            Spacing = 14
        };

        panel.Children.Add(new TextBlock
        {
            Text = Localization.Localizer.Tr("MainWindowCb_AiSetup_Message"),
            FontWeight = FontWeight.SemiBold,
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap
        });

        panel.Children.Add(new Border
        {
            Background = ResolveThemeBrush("AppSurfaceBackgroundBrush", 0xFF2A2A2Eu),
            BorderBrush = ResolveThemeBrush("AppBorderBrush", 0xFF3A3A40u),
            BorderThickness = new global::Avalonia.Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new global::Avalonia.Thickness(14),
            Child = new TextBlock
            {
                Text = Localization.Localizer.Tr("MainWindowCb_AiSetup_Detail"),
                TextWrapping = TextWrapping.Wrap
            }
        });

        panel.Children.Add(new StackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Children =
            {
                CreateDialogButton(
                    "Close",
                    () => dialog?.Close(),
                    isPrimary: false,
                    isCancel: true),
                CreateDialogButton(
                    "Go to Settings",
                    () =>
                    {
                        // The flag is set before Close, so it already holds true when the awaited
                        // ShowDialog below completes and the result is read.
                        goToSettings = true;
                        dialog?.Close();
                    },
                    isPrimary: true)
            }
        });

        dialog.Content = panel;

        // Awaiting ShowDialog blocks this method until the dialog closes, so goToSettings is read
        // only after the user has acted.
        await dialog.ShowDialog(this);
        return goToSettings;
    }

    /// <summary>
    /// When packagesTab is true the settings open on the packages tab, otherwise on the AI provider
    /// tab. Any failure while resolving or showing the window is turned into a localized error
    /// message instead of escaping to async void callers.
    /// </summary>
    private async Task OpenSettingsToAiProviderTabAsync(bool packagesTab = false)
    {
        try
        {
            // GetRequiredService throws when SettingsWindow is not registered, which lands in the
            // catch. The result is null only when App.Services itself is null, and then nothing is
            // shown.
            var settings = App.Services?.GetRequiredService<SettingsWindow>();
            if (settings is not null)
            {
                // The tab is selected before showing the window, so it opens directly on the AI
                // provider settings, or on the packages when a missing package is the reason.
                if (packagesTab) settings.SelectPackagesTab(); else settings.SelectAiProviderTab();
                await settings.ShowDialog(this);
            }
        }
        catch (Exception ex)
        {
            ReportPendingOrError(Localization.Localizer.TrFormat("MainWindowCb_Err_OpenSettingsFailedFormat", ex.Message));
        }
    }

    private async void FolderTreeAnalyzeFocusMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var node = GetFolderContextNode();
        // Placeholder nodes and paths that are blank or no longer exist on disk are rejected
        // before any service is touched.
        if (node is null || node.IsPlaceholder || string.IsNullOrWhiteSpace(node.FullPath) || !Directory.Exists(node.FullPath))
        {
            ReportPendingOrError(Localization.Localizer.Tr("MainWindowCb_Err_SelectFolderAnalyze"));
            return;
        }

        // When the trial guard refuses, the handler returns without a message of its own.
        if (!await TrialFeatureGuard.EnsureAllowedAsync(this, "ai.analysis"))
        {
            return;
        }

        var visualAnalysis = App.Services?.GetService<IVisualAnalysisAvailabilityService>();
        // A missing availability service is treated the same as visual analysis being unavailable.
        // The follow-up opens settings on the packages tab, not the AI provider tab.
        if (visualAnalysis is null || !visualAnalysis.VisualAnalysisAvailable)
        {
            if (await ShowAiSetupRequiredDialogAsync())
            {
                await OpenSettingsToAiProviderTabAsync(packagesTab: true);
            }
            return;
        }

        var focusService = App.Services?.GetService<IFocusCatalogAnalysisService>();
        if (focusService is null)
        {
            ReportPendingOrError(Localization.Localizer.Tr("MainWindowCb_Err_FocusServiceUnavailable"));
            return;
        }

        // The normalized absolute path is used both to look up an unfinished run and to start the
        // new one, so both use the same form of the path.
        var targetFolderPath = Path.GetFullPath(node.FullPath);
        var resumeIncompleteRun = false;
        var includeSubfolders = false;

        var resumeState = await focusService.GetIncompleteRunAsync(targetFolderPath, CancellationToken.None);
        if (resumeState is not null)
        {
            var resumeChoice = await ShowChoiceDialogAsync(
                Localization.Localizer.Tr("MainWindow_Dialog_ResumeFocus_Title"),
                Localization.Localizer.TrFormat("MainWindow_Dialog_ResumeFocus_MessageFormat", resumeState.AnalyzedCount, resumeState.TotalCandidateCount),
                Localization.Localizer.Tr("MainWindow_Dialog_ResumeFocus_Resume"),
                Localization.Localizer.Tr("MainWindow_Dialog_ResumeFocus_StartOver"));
            // A negative result means Cancel or the window frame was used, and the whole analysis
            // is abandoned.
            if (resumeChoice < 0)
            {
                return;
            }

            // Resume is option 0. Choosing "Start Over" (1) leaves resumeIncompleteRun false, so
            // the scope question below is still asked and overrides the saved IncludeSubfolders
            // value.
            resumeIncompleteRun = resumeChoice == 0;
            includeSubfolders = resumeState.IncludeSubfolders;
        }

        if (!resumeIncompleteRun)
        {
            var scopeChoice = await ShowChoiceDialogAsync(
                Localization.Localizer.Tr("MainWindow_Dialog_AnalyzeFocus_Title"),
                Localization.Localizer.Tr("MainWindow_Dialog_AnalyzeFocus_Message"),
                Localization.Localizer.Tr("MainWindow_Dialog_AnalyzeFocus_ThisFolder"),
                Localization.Localizer.Tr("MainWindow_Dialog_AnalyzeFocus_IncludeSubfolders"));
            if (scopeChoice < 0)
            {
                return;
            }

            // Option 1 is "include subfolders" and option 0 is "this folder only". For example,
            // picking the second button gives includeSubfolders = true.
            includeSubfolders = scopeChoice == 1;
        }

        var window = new FocusCatalogAnalysisProgressWindow(focusService, targetFolderPath, new FocusCatalogAnalysisOptions
        {
            ResumeIncompleteRun = resumeIncompleteRun,
            IncludeSubfolders = includeSubfolders
        });

        // After the modal window closes, Failure is checked before Summary, so a failed run skips
        // the catalog refresh.
        await window.ShowDialog(this);

        if (window.Failure is not null)
        {
            ReportPendingOrError(Localization.Localizer.TrFormat("MainWindowCb_Err_FocusAnalysisFailedFormat", window.Failure.Message));
            return;
        }

        // The view model is refreshed so the catalog shows the new focus results before the
        // summary message is reported.
        if (window.Summary is { } summary)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                await viewModel.RefreshAsync(CancellationToken.None);
            }

            ReportPendingOrError(summary.Cancelled
                ? $"Focus analysis cancelled — {summary.AnalyzedCount} analyzed."
                : $"Focus analysis done: {summary.AnalyzedCount} analyzed, {summary.OutOfFocusCount} out of focus.");
        }
    }

    /// <summary>
    /// Returns -1 for Cancel or closing the window, 0 for option1 and 1 for option2. The buttons
    /// are added as Cancel, option2, option1, so with right alignment the primary option1 is last
    /// in the row.
    /// </summary>
    private async Task<int> ShowChoiceDialogAsync(string title, string message, string option1, string option2)
    {
        // -1 is the default so that closing the window by its frame, without pressing any button,
        // also counts as cancel.
        var result = -1;
        // The dialog is declared before the button callbacks capture it, so the buttons can close
        // the window. It is assigned before ShowDialog, so it is never null when
        // a button is pressed.
        Window? dialog = null;

        // The dialog is sized by its content height with a fixed width and cannot be resized.
        dialog = new Window
        {
            Title = title,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            MinWidth = 420,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var panel = new StackPanel
        {
            Margin = new global::Avalonia.Thickness(18),
            Spacing = 14
        };

        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap
        });

        panel.Children.Add(new StackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Children =
            {
                CreateDialogButton(
                    "Cancel",
                    () => dialog?.Close(),
                    isPrimary: false,
                    isCancel: true),
                CreateDialogButton(
                    option2,
                    () =>
                    {
                        result = 1;
                        dialog?.Close();
                    },
                    isPrimary: false),
                CreateDialogButton(
                    option1,
                    () =>
                    {
                        result = 0;
                        dialog?.Close();
                    },
                    isPrimary: true)
            }
        });

        dialog.Content = panel;

        await dialog.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// Only one idle indexer window is kept. While it is visible, a click restores it from
    /// minimized and brings it forward instead of opening a second one.
    /// </summary>
    private void IdleIndexerMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (_idleIndexerWindow is not null && _idleIndexerWindow.IsVisible)
        {
            if (_idleIndexerWindow.WindowState == WindowState.Minimized)
            {
                _idleIndexerWindow.WindowState = WindowState.Normal;
            }
            _idleIndexerWindow.Activate();
            return;
        }

        // The window is created only when the indexer service resolves. Otherwise a localized
        // error is shown.
        var indexer = App.Services?.GetService<IIdleIndexerService>();
        if (indexer is null)
        {
            ReportPendingOrError(Localization.Localizer.Tr("MainWindowCb_Err_IdleIndexerUnavailable"));
            return;
        }

        _idleIndexerWindow = new IdleIndexerWindow(indexer);
        // Clearing the field when the window closes lets the next click create a fresh window.
        _idleIndexerWindow.Closed += (_, _) => _idleIndexerWindow = null;
        // ShowDialog is not awaited, so the handler returns at once while the window stays modal
        // to this one.
        _idleIndexerWindow.ShowDialog(this);
    }

    /// <summary>
    /// Without an operation gate the menu item does nothing and shows no message. The folder path
    /// is null when no catalog is current.
    /// </summary>
    private void OperationHistoryMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var gate = App.Services?.GetService<IOperationGate>();
        if (gate is null)
        {
            return;
        }

        var catalogService = App.Services?.GetService<ICatalogService>();
        var window = new OperationHistoryWindow(gate, catalogService?.Current?.FolderPath);
        window.ShowDialog(this);
    }

    /// <summary>
    /// Only the verifier is required. The baseline and block services are passed through even when
    /// they do not resolve.
    /// </summary>
    private void VerifyArchiveMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var verifier = App.Services?.GetService<IArchiveVerificationService>();
        if (verifier is null)
        {
            return;
        }

        var catalogService = App.Services?.GetService<ICatalogService>();
        var window = new ArchiveVerificationWindow(
            verifier,
            catalogService?.Current?.FolderPath,
            App.Services?.GetService<IMetadataBaselineService>(),
            App.Services?.GetService<IMetadataBlockService>());
        window.ShowDialog(this);
    }

    /// <summary>
    /// Both the cleanup and version services must resolve, or the click is ignored silently.
    /// </summary>
    private void CatalogVersionsMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var cleanup = App.Services?.GetService<IArchiveVersionCleanupService>();
        var versions = App.Services?.GetService<IFileVersionService>();
        if (cleanup is null || versions is null)
        {
            return;
        }

        var catalogService = App.Services?.GetService<ICatalogService>();
        var window = new CatalogVersionsWindow(cleanup, versions, catalogService?.Current?.FolderPath);
        window.ShowDialog(this);
    }

    private async void CheckForUpdatesMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        await CheckForApplicationUpdatesAsync(force: true, showResult: true);
    }

    private void LicenseInfoMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var window = new LicenseInfoWindow();
        window.ShowDialog(this);
    }

    private void AboutMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var window = new AboutWindow();
        window.ShowDialog(this);
    }

    private void SearchSyntaxButton_Click(object? sender, RoutedEventArgs e)
    {
        var window = new SearchSyntaxWindow();
        window.ShowDialog(this);
    }

    /// <summary>
    /// A failure to show the welcome note is only logged as a warning and not reported to the user.
    /// </summary>
    private async void WelcomeMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            await WelcomeWindow.ShowAsync(this);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open the welcome note");
        }
    }

    private async void ReleasesMenuItem_SubmenuOpened(object? sender, RoutedEventArgs e)
    {
        // Runs only for the menu item tagged with ReleasesMenuGroup, and only until the prompt has
        // been attempted once in this window's lifetime.
        if (sender is not MenuItem { Tag: ReleasesMenuGroup } || _releaseTierPrompted)
        {
            return;
        }

        // The flag is set before any await, so reopening the submenu while the prompt is pending
        // does not start a second prompt.
        _releaseTierPrompted = true;
        var niceRelease = App.Services?.GetService<INiceReleaseService>();
        // The comparison with false matters: if the service does not resolve, the expression is
        // null rather than false, and no prompt is shown.
        if (niceRelease?.HasSelectedTier == false)
        {
            await PromptForReleaseTierAsync();
        }
    }

    private async void ReleaseSubmissionSelectionMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            // The scope label is an English literal that becomes part of the summary window title.
            await ShowReleaseSubmissionSummaryAsync(viewModel.GetSelectedImagePaths(), "Selection");
        }
    }

    private async void ReleaseSubmissionFolderMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            await ShowReleaseSubmissionSummaryAsync(viewModel.GetCurrentFolderImagePaths(), "Current folder");
        }
    }

    /// <summary>
    /// The filter value comes from the string Tag of the clicked menu item. Items without a string
    /// Tag do nothing.
    /// </summary>
    private async void ReleaseDisplayFilterMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel &&
            sender is Control { Tag: string filter })
        {
            await viewModel.SetReleaseDisplayFilterAsync(filter);
        }
    }

    private async void SelectByReleaseStatusMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel &&
            sender is Control { Tag: string releaseStatus })
        {
            await viewModel.SelectByReleaseStatusAsync(releaseStatus);
        }
    }

    private async Task ShowReleaseSubmissionSummaryAsync(IReadOnlyList<string> paths, string scopeLabel)
    {
        // An empty path list is reported before the release service is contacted.
        if (paths.Count == 0)
        {
            ReportPendingOrError(Localization.Localizer.Tr("MainWindowCb_Err_NoImagesForSummary"));
            return;
        }

        var releaseService = App.Services?.GetService<IImageReleaseService>();
        if (releaseService is null)
        {
            ReportPendingOrError(Localization.Localizer.Tr("MainWindowCb_Err_ReleaseServiceUnavailable"));
            return;
        }

        try
        {
            var summary = await releaseService.GetReleaseSubmissionSummaryAsync(paths);
            // For example, a selection of 3 images gives the title "Selection — 3 image(s)".
            var window = new ReleaseSubmissionSummaryWindow(summary, $"{scopeLabel} — {paths.Count} image(s)");
            // ShowDialog is not awaited, so the try block covers building the summary and opening
            // the window, but not what happens after it is shown.
            window.ShowDialog(this);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to build release submission summary.");
            ReportPendingOrError(Localization.Localizer.TrFormat("MainWindowCb_Err_SubmissionSummaryFailedFormat", ex.Message));
        }
    }

    private async void SeparateRawsMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // The current folder must exist on disk, because both the analysis and the move work from
        // that path.
        if (string.IsNullOrWhiteSpace(viewModel.CurrentFolderPath) || !Directory.Exists(viewModel.CurrentFolderPath))
        {
            ReportPendingOrError(Localization.Localizer.Tr("MainWindowCb_Err_OpenFolderBeforeRaw"));
            return;
        }

        try
        {
            // GetRequiredService throws when the service is not registered, which the catch
            // reports. The null check only covers App.Services being null.
            var transferService = App.Services?.GetRequiredService<IFileTransferService>();
            if (transferService is null)
            {
                ReportPendingOrError(Localization.Localizer.Tr("MainWindowCb_Err_FileTransferUnavailable"));
                return;
            }

            SeparateRawsAnalysis analysis;
            analysis = await transferService.AnalyzeSeparateRawsAsync(
                viewModel.CurrentFolderPath,
                CancellationToken.None);

            // With no RAW files the handler stops here, before the originals notice or the
            // confirmation is shown.
            if (analysis.RawFileCount == 0)
            {
                ReportPendingOrError(Localization.Localizer.Tr("MainWindowCb_Err_NoRawFiles"));
                return;
            }
            // The user must acknowledge that originals will change. Declining ends the handler
            // silently.
            if (!await OriginalsChangeNotice.EnsureAcknowledgedAsync(this)) { return; }

            var confirmed = await ConfirmAsync(
                Localization.Localizer.Tr("MainWindow_Dialog_SeparateRaws_Title"),
                Localization.Localizer.TrFormat("MainWindow_Dialog_SeparateRaws_ConfirmFormat", analysis.RawFileCount),
                null);
            if (!confirmed)
            {
                return;
            }

            viewModel.IsProgressVisible = true;
            viewModel.Progress = 0;
            // The progress maximum is the RawFileCount from the analysis. For example, with 40 RAW
            // files, a report of 10 fills a quarter of the bar.
            viewModel.ProgressMaximum = analysis.RawFileCount;

            // Progress<T> created on the UI thread posts its callback back to that thread, so view
            // model properties can be set here directly. The status text goes out through
            // ReportOpenFolderFailure.
            var progress = new Progress<int>(count =>
            {
                viewModel.Progress = count;
                viewModel.ReportOpenFolderFailure(Localization.Localizer.TrFormat("MainWindow_Status_SeparateRaws_ProgressFormat", count, analysis.RawFileCount));
            });

            var separated = await transferService.SeparateRawsAsync(
                viewModel.CurrentFolderPath,
                progress,
                CancellationToken.None);

            // The refresh runs before the progress bar is hidden. If the refresh throws, the catch
            // still hides the bar.
            await viewModel.RefreshAsync(CancellationToken.None);
            viewModel.IsProgressVisible = false;
            var movedCount = separated.MovedCount;
            // The singular or plural text is chosen from MovedCount, and the number of sources
            // whose sidecars failed is passed to WithSidecarWarning together with that text.
            ReportPendingOrError(WithSidecarWarning(movedCount == 1 ? "Separated 1 RAW file." : $"Separated {movedCount} RAW files.", separated.SidecarFailedSourcePaths.Count));
        }
        catch (Exception ex)
        {
            // The progress bar is hidden on failure as well, so it does not stay visible after an
            // error.
            viewModel.IsProgressVisible = false;
            ReportPendingOrError(Localization.Localizer.TrFormat("MainWindowCb_Err_SeparateRawFailedFormat", ex.Message));
        }
    }

    private async void RefreshThumbnailsMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.RefreshAsync(CancellationToken.None);
        }
    }

    private void CatalogMaintenanceMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        ReportPendingFeature("Catalog Maintenance");
    }
}
