using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.App.Avalonia.Views;
using Xunit;

namespace SytaRio.Tests.Settings;

/// <summary>
/// The main window's "configure the AI provider" prompt resolves the settings window with its view
/// model and asks it to open on the AI provider tab before showing it.
/// </summary>
// The desktop's view models and windows share Avalonia's dispatcher: one at a time.
[Collection("Desktop")]
public sealed class SettingsWindowTests
{
    [Fact]
    public async Task The_settings_window_opens_on_the_ai_provider_tab_bound_to_its_view_model()
    {
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopApp).Assembly);

        await session.Dispatch(() =>
        {
            using var viewModel = new SettingsWindowViewModel();
            var window = new SettingsWindow(viewModel);

            window.SelectAiProviderTab();
            window.Show();

            Assert.Same(viewModel, window.DataContext);
            Assert.Same(window.FindControl<TabItem>("AiProviderTab"), window.FindControl<TabControl>("SettingsTabs")!.SelectedItem);
            window.Close();
        }, CancellationToken.None);
    }
}
