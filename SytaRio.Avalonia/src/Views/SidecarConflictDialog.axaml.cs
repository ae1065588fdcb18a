/*
 * Asks the user how to resolve a sidecar conflict for one master file and returns the choice as
 * the dialog result. The request constructor picks the headline, body and button labels from the
 * conflict kind, and decides which resolution each button stands for. It also lists each sidecar
 * with its size and local modified time. A button click closes the window with that resolution,
 * plus a remembered mode only when the remember checkbox is shown and ticked.
 */
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace SytaRio.App.Avalonia.Views;

public partial class SidecarConflictDialog : Window
{
    /// <summary>
    /// The competing-sidecars case hides the secondary button, so there _secondary keeps this
    /// KeepCurrent default.
    /// </summary>
    private SidecarResolution _primary = SidecarResolution.KeepCurrent;
    private SidecarResolution _secondary = SidecarResolution.KeepCurrent;

    public SidecarConflictDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the named controls exist before they are filled
    /// in.
    /// </summary>
    public SidecarConflictDialog(SidecarConflictRequest request) : this()
    {
        ArgumentNullException.ThrowIfNull(request);
        var name = Path.GetFileName(request.MasterPath);
        // Any kind other than the two named ones takes the default branch. That branch hides the
        // remember checkbox, so its answers are never remembered.
        switch (request.Conflict.Kind)
        {
            case SidecarConflictKind.CompetingSidecars:
                HeadlineText.Text = Localizer.Tr("SidecarConflict_CompetingHeadline");
                BodyText.Text = Localizer.Instance.Format("SidecarConflict_CompetingBody", name);
                PrimaryButton.Content = Localizer.Tr("SidecarConflict_Continue");
                SecondaryButton.IsVisible = false;
                _primary = SidecarResolution.KeepCurrent;
                break;
            case SidecarConflictKind.CatalogBehindDisk:
                HeadlineText.Text = Localizer.Tr("SidecarConflict_CatalogBehindHeadline");
                BodyText.Text = Localizer.Instance.Format("SidecarConflict_CatalogBehindBody", name);
                PrimaryButton.Content = Localizer.Tr("SidecarConflict_TakeFile");
                SecondaryButton.Content = Localizer.Tr("SidecarConflict_KeepCatalog");
                // Here the primary button adopts the sidecar, while in the default branch the
                // roles are swapped and primary keeps the catalog.
                _primary = SidecarResolution.AdoptFromSidecar;
                _secondary = SidecarResolution.KeepCatalog;
                break;
            default:
                HeadlineText.Text = Localizer.Tr("SidecarConflict_DraftHeadline");
                BodyText.Text = Localizer.Instance.Format("SidecarConflict_DraftBody", name);
                PrimaryButton.Content = Localizer.Tr("SidecarConflict_KeepEdits");
                SecondaryButton.Content = Localizer.Tr("SidecarConflict_DiscardEdits");
                _primary = SidecarResolution.KeepCatalog;
                _secondary = SidecarResolution.AdoptFromSidecar;
                RememberCheck.IsVisible = false;
                break;
        }

        FileList.ItemsSource = Describe(request.Inventory);
    }

    /// <summary>
    /// One readable line per sidecar in the inventory, tagged as primary or ignored.
    /// </summary>
    private static IReadOnlyList<string> Describe(SidecarInventory inventory)
        => inventory.Sidecars.Select(sidecar =>
            Localizer.Instance.Format(
                "SidecarConflict_FileLine",
                Path.GetFileName(sidecar.Path) + "  ("
                + Localizer.Tr(sidecar.IsPrimary ? "SidecarConflict_PrimaryTag" : "SidecarConflict_IgnoredTag") + ")",
                FormatSize(sidecar.Size),
                sidecar.ModifiedUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)))
            .ToList();

    /// <summary>
    /// Uses one decimal at most and switches to kilobytes at 1024 bytes. For example, 1023 gives
    /// "1023 B", 1536 gives "1.5 KB" and 2048 gives "2 KB".
    /// </summary>
    private static string FormatSize(long bytes)
        => bytes >= 1024 ? $"{bytes / 1024.0:0.#} KB" : $"{bytes} B";

    private void PrimaryButton_Click(object? sender, RoutedEventArgs e) => Answer(_primary);

    private void SecondaryButton_Click(object? sender, RoutedEventArgs e) => Answer(_secondary);

    private void Answer(SidecarResolution resolution)
    {
        // Checking IsVisible keeps a ticked but hidden checkbox from producing a remembered mode.
        var answer = new SidecarConflictAnswer
        {
            Resolution = resolution,
            RememberForThisCatalog = RememberCheck.IsVisible && RememberCheck.IsChecked == true
                ? ModeFor(resolution)
                : null
        };
        Close(answer);
    }

    /// <summary>
    /// Only KeepCatalog maps to KeepCatalogEdits. Both AdoptFromSidecar and KeepCurrent map to
    /// AlwaysAdoptFromSidecar.
    /// </summary>
    private static SidecarResolutionMode ModeFor(SidecarResolution resolution)
        => resolution == SidecarResolution.KeepCatalog
            ? SidecarResolutionMode.KeepCatalogEdits
            : SidecarResolutionMode.AlwaysAdoptFromSidecar;
}
