/*
 * Shows a read-only result window for one integration record. The constructor loads the preview
 * and rejection-map bitmaps from paths relative to the catalog folder, then sets the window itself
 * as DataContext so the XAML bindings read its computed properties. Each text property formats
 * record fields through localized format strings in the current culture, and Details and Frames
 * rebuild their lists on every read. An optional waited span, when given, replaces the record's
 * "total" stage time in the summary and in the per-frame figure. The buttons reveal the first
 * output in the platform's file manager, drag the window by its title bar, and close it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;
using SytaRio.Core.Text;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

/// <summary>The navigable account of an integration: the image, the rejection map, every number.</summary>
public partial class AstroResultWindow : Window
{
    /// <summary>
    /// Root folder that the preview, rejection map and output paths are combined with; it is empty
    /// in the loader constructor.
    /// </summary>
    private readonly string _catalogFolder;
    private readonly AstroIntegrationRecord _record;
    /// <summary>
    /// Caller-measured duration; when null, the summary and per-frame figures fall back to the
    /// recorded "total" stage time.
    /// </summary>
    private readonly TimeSpan? _waited;

    /// <summary>Parameterless constructor for the Avalonia XAML loader; it has no record and no DataContext.</summary>
    public AstroResultWindow()
    {
        InitializeComponent();
        _catalogFolder = string.Empty;
        _record = new AstroIntegrationRecord();
    }

    public AstroResultWindow(string catalogFolder, AstroIntegrationRecord record, TimeSpan? waited = null)
    {
        InitializeComponent();
        _catalogFolder = catalogFolder;
        _record = record;
        _waited = waited;
        // Preview and RejectionMap are get-only and raise no change notification, so they are
        // filled before DataContext is assigned.
        Preview = Load(record.PreviewPath);
        RejectionMap = Load(record.RejectionMapPath);
        DataContext = this;
    }

    public Bitmap? Preview { get; }
    public Bitmap? RejectionMap { get; }
    public bool HasRejectionMap => RejectionMap is not null;

    public string SummaryText => string.Format(CultureInfo.CurrentCulture,
        Localizer.Tr("Astro_Result_Summary_Format"), _record.IncludedFrameCount,
        _waited is { } waited ? DurationText.Format(waited) : DurationText.Format(TotalMilliseconds));

    /// <summary>
    /// A missing "total" key yields 0, which drops the stage percentages and the total, waited and
    /// per-frame rows from Details.
    /// </summary>
    private long TotalMilliseconds => _record.StageMilliseconds.GetValueOrDefault("total");

    public string RejectedText
    {
        get
        {
            // The share is taken over rejected plus contributing samples; for example, 50 rejected
            // and 950 contributing give 5%. With no samples considered it reports 0 rather than
            // dividing by zero.
            var considered = _record.RejectedSampleCount + _record.ContributingSampleCount;
            return string.Format(CultureInfo.CurrentCulture, Localizer.Tr("Astro_Result_Rejected_Format"),
                _record.RejectedSampleCount,
                considered > 0 ? _record.RejectedSampleCount * 100.0 / considered : 0);
        }
    }

    public string UncoveredText => string.Format(CultureInfo.CurrentCulture,
        Localizer.Tr("Astro_Result_Uncovered_Format"), _record.UncoveredPixelCount);

    public IReadOnlyList<Detail> Details
    {
        get
        {
            var details = new List<Detail>
            {
                new(Localizer.Tr("Astro_Integrate_Method"), _record.Options.Method.ToString()),
                new(Localizer.Tr("Astro_Integrate_ClipSigma"), _record.Options.ClipSigma.ToString("0.0", CultureInfo.CurrentCulture)),
                new(Localizer.Tr("Astro_Result_Detail_Reference"), Path.GetFileName(_record.ReferenceRelativePath)),
                new(Localizer.Tr("Astro_Result_Detail_Size"), $"{_record.Width} × {_record.Height}"),
                new(Localizer.Tr("Astro_Result_Detail_Mode"), $"{_record.StackMode}, {_record.StripRows} × {_record.StripCount}"),
                new(Localizer.Tr("Astro_Result_Detail_Precision"), _record.PrecisionPolicy),
                new(Localizer.Tr("Astro_Result_Detail_Version"), _record.SytaRioVersion),
            };
            // Shown in binary gigabytes, so 3221225472 bytes reads as 3.0 GB; a zero or negative
            // count hides the row.
            if (_record.ScratchBytes > 0)
                details.Add(new(Localizer.Tr("Astro_Integrate_Scratch"),
                    string.Format(CultureInfo.CurrentCulture, "{0:0.0} GB", _record.ScratchBytes / 1024.0 / 1024.0 / 1024.0)));

            // Stages are listed in this fixed order whatever the dictionary order is, and stages
            // the record lacks are skipped.
            foreach (var (key, resource) in new[]
                     { ("decode", "Astro_Result_Stage_Decode"), ("combine", "Astro_Result_Stage_Combine"),
                       ("tighten", "Astro_Result_Stage_Tighten"), ("write", "Astro_Result_Stage_Write") })
            {
                if (!_record.StageMilliseconds.TryGetValue(key, out var milliseconds)) continue;
                // Each stage also shows its share of the total; for example, 1500 ms of 6000 ms
                // gives 25%. Without a total, only the duration is shown.
                details.Add(new(Localizer.Tr(resource),
                    TotalMilliseconds > 0
                        ? string.Format(CultureInfo.CurrentCulture, Localizer.Tr("Astro_Result_Stage_Format"),
                            DurationText.Format(milliseconds), milliseconds * 100.0 / TotalMilliseconds)
                        : DurationText.Format(milliseconds)));
            }

            if (TotalMilliseconds > 0)
            {
                details.Add(new(Localizer.Tr("Astro_Result_Stage_Total"), DurationText.Format(TotalMilliseconds)));
                if (_waited is { } waited) details.Add(new(Localizer.Tr("Astro_Result_Stage_Waited"), DurationText.Format(waited)));
                // This guard keeps the per-frame division away from zero; note that a waited span
                // alone does not add this row when the total is 0.
                if (_record.IncludedFrameCount > 0)
                {
                    // For example, 120 s waited over 40 included frames gives 3 s per frame.
                    var wall = _waited?.TotalSeconds ?? TotalMilliseconds / 1000.0;
                    details.Add(new(Localizer.Tr("Astro_Result_Stage_PerFrame"),
                        string.Format(CultureInfo.CurrentCulture, Localizer.Tr("Astro_Result_Seconds_Format"),
                            wall / _record.IncludedFrameCount)));
                }
            }

            // Each output gets its own row, and all of them share one label.
            details.AddRange(_record.Outputs.Select(o => new Detail(Localizer.Tr("Astro_Result_Detail_Output"), o)));
            return details;
        }
    }

    /// <summary>
    /// Included frames show their weight as a whole percent (0.834 becomes 83%) at full opacity;
    /// excluded frames show their reason, dimmed to 0.55.
    /// </summary>
    public IReadOnlyList<FrameLine> Frames => _record.Frames.Select(f => new FrameLine(
        Path.GetFileName(f.RelativePath),
        f.Included ? string.Format(CultureInfo.CurrentCulture, "{0:0}%", f.Weight * 100.0) : ExclusionText(f.ExclusionReason),
        f.Included ? 1.0 : 0.55)).ToList();

    /// <summary>
    /// Any reason not listed here maps to an empty label.
    /// </summary>
    private static string ExclusionText(AstroExclusionReason reason) => reason switch
    {
        AstroExclusionReason.UserExcluded => Localizer.Tr("Astro_Exclusion_UserExcluded"),
        AstroExclusionReason.QualityRejected => Localizer.Tr("Astro_Exclusion_QualityRejected"),
        AstroExclusionReason.RegistrationFailed => Localizer.Tr("Astro_Exclusion_RegistrationFailed"),
        AstroExclusionReason.NotRegistered => Localizer.Tr("Astro_Exclusion_NotRegistered"),
        AstroExclusionReason.Unreadable => Localizer.Tr("Astro_Exclusion_Unreadable"),
        _ => string.Empty,
    };

    /// <summary>
    /// Returns null for a blank path, a missing file or a file Bitmap cannot open. The failure is
    /// logged at debug level, so the window still opens without that image.
    /// </summary>
    private Bitmap? Load(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return null;
        var path = Path.Combine(_catalogFolder, relativePath);
        try { return File.Exists(path) ? new Bitmap(path) : null; }
        catch (Exception ex) { Log.Debug(ex, "[ASTRO] {Path} could not be shown.", path); return null; }
    }

    private void RevealButton_Click(object? sender, RoutedEventArgs e)
    {
        // Only the first output is revealed; with no outputs the click does nothing.
        var output = _record.Outputs.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(output)) return;
        var path = Path.Combine(_catalogFolder, output);
        try
        {
            // On Windows, Explorer selects the file; on macOS, open -R reveals it. Elsewhere the
            // containing directory is opened through the shell, or the path itself if it has no
            // directory part. Failures are logged and not rethrown.
            if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS()) Process.Start("open", $"-R \"{path}\"");
            else Process.Start(new ProcessStartInfo(Path.GetDirectoryName(path) ?? path) { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Warning(ex, "[ASTRO] {Path} could not be revealed.", path); }
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts the window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>A figure and its label, as rows in the account.</summary>
    public sealed record Detail(string Label, string Value);

    /// <summary>A frame in the set, with its weight or the reason it was left out.</summary>
    public sealed record FrameLine(string Label, string Value, double Opacity);
}
