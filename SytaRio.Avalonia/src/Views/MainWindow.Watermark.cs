using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Watermarks the selected images: the dialog picks the stamp and where the copies go, then the
/// batch runs behind a progress window; each file is claimed so it is never watermarked twice at once.
/// </summary>
public partial class MainWindow
{
    private async Task WatermarkSelectionAsync()
    {
        if (DataContext is not MainWindowViewModel viewModel)
            return;

        var services = App.Services;
        var service = services?.GetService<IWatermarkService>();
        if (service is null)
        {
            ReportPendingOrError(Localizer.TrFormat("Msg_WatermarkFailed", Localizer.Tr("MainWindow_Watermark_Unavailable")));
            return;
        }

        var state = new WatermarkRunState { window = this, service = service };
        // Paths are merged with WatermarkPathComparer, so a file selected twice is claimed and
        // processed once.
        var selected = viewModel.GetSelectedImages()
            .Select(image => image.FilePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(WatermarkPathComparer)
            .ToList();
        if (selected.Count == 0)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_NoImagesSelected"));
            return;
        }

        // Files already being watermarked by an earlier run are left out of this one.
        var reserved = selected.Where(state.TryMarkInFlight).ToList();
        // When every selected file is already claimed by another run, nothing is shown and nothing
        // is reported; this return sits before the try, so no claim is released.
        if (reserved.Count == 0)
            return;

        try
        {
            var dialog = new WatermarkDialog(
                reserved,
                service,
                services?.GetService<IWatermarkPresetStore>(),
                services?.GetService<IWatermarkFontCatalog>(),
                new WatermarkSettings(),
                new WatermarkOutputOptions());
            // Dismissing the dialog runs nothing and leaves sources and choice unset.
            if (await dialog.ShowDialog<WatermarkDialogResult?>(this) is not { } choice)
                return;

            state.sources = reserved;
            state.choice = choice;
            var run = new WatermarkApplyRun { state = state };
            var completed = await RunWithProgressWindowAsync(
                Localizer.Tr("MainWindow_Menu_Watermark"),
                Localizer.Tr("MainWindow_Watermark_Preparing"),
                reserved.Count,
                isCancelable: true,
                hint: null,
                run.RunAsync);
            // A cancelled run, or one without a result, ends with no status message and no
            // refresh.
            if (!completed || run.result is not { } result)
                return;

            // Only the first failed file is described; the other failures appear only in the
            // count.
            var firstFailure = result.Files.FirstOrDefault(file => !file.Succeeded);
            viewModel.StatusMessage = firstFailure is null
                ? Localizer.TrFormat("MainWindow_Watermark_DoneFormat", result.Written)
                : Localizer.TrFormat("MainWindow_Watermark_DoneWithFailuresFormat", result.Written, result.Failed,
                    WatermarkFailureText.Describe(firstFailure));
            await viewModel.RefreshAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Watermarking the selection failed.");
            ReportPendingOrError(Localizer.TrFormat("Msg_WatermarkFailed", ex.Message));
        }
        finally
        {
            // Claims are released in finally, so a dismissed dialog, a cancelled run or an
            // exception still frees these paths for a later watermark run.
            foreach (var path in reserved)
                _watermarkInFlight.Remove(path);
        }
    }
}
