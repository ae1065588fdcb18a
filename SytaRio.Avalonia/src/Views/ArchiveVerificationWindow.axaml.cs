/*
 * Runs an archive integrity check of one catalog folder on a worker thread, fills an observable
 * list with one row per finding, and then lets the user accept or restore single rows or accept
 * every acceptable row in one batch. One CancellationTokenSource is shared by the check and by
 * every accept or restore call; the Cancel button and closing the window both cancel it. Finish
 * resets the progress bar and Cancel button, and each handler that gets past its guards ends by
 * recomputing whether Accept all is enabled, so the button follows the rows' current state.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Runs the archive integrity check over a catalog folder and lists every finding. Each row
/// can be accepted through IMetadataBaselineService.AcceptExternalChangeAsync or restored
/// through IMetadataBaselineService.RestoreBaselineAsync; <see cref="AcceptAllButton_Click"/>
/// accepts every row that is acceptable at that moment.
/// </summary>
public partial class ArchiveVerificationWindow : Window
{
    private readonly IArchiveVerificationService? _verificationService;
    private readonly IMetadataBaselineService? _baselineService;
    private readonly IMetadataBlockService? _blockService;
    private readonly string? _catalogFolderPath;
    /// <summary>
    /// One token source for the window's whole lifetime: once cancelled it stays cancelled, so any
    /// accept or restore started afterwards receives an already-cancelled token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();
    private readonly ObservableCollection<ArchiveVerificationRow> _rows = new ObservableCollection<ArchiveVerificationRow>();

    /// <summary>
    /// Only loads the XAML; without the services nothing subscribes to Opened, so no check runs.
    /// </summary>
    public ArchiveVerificationWindow()
    {
        InitializeComponent();
    }

    public ArchiveVerificationWindow(
        IArchiveVerificationService verificationService,
        string? catalogFolderPath,
        IMetadataBaselineService? baselineService = null,
        IMetadataBlockService? blockService = null) : this()
    {
        _verificationService = verificationService;
        _baselineService = baselineService;
        _blockService = blockService;
        _catalogFolderPath = catalogFolderPath;
        // A null folder path shows as an empty caption; RunAsync then reports that there is no
        // catalog.
        CatalogText.Text = catalogFolderPath ?? string.Empty;
        FindingsList.ItemsSource = _rows;
        // The check starts from Opened, not from the constructor.
        Opened += OnOpened;
        // Closing cancels whatever check or acceptance is still running on the shared token.
        Closed += (_, _) =>
        {
            _cts.Cancel();
        };
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        // Unsubscribes first so that a later Opened cannot start a second check.
        Opened -= OnOpened;
        await RunAsync().ConfigureAwait(true);
    }

    private async Task RunAsync()
    {
        // With no service or a blank path the list stays empty, and Finish still disables Cancel
        // and Accept all.
        if (_verificationService == null || string.IsNullOrWhiteSpace(_catalogFolderPath))
        {
            Finish(Localizer.Tr("ArchiveVerify_NoCatalog"));
            return;
        }

        CancelButton.IsEnabled = true;
        VerifyProgress.IsVisible = true;
        StatusText.Text = Localizer.Tr("ArchiveVerify_Starting");

        // Progress is created on the UI thread, so its callbacks run there and may touch controls.
        // Math.Max keeps Maximum at least 1: Total 0 and Checked 0 give Maximum 1 and Value 0.
        var progress = new Progress<ArchiveVerificationProgress>(value =>
        {
            VerifyProgress.Maximum = Math.Max(1, value.Total);
            VerifyProgress.Value = value.Checked;
            StatusText.Text = Localizer.Instance.Format("ArchiveVerify_RunningFormat", value.Checked, value.Total);
        });

        // Copied into locals so the worker lambda captures fixed values.
        var folderPath = _catalogFolderPath;
        var token = _cts.Token;
        ArchiveVerificationReport report;
        try
        {
            // Task.Run keeps the whole verification, including any synchronous start, off the UI
            // thread; ConfigureAwait(true) resumes on the UI thread, which the code below needs
            // for _rows and the controls. Passing the token to Task.Run also makes a cancel before
            // start surface as OperationCanceledException.
            report = await Task.Run(() => _verificationService.VerifyAsync(folderPath, progress, token), token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Rows are cleared only after a successful report, so a cancelled check leaves any
            // earlier list untouched.
            Finish(Localizer.Tr("ArchiveVerify_Cancelled"));
            return;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and its message shown; the list is left as it was.
            Log.Warning(ex, "Archive verification failed for {CatalogFolderPath}.", folderPath);
            Finish(Localizer.TrFormat("ArchiveVerify_FailedFormat", ex.Message));
            return;
        }

        _rows.Clear();
        foreach (var finding in report.Findings)
        {
            _rows.Add(BuildRow(finding));
        }

        var summary = Localizer.Instance.Format(
            "ArchiveVerify_SummaryFormat",
            report.FilesChecked,
            report.Intact,
            report.NotYetHashed);
        // IsClean picks the suffix; with three findings the findings format receives 3. The
        // summary arguments are files checked, intact, then not yet hashed.
        Finish(report.IsClean
            ? summary + " " + Localizer.Tr("ArchiveVerify_Clean")
            : summary + " " + Localizer.Instance.Format("ArchiveVerify_FindingsFormat", report.Findings.Count));
    }

    /// <summary>
    /// "Yes" on a changed archive: the external change to that one file is accepted.
    /// </summary>
    private async void AcceptButton_Click(object? sender, RoutedEventArgs e)
    {
        // The row comes from the clicked control's DataContext; anything else, or a missing
        // baseline service, returns without change.
        var row = (sender as Control)?.DataContext as ArchiveVerificationRow;
        if (row == null || _baselineService == null)
        {
            return;
        }

        // Marks the row busy; ApplyAcceptance sets it idle again on success, the Exception catch
        // on failure.
        row.IsIdle = false;
        try
        {
            // Unlike Accept all, this single call is awaited directly rather than through
            // Task.Run.
            var result = await _baselineService.AcceptExternalChangeAsync(row.FilePath, _cts.Token).ConfigureAwait(true);
            ApplyAcceptance(row, result);
        }
        catch (OperationCanceledException)
        {
            // Leave the finding exactly as it was rather than guessing what was accepted.
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not accept the external change to {FilePath}.", row.FilePath);
            row.Description = Localizer.TrFormat("ArchiveVerify_AcceptFailedFormat", ex.Message);
            row.IsIdle = true;
        }

        UpdateAcceptAllState();
    }

    /// <summary>
    /// Accepts every finding that can be accepted in one call on a worker thread.
    /// Failures are counted in the summary rather than thrown.
    /// </summary>
    private async void AcceptAllButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_baselineService == null)
        {
            return;
        }

        // A snapshot of the rows acceptable now; its order is the order of the paths sent below,
        // so results can be matched back by index.
        var pending = _rows.Where(row => row.CanAccept).ToList();
        if (pending.Count == 0)
        {
            return;
        }

        foreach (var row in pending)
        {
            // Every pending row is marked busy before the batch starts.
            row.IsIdle = false;
        }

        // Disabled for the whole batch; UpdateAcceptAllState at the end enables it again only if
        // some row can still be accepted.
        AcceptAllButton.IsEnabled = false;
        VerifyProgress.IsVisible = true;

        var progress = new Progress<ExternalChangeAcceptanceProgress>(value =>
        {
            VerifyProgress.Maximum = Math.Max(1, value.Total);
            VerifyProgress.Value = value.Done;
            StatusText.Text = Localizer.Instance.Format("ArchiveVerify_AcceptingFormat", value.Done, value.Total);
        });

        // Built from pending in the same order, so paths[i] belongs to pending[i].
        var paths = pending.Select(row => row.FilePath).ToList();
        var token = _cts.Token;
        try
        {
            var summary = await Task.Run(
                () => _baselineService.AcceptExternalChangesAsync(paths, progress, token),
                token).ConfigureAwait(true);

            // The summary holds one result per path in the order given, which is the order of pending.
            for (var index = 0; index < pending.Count; index++)
            {
                // With pending rows A and B, Results[0] goes to A and Results[1] to B;
                // ApplyAcceptance also sets each row idle again.
                ApplyAcceptance(pending[index], summary.Results[index]);
            }

            // Shows the counts of accepted files, retaken baselines and failures from the
            // service's summary.
            Finish(Localizer.Instance.Format("ArchiveVerify_AcceptSummaryFormat", summary.Accepted, summary.BaselinesRetaken, summary.Failed));
        }
        catch (OperationCanceledException)
        {
            // No per-row results exist on cancellation, so rows just become idle again with their
            // earlier description.
            foreach (var row in pending)
            {
                row.IsIdle = true;
            }

            Finish(Localizer.Tr("ArchiveVerify_Cancelled"));
        }
        catch (Exception ex)
        {
            // On failure no row is marked accepted; all pending rows return to idle and the
            // message is shown.
            Log.Warning(ex, "Could not accept the external changes in {CatalogFolderPath}.", _catalogFolderPath);
            foreach (var row in pending)
            {
                row.IsIdle = true;
            }

            Finish(Localizer.TrFormat("ArchiveVerify_AcceptFailedFormat", ex.Message));
        }

        UpdateAcceptAllState();
    }

    /// <summary>
    /// Puts one image's metadata back the way the baseline recorded it, once the user has
    /// acknowledged that originals may change.
    /// </summary>
    private async void RestoreButton_Click(object? sender, RoutedEventArgs e)
    {
        var row = (sender as Control)?.DataContext as ArchiveVerificationRow;
        if (row == null || _baselineService == null)
        {
            return;
        }

        // Declining the notice returns before the row is marked busy.
        if (!await OriginalsChangeNotice.EnsureAcknowledgedAsync(this).ConfigureAwait(true))
        {
            return;
        }

        row.IsIdle = false;
        try
        {
            // The digest read for this finding, when there is one: proof this is the copy the
            // user looked at, so a changed copy stops the restore.
            MetadataRestoreApproval? approval =
                string.IsNullOrEmpty(row.ObservedSha256) ? null : new MetadataRestoreApproval(row.ObservedSha256!);
            var result = await _baselineService.RestoreBaselineAsync(row.FilePath, approval, _cts.Token).ConfigureAwait(true);
            row.Description = DescribeRestore(result);
            // Only outcomes that the helper says may have changed the file mark the row resolved;
            // other outcomes only replace the description.
            if (MetadataRestoreOutcomes.TheFileMayBeSomethingElseNow(result.Outcome))
            {
                row.MarkResolved();
            }
        }
        catch (OperationCanceledException)
        {
            // Leave the finding exactly as it was rather than guessing what was restored.
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not restore the metadata baseline for {FilePath}.", row.FilePath);
            row.Description = Localizer.TrFormat("ArchiveVerify_RestoreFailedFormat", ex.Message);
        }

        // Reached on success, failure and cancellation alike, so the row always becomes idle again
        // here.
        row.IsIdle = true;
        UpdateAcceptAllState();
    }

    /// <summary>
    /// Maps one acceptance result onto its row: only Accepted calls MarkAccepted, passing whether
    /// the baseline was retaken, and every other outcome only replaces the description. The row is
    /// set idle in every case.
    /// </summary>
    private void ApplyAcceptance(ArchiveVerificationRow row, ExternalChangeAcceptance result)
    {
        switch (result.Outcome)
        {
            case ExternalChangeAcceptanceOutcome.Accepted:
                row.MarkAccepted(result.BaselineRetaken);
                break;

            // The file went away between the check and the answer.
            case ExternalChangeAcceptanceOutcome.Missing:
                row.Description = Localizer.Tr("ArchiveVerify_Kind_Missing");
                break;

            case ExternalChangeAcceptanceOutcome.Unreadable:
                row.Description = Localizer.Tr("ArchiveVerify_Kind_Unreadable");
                break;

            default:
                // A result with no message still formats, with an empty string in its place.
                row.Description = Localizer.TrFormat("ArchiveVerify_AcceptFailedFormat", result.Message ?? string.Empty);
                break;
        }

        row.IsIdle = true;
    }

    /// <summary>
    /// Shared ending for the check and the batch: shows the status, hides progress, disables Cancel
    /// and recomputes Accept all.
    /// </summary>
    private void Finish(string status)
    {
        StatusText.Text = status;
        VerifyProgress.IsVisible = false;
        CancelButton.IsEnabled = false;
        UpdateAcceptAllState();
    }

    /// <summary>
    /// Only once there is a baseline able to take a changed file's place, and only while a
    /// changed file is still standing to be accepted.
    /// </summary>
    private void UpdateAcceptAllState()
    {
        AcceptAllButton.IsEnabled = _baselineService != null && _rows.Any(row => row.CanAccept);
    }

    /// <summary>
    /// Whether a row can be accepted or restored is derived from the kind rather than trusted
    /// from the service.
    /// </summary>
    private ArchiveVerificationRow BuildRow(ArchiveVerificationFinding finding)
    {
        // Relative paths use '/' and are converted to the platform separator; on Windows, "C:\Cat"
        // and "2020/a.jpg" give "C:\Cat\2020\a.jpg". With no folder the relative path is used
        // alone.
        var absolutePath = Path.Combine(
            _catalogFolderPath ?? string.Empty,
            finding.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        // Only these three kinds can be accepted, and only when a baseline service exists;
        // Missing, Unreadable and any other kind cannot.
        var acceptable =
            (finding.Kind == ArchiveVerificationFindingKind.ChangedOutsideArchive ||
             finding.Kind == ArchiveVerificationFindingKind.MetadataOnly ||
             finding.Kind == ArchiveVerificationFindingKind.PixelsChanged) &&
            _baselineService != null;

        // Restore also needs acceptability; with a block service the file's metadata format must
        // resolve to something other than None, while without one the format is not checked.
        return new ArchiveVerificationRow(finding.RelativePath, absolutePath, Describe(finding))
        {
            ObservedSha256 = finding.ObservedSha256,
            CanAccept = acceptable,
            CanRestore = acceptable && (_blockService == null || _blockService.ResolveFormat(absolutePath) != MetadataBlockFormat.None),
        };
    }

    private static string Describe(ArchiveVerificationFinding finding)
    {
        // Kinds without a translation fall back to the enum name.
        string kind = finding.Kind switch
        {
            ArchiveVerificationFindingKind.ChangedOutsideArchive  => Localizer.Tr("ArchiveVerify_Kind_ChangedOutside"),
            ArchiveVerificationFindingKind.MetadataOnly           => Localizer.Tr("ArchiveVerify_Kind_MetadataOnly"),
            ArchiveVerificationFindingKind.PixelsChanged          => Localizer.Tr("ArchiveVerify_Kind_PixelsChanged"),
            ArchiveVerificationFindingKind.Missing                => Localizer.Tr("ArchiveVerify_Kind_Missing"),
            ArchiveVerificationFindingKind.Unreadable             => Localizer.Tr("ArchiveVerify_Kind_Unreadable"),
            _ => finding.Kind.ToString(),
        };

        // When a reference time exists it is shown in local time with the short "g" date-time
        // pattern of the current UI culture; otherwise only the kind is shown.
        return finding.ReferenceTakenAtUtc is { } seen
            ? Localizer.Instance.Format("ArchiveVerify_FindingDetailFormat", kind, seen.ToLocalTime().ToString("g", Localizer.Instance.CurrentCulture))
            : kind;
    }

    /// <summary>
    /// What the file says now, plainly; describes the state rather than claiming the restore
    /// succeeded.
    /// </summary>
    private static string DescribeRestore(MetadataRestoreResult result)
    {
        // Partial and uncertain outcomes, like unknown ones, carry the service's message, with an
        // empty string when it is null.
        return result.Outcome switch
        {
            MetadataRestoreOutcome.Restored => Localizer.Tr("ArchiveVerify_Restored"),
            MetadataRestoreOutcome.AlreadyMatches => Localizer.Tr("ArchiveVerify_RestoreAlreadyMatches"),
            MetadataRestoreOutcome.NoBaseline => Localizer.Tr("ArchiveVerify_RestoreNoBaseline"),
            MetadataRestoreOutcome.Unusable => Localizer.Tr("ArchiveVerify_RestoreUnusable"),
            MetadataRestoreOutcome.NotSupported => Localizer.Tr("ArchiveVerify_RestoreNotSupported"),
            MetadataRestoreOutcome.TargetChanged => Localizer.Tr("ArchiveVerify_RestoreTargetChanged"),
            MetadataRestoreOutcome.RestoredButNotPersisted => Localizer.TrFormat("ArchiveVerify_RestorePartlyFormat", result.Message ?? string.Empty),
            MetadataRestoreOutcome.RestoredButRemovalUncertain => Localizer.TrFormat("ArchiveVerify_RestoreUnknownFormat", result.Message ?? string.Empty),
            _ => Localizer.TrFormat("ArchiveVerify_RestoreFailedFormat", result.Message ?? string.Empty),
        };
    }

    /// <summary>
    /// Cancels the shared token, which stops a running check and any accept or restore still in
    /// flight.
    /// </summary>
    private void CancelButton_Click(object? sender, RoutedEventArgs e) => _cts.Cancel();

    /// <summary>
    /// Closing raises Closed, whose handler cancels the shared token.
    /// </summary>
    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();
}
