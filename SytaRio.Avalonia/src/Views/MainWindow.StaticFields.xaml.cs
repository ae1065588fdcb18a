using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SytaRio.Astro;
using SytaRio.Core.Models;
using SytaRio.Data;
using System.Collections.Concurrent;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : Window
{
    // Data formats for application-specific drag-and-drop payloads.
    // DataFormat<T> provides compile-time type safety for the format string.
    private static readonly DataFormat<string> SytaRioPathListFormat =
        DataFormat.CreateStringApplicationFormat("sytario.path-list");
    private static readonly DataFormat<string> SytaRioDropEffectFormat =
        DataFormat.CreateStringApplicationFormat("sytario.drop-effect");
    private static readonly DataFormat<string> SytaRioSourceFormat =
        DataFormat.CreateStringApplicationFormat("sytario.source");
    private static readonly DataFormat<string> SytaRioOriginFormat =
        DataFormat.CreateStringApplicationFormat("sytario.drag-origin");
    /// <summary>
    /// Each payload part gets its own application format so a drop target can check for and read
    /// only the parts it needs.
    /// </summary>
    private static readonly DataFormat<string> SytaRioTransferGrantFormat =
        DataFormat.CreateStringApplicationFormat("sytario.transfer-grant");
    // Filter-menu entries for the badge states the gallery can display,
    // so the user can isolate one state.
    private static readonly (string Code, string Description)[] SupportedBadgeFilterOptions =
    [
        ("ai_draft", "AI attribution draft"),
        ("ai_error", "AI generation error"),
        ("metadata_draft", "Unsaved metadata edits"),
        ("review_po", "Possible out of focus"),
        ("review_pc", "Correctable composition"),
        ("review_pi", "Invalid composition"),
        ("video", "Video files"),
    ];
    /// <summary>
    /// Windows file systems usually treat paths case-insensitively, so time-lapse paths compare
    /// ignoring case there and exactly elsewhere.
    /// </summary>
    private static readonly StringComparer TimelapsePathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    // The automatic startup pollers must not pile more work onto the database and
    // thread pool during the first seconds everything else is competing for the
    // same resources.
    private static readonly TimeSpan AutomaticUpdateCheckStartupDelay = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Clears the drag flag on release so later pointer moves are not treated as a continuing
    /// title-bar drag.
    /// </summary>
    private void OnTitleBarPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (isTitleBarDragging)
            isTitleBarDragging = false;
    }

    private void FocusBreadcrumbPathForEditing()
    {
        // Focus comes before SelectAll so the selection lands in the box that is about to receive
        // keystrokes.
        BreadcrumbPathTextBox.Focus(NavigationMethod.Unspecified);
        // Selecting the whole path lets typing replace it outright instead of inserting at the
        // caret.
        BreadcrumbPathTextBox.SelectAll();
    }

    // Watermark-form defaults chosen once per app run and then reused by every
    // other image's Watermark dialog ("last used" values), instead of resetting
    // to the built-in defaults each time.
    private static WatermarkSettings s_lastWatermarkSettings = new();
    /// <summary>
    /// Output choices are remembered for the rest of the run alongside the watermark settings;
    /// being static, they are shared by every window instance.
    /// </summary>
    private static WatermarkOutputOptions s_lastWatermarkOutput = new();
    /// <summary>
    /// Follows FolderPaths.Comparison so watermark path matching agrees with how folder paths are
    /// compared elsewhere.
    /// </summary>
    private static readonly StringComparer WatermarkPathComparer =
        StringComparer.FromComparison(FolderPaths.Comparison);

}
