/*
 * Shows one archive in its own window through a browser view, closing the window when the view
 * asks to and keeping the title in step with the current language.
 */
using Avalonia.Controls;
using Avalonia.Input;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Services.Archives;
using Microsoft.Extensions.DependencyInjection;

namespace SytaRio.App.Avalonia.Views;

public partial class ArchiveBrowserWindow : Window
{
    private readonly string _archivePath;

    /// <summary>
    /// Resolves the service from the app container; GetRequiredService throws if none is
    /// registered.
    /// </summary>
    public ArchiveBrowserWindow(string archivePath)
        : this(archivePath, App.Services.GetRequiredService<ArchiveBrowserService>())
    {
    }

    public ArchiveBrowserWindow(string archivePath, ArchiveBrowserService service)
    {
        _archivePath = archivePath;
        InitializeComponent();

        var browser = new ArchiveBrowserView(archivePath, service);
        Content = browser;
        browser.CloseRequested += (_, _) => Close();
        Opened += (_, _) => browser.Focus();
        // Only the file name goes into the title, so "/data/photos.zip" gives "photos.zip".
        Title = Localizer.TrFormat("ArchiveBrowser_TitleFormat", Path.GetFileName(archivePath));
        Localizer.Instance.LanguageChanged += OnLanguageChanged;
        // Unsubscribing lets the language event stop holding this closed window.
        Closed += (_, _) =>
        {
            Localizer.Instance.LanguageChanged -= OnLanguageChanged;
            browser.Dispose();
        };
    }

    private void OnLanguageChanged(object? sender, EventArgs e) =>
        Title = Localizer.TrFormat("ArchiveBrowser_TitleFormat", Path.GetFileName(_archivePath));
}
