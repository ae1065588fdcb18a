using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(SytaRio.Tests.DesktopApp))]

namespace SytaRio.Tests;

/// <summary>
/// The desktop's own application (its theme and the resources the windows name), headless. The
/// desktop tests share one session for the assembly: Avalonia 11's session can store its worker
/// before it is assigned, and disposing such a session throws.
/// </summary>
public static class DesktopApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<SytaRio.App.Avalonia.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
