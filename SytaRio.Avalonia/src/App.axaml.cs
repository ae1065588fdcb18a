using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Bootstrap;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.App.Avalonia.Views;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace SytaRio.App.Avalonia;

public partial class App : Application
{
    /// <summary>
    /// Static so the static shutdown method can reach it. It is set only after startup succeeds and
    /// is cleared on Exit.
    /// </summary>
    private static AvaloniaAppBootstrapper? bootstrapper;
    private static Task? desktopShutdown;

    /// <summary>The desktop's service container; null until startup has connected to the engine.</summary>
    public static IServiceProvider? Services { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing the main window ends the application. Other windows do not keep it alive.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            var startup = new AvaloniaAppBootstrapper();
            try
            {
                startup.Initialize();
            }
            catch (DesktopStartupCancelledException)
            {
                // An update has reserved the installation: no desktop UI may be created.
                startup.Dispose();
                // Posted rather than called directly, so shutdown with code 0 runs after framework
                // initialization has finished.
                Dispatcher.UIThread.Post(() => desktop.Shutdown(0));
                base.OnFrameworkInitializationCompleted();
                return;
            }
            catch (EngineStartupException)
            {
                startup.Dispose();
                desktop.MainWindow = CreateStartupErrorWindow(Localizer.Tr("Engine_StartupError_Message"));
                // Closing the error window ends the process with exit code 1.
                desktop.MainWindow.Closed += (_, _) => desktop.Shutdown(1);
                base.OnFrameworkInitializationCompleted();
                return;
            }

            // Stored only after a successful Initialize, so shutdown finds it null when startup
            // failed or was cancelled.
            bootstrapper = startup;
            Services = startup.Services;
            // Applied before the main window is built, so the window is created in the saved
            // language.
            ApplySavedUiLanguage(startup.Services);
            desktop.MainWindow = new MainWindow(startup.Services.GetRequiredService<MainWindowViewModel>());
            OperationRecoveryWindow.OfferRecoveryOnCatalogOpen(desktop.MainWindow, startup.Services);
            StartLicensing(startup.Services);
            desktop.Exit += (_, _) =>
            {
                Services = null;
                bootstrapper = null;
                startup.Dispose();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Runs the window's orderly shutdown once, on the UI thread after the close request that
    /// asked for it has returned.
    /// </summary>
    public static void ScheduleDesktopShutdown(Func<Task> shutdown)
    {
        // ??= keeps the first task, so later calls share it and the delegate runs only once. Every
        // call runs on the UI thread, so there is no race.
        Dispatcher.UIThread.Post(() => desktopShutdown ??= shutdown());
    }

    /// <summary>
    /// Ends the desktop: no new engine launches, the window stops its own work, the engine
    /// connection is restored if it dropped and the engine is told this desktop is leaving; a
    /// claimed update's installer is handed off once the engine has let go.
    /// </summary>
    public static async Task RunDesktopShutdownAsync(
        Window window,
        Func<Action<string>, Task> stopWindow,
        Func<bool> tryClaimPendingUpdate,
        Func<Task> launchPendingUpdateInstallerIfNeededAsync)
    {
        void SetHint(string key)
        {
            if (window.DataContext is MainWindowViewModel viewModel)
                viewModel.StatusMessage = Localizer.Tr(key);
        }

        var startup = bootstrapper;
        startup?.StopEngineLaunches();
        // The window reports its progress through SetHint while it stops.
        await stopWindow(SetHint).ConfigureAwait(true);
        // The update is claimed only after the window has stopped its work, and the claim tells
        // the engine why this desktop is leaving.
        var forUpdate = tryClaimPendingUpdate();
        if (startup is not null)
        {
            await startup.RestoreExitConnectionAsync().ConfigureAwait(true);
            await startup.PrepareForDesktopExitAsync(
                forUpdate,
                status =>
                {
                    if (status == EngineDesktopExitStatus.DesktopBusy)
                        Dispatcher.UIThread.Post(() => SetHint("Shutdown_Step_Engine"));
                }).ConfigureAwait(true);
        }

        // Runs even when startup never produced a bootstrapper.
        await launchPendingUpdateInstallerIfNeededAsync().ConfigureAwait(true);
    }

    private static void ApplySavedUiLanguage(IServiceProvider services)
    {
        try
        {
            var navigation = services.GetRequiredService<INavigationStateService>();
            var localization = services.GetRequiredService<ILocalizationService>();
            // Run on the thread pool and blocked on so the UI thread's dispatcher cannot deadlock.
            // On failure the language stays unchanged.
            var saved = Task.Run(() => navigation.GetUiLanguageAsync()).GetAwaiter().GetResult();
            Localizer.Instance.SetLanguage(localization.NormalizeLanguageCode(saved));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not apply the saved interface language.");
        }
    }

    private static void StartLicensing(IServiceProvider services)
    {
        var transport = services.GetRequiredService<IEngineRpcTransport>();
        // Fire-and-forget so startup is not delayed. Failures are only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                await transport.InvokeAsync("engine/startLicensing", JsonSerializer.SerializeToElement(new { }))
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[ENGINE] Could not start licensing in the engine.");
            }
        });
    }

    private static Window CreateStartupErrorWindow(string message)
    {
        var close = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 80 };
        var window = new Window
        {
            Title = Localizer.Tr("App_Error_Title"),
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap },
                    close
                }
            }
        };
        // The window only closes itself; ending the process is up to whoever subscribes to Closed.
        close.Click += (_, _) => window.Close();
        return window;
    }
}
