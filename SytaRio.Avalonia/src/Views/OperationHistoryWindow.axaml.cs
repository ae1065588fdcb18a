/*
 * Shows a read-only list of the operation history recorded for one catalog folder. The
 * two-argument constructor stores the gate and folder path and hooks Opened. On first open,
 * LoadAsync asks the gate for history with a limit of 50, running the call on a thread-pool task.
 * An empty result or a failed read shows a localized message instead of the list. Otherwise each
 * record becomes a display row with culture-formatted time and count and localized kind, status
 * and undo text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// A read-only report of the operation history recorded for a catalog.
/// </summary>
public partial class OperationHistoryWindow : Window
{
    private readonly IOperationGate? _gate;
    private readonly string? _catalogFolderPath;

    /// <summary>
    /// Leaves _gate null and hooks no Opened handler, so this constructor alone never loads
    /// history.
    /// </summary>
    public OperationHistoryWindow()
    {
        InitializeComponent();
    }

    public OperationHistoryWindow(IOperationGate gate, string catalogFolderPath)
        : this()
    {
        _gate = gate;
        _catalogFolderPath = catalogFolderPath;
        CatalogText.Text = catalogFolderPath ?? string.Empty;
        Opened += OnOpened;
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        // Unhooking first means the load runs once, even if Opened is raised again.
        Opened -= OnOpened;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_gate is null || string.IsNullOrWhiteSpace(_catalogFolderPath))
        {
            ShowEmpty(Localizer.Tr("History_NoCatalog"));
            return;
        }

        IReadOnlyList<OperationRecord> operations;
        try
        {
            // The local carries the already-checked non-blank path into the background lambda.
            string catalogFolderPath = _catalogFolderPath;
            // The 50 is the limit passed to the gate, and default means the call cannot be
            // cancelled. The await returns to the UI context before the controls below are
            // touched.
            operations = await Task.Run(() => _gate.GetHistoryAsync(catalogFolderPath, 50, default));
        }
        catch (Exception ex)
        {
            Log.Warning(
                ex,
                "Could not read the operation history for {CatalogFolderPath}.",
                _catalogFolderPath);
            // A failed read looks like an empty history to the user; the exception is only logged.
            ShowEmpty(Localizer.Tr("History_Empty"));
            return;
        }

        if (operations.Count == 0)
        {
            ShowEmpty(Localizer.Tr("History_Empty"));
            return;
        }

        EmptyText.IsVisible = false;
        OperationsList.ItemsSource = operations
            .Select(BuildRow)
            .ToList();
    }

    private void ShowEmpty(string message)
    {
        EmptyText.Text = message;
        EmptyText.IsVisible = true;
        // Clearing ItemsSource stops earlier rows from staying visible under the message.
        OperationsList.ItemsSource = null;
    }

    private static OperationHistoryRow BuildRow(OperationRecord operation)
    {
        DateTime planned = operation.PlannedAtUtc.ToLocalTime();
        // The "g" pattern gives short date plus short time in the current UI culture.
        string plannedText = planned.ToString("g", Localizer.Instance.CurrentCulture);
        string items = operation.ItemCount.ToString(Localizer.Instance.CurrentCulture);
        string undoText = Localizer.Tr(operation.IsUndoable
            ? "History_UndoAvailable"
            : "History_UndoUnavailable");

        return new OperationHistoryRow(
            plannedText,
            DescribeKind(operation.Kind),
            items,
            DescribeStatus(operation),
            undoText,
            operation.VerificationNote);
    }

    /// <summary>
    /// Only two kinds have translations; any other kind string is shown unchanged.
    /// </summary>
    private static string DescribeKind(string kind) => kind switch
    {
        "MetadataEdit" => Localizer.Tr("Recovery_Kind_MetadataEdit"),
        "MetadataBatchEdit" => Localizer.Tr("Recovery_Kind_MetadataBatchEdit"),
        _ => kind,
    };

    private static string DescribeStatus(OperationRecord operation)
    {
        string? verified = DescribeVerification(operation.VerificationNote);
        // The resource key comes from the status, so a Status of X looks up History_Status_X.
        string status = Localizer.Tr($"History_Status_{operation.Status}");
        return verified is null
            ? status
            : $"{status} · {verified}";
    }

    private static string? DescribeVerification(string? note)
    {
        if (string.IsNullOrWhiteSpace(note))
        {
            return null;
        }

        // Prefix checks are ordinal and case-sensitive; a note matching none adds nothing to the
        // status, though the raw note still fills its own column.
        if (note.StartsWith("inconsistent", StringComparison.Ordinal))
        {
            return Localizer.Tr("History_Verification_Inconsistent");
        }

        if (note.StartsWith("not fully proven", StringComparison.Ordinal))
        {
            return Localizer.Tr("History_Verification_NotFullyProven");
        }

        if (note.StartsWith("not verified", StringComparison.Ordinal))
        {
            return Localizer.Tr("History_Verification_NotVerified");
        }

        return null;
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();
}
