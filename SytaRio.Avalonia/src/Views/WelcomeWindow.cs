/*
 * Shows a modal welcome dialog with a trial-length notice and a "don't show again" checkbox, whose
 * state is stored through the navigation-state service resolved from App.Services.
 * ShouldShowAtStartupAsync decides whether to show it at all. ShowAsync builds the window, loads
 * the stored preference into the checkbox, waits for the dialog to close, then writes the
 * preference back only if it changed. Each settings access logs failures and carries on; when the
 * service is absent, the dialog is not shown and nothing is saved.
 */
using Avalonia.Controls;
using Avalonia.Input;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Services.Trial;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Threading.Tasks;

namespace SytaRio.App.Avalonia.Views;

public partial class WelcomeWindow : Window
{
    private const string ContactMailAddress = "ask@mail.example";

    /// <summary>
    /// Preference as read before the dialog opened, kept so that saving can skip a write when the
    /// checkbox is left unchanged.
    /// </summary>
    private bool suppressedOnOpen;

    public WelcomeWindow()
    {
        InitializeComponent();
        // The property has no setter, so the day count is resolved once here, before the window
        // binds to itself.
        TrialNoticeText = Localizer.TrFormat("Welcome_Body_Trial", TrialDays());
        DataContext = this;
    }

    public string TrialNoticeText { get; }

    public string ContactAddress => ContactMailAddress;

    public static async Task<bool> ShouldShowAtStartupAsync()
    {
        try
        {
            if (App.Services?.GetService<INavigationStateService>() is not { } settings)
            {
                return false;
            }

            // A stored null counts as not suppressed, so the dialog shows; a missing service or a
            // read failure returns false and suppresses it.
            return await settings.GetWelcomeNoticeSuppressedAsync().ConfigureAwait(true) is not true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not read the welcome-note preference");
            return false;
        }
    }

    public static async Task ShowAsync(Window owner)
    {
        var window = new WelcomeWindow();
        // Loading must come before ShowDialog so the checkbox shows the stored state; saving runs
        // only after the dialog has closed.
        await window.LoadSuppressionStateAsync();
        await window.ShowDialog(owner);
        await window.SaveSuppressionStateAsync();
    }

    private async Task LoadSuppressionStateAsync()
    {
        try
        {
            if (App.Services?.GetService<INavigationStateService>() is not { } settings)
            {
                return;
            }

            // A null result maps to false, matching an unchecked box.
            suppressedOnOpen = await settings.GetWelcomeNoticeSuppressedAsync().ConfigureAwait(true) is true;
            DontShowAgainCheckBox.IsChecked = suppressedOnOpen;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not read the welcome-note preference");
        }
    }

    private async Task SaveSuppressionStateAsync()
    {
        var hide = DontShowAgainCheckBox.IsChecked == true;
        // For example, if the stored value was true and the box is still checked, nothing is
        // written.
        if (hide == suppressedOnOpen)
        {
            return;
        }

        try
        {
            if (App.Services?.GetService<INavigationStateService>() is { } settings)
            {
                await settings.SaveWelcomeNoticeSuppressedAsync(hide).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not save the welcome-note preference");
        }
    }

    private static int TrialDays()
    {
        var duration = App.Services?.GetService<ITrialService>()?.Options.Duration
                       ?? TrialOptions.Default.Duration;

        // Rounds to whole days with a floor of one, so 14.6 days gives 15 and 12 hours gives 0,
        // raised to 1.
        return Math.Max(1, (int)Math.Round(duration.TotalDays));
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private async void ContactButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            if (TopLevel.GetTopLevel(this)?.Launcher is { } launcher)
            {
                // Exceptions are caught here because this handler is async void and would
                // otherwise raise them on the UI context.
                await launcher.LaunchUriAsync(new Uri("mailto:" + ContactMailAddress));
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to open a mail client for {Address}", ContactMailAddress);
        }
    }

    /// <summary>
    /// Closing completes ShowDialog, which lets ShowAsync go on to save the preference.
    /// </summary>
    private void CloseButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
