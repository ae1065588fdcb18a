/*
 * Code-behind for the settings window, which binds to a SettingsWindowViewModel and passes each
 * button click on to one of its async methods. When the view-model constructor is used, opening
 * the window runs a fixed load sequence, and closing it disposes the view model. Every handler
 * reads the view model from DataContext and does nothing if none is set. Exceptions from the
 * settings load and from save are caught and shown through StatusMessage.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// If a window is built with this constructor alone, DataContext stays unset, so ViewModel is
    /// null and every click handler returns without acting.
    /// </summary>
    public SettingsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The container builds the window with its view model; the window loads the settings when it
    /// opens and disposes the view model when it closes.
    /// </summary>
    public SettingsWindow(SettingsWindowViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        // LoadAsync runs each time Opened fires. ConfigureAwait(true) resumes on the captured UI
        // context, so the view model's property updates happen on the UI thread.
        Opened += async (_, _) => await LoadAsync(viewModel).ConfigureAwait(true);
        // The window disposes the view model it was given, so that instance should not be reused
        // after the window closes.
        Closed += (_, _) => viewModel.Dispose();
    }

    /// <summary>
    /// Yields null when DataContext is missing or of another type; each handler checks for this
    /// before calling into the view model.
    /// </summary>
    private SettingsWindowViewModel? ViewModel => DataContext as SettingsWindowViewModel;

    /// <summary>
    /// Opens the window on the AI provider tab.
    /// </summary>
    public void SelectAiProviderTab() => SettingsTabs.SelectedItem = AiProviderTab;

    /// <summary>
    /// Opens the window on the packages tab.
    /// </summary>
    public void SelectPackagesTab() => SettingsTabs.SelectedItem = PackagesTab;

    /// <summary>
    /// Steps run one after another, each awaited before the next starts. Only the first step is
    /// wrapped in a try block; its error message goes to StatusMessage, and the later steps still
    /// run.
    /// </summary>
    private static async Task LoadAsync(SettingsWindowViewModel viewModel)
    {
        try
        {
            await viewModel.LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            viewModel.StatusMessage = ex.Message;
        }

        // Runs after the settings load whether that load succeeded or failed.
        viewModel.RefreshLicenseDisplay();
        await viewModel.LoadLocalAiAsync().ConfigureAwait(true);
        await viewModel.LoadAnalysisPackageAsync().ConfigureAwait(true);
        await viewModel.LoadUpscalePackageAsync().ConfigureAwait(true);
        await viewModel.LoadAstroPackageAsync().ConfigureAwait(true);
        await viewModel.LoadUpscaleAccelerationAsync().ConfigureAwait(true);
        await viewModel.LoadGeoPackagesAsync().ConfigureAwait(true);
    }

    private void Back_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Catching here means a failed save shows its message in StatusMessage instead of leaving this
    /// async void handler.
    /// </summary>
    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } viewModel)
        {
            return;
        }

        try
        {
            await viewModel.SaveAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            viewModel.StatusMessage = ex.Message;
        }
    }

    private async void InstallSelectedPack_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
            await viewModel.InstallManagedAsync(viewModel.SelectedPack?.PackId, null, CancellationToken.None).ConfigureAwait(true);
    }

    private async void UpdateRuntime_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
            await viewModel.UpdateRuntimeAsync(null, CancellationToken.None).ConfigureAwait(true);
    }

    private async void RollbackRuntime_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
            await viewModel.RollbackRuntimeAsync().ConfigureAwait(true);
    }

    private async void StopServer_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
            await viewModel.StopServerAsync().ConfigureAwait(true);
    }

    private async void InstallAnalysisPackage_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
            await viewModel.InstallAnalysisPackageAsync(null, CancellationToken.None).ConfigureAwait(true);
    }

    private async void RemoveAnalysisPackage_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
            await viewModel.RemoveAnalysisPackageAsync().ConfigureAwait(true);
    }

    private async void InstallUpscalePackage_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
            await viewModel.InstallUpscalePackageAsync(null, CancellationToken.None).ConfigureAwait(true);
    }

    private async void RemoveUpscalePackage_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
            await viewModel.RemoveUpscalePackageAsync().ConfigureAwait(true);
    }

    private async void InstallAstroPackage_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
            await viewModel.InstallAstroPackageAsync(null, CancellationToken.None).ConfigureAwait(true);
    }

    private async void RemoveAstroPackage_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
            await viewModel.RemoveAstroPackageAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Lite and Extended geo packages share the same install and remove methods and differ only in
    /// the GeoPackageType argument.
    /// </summary>
    private async void InstallLiteGeo_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
            await viewModel.InstallGeoPackageAsync(GeoPackageType.Lite, null, CancellationToken.None).ConfigureAwait(true);
    }

    private async void RemoveLiteGeo_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
            await viewModel.RemoveGeoPackageAsync(GeoPackageType.Lite).ConfigureAwait(true);
    }

    private async void InstallExtendedGeo_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
            await viewModel.InstallGeoPackageAsync(GeoPackageType.Extended, null, CancellationToken.None).ConfigureAwait(true);
    }

    private async void RemoveExtendedGeo_Click(object? sender, RoutedEventArgs e)
    {
        // Same call as RemoveLiteGeo_Click, but removes the Extended package.
        if (ViewModel is { } viewModel)
            await viewModel.RemoveGeoPackageAsync(GeoPackageType.Extended).ConfigureAwait(true);
    }
}
