/*
 * Builds a small window that shows a localized title and message with one acknowledge button,
 * which closes the window. The static factories fill it from fixed localization keys, one for the
 * cross-edition conflict notice and one for the WPF-installed caution.
 */
using Avalonia.Controls;

namespace SytaRio.App.Avalonia.Views;

// Minimal acknowledgement window for cross-edition conflict and WPF-installed caution notices.
// Localized in code-behind.
public partial class InstanceNoticeWindow : Window
{
    public InstanceNoticeWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so that InitializeComponent has created MessageText
    /// and OkButton before they are set here.
    /// </summary>
    public InstanceNoticeWindow(string title, string message) : this()
    {
        Title = title;
        MessageText.Text = message;
        OkButton.Content = Localization.Localizer.Tr("Instance_AcknowledgeButton");
    }

    public static InstanceNoticeWindow CreateCrossEditionConflict()
    {
        return new InstanceNoticeWindow(
            Localization.Localizer.Tr("Instance_ConflictTitle"),
            Localization.Localizer.Tr("Instance_CrossAppMessage"));
    }

    public static InstanceNoticeWindow CreateWpfInstalledCaution()
    {
        return new InstanceNoticeWindow(
            Localization.Localizer.Tr("Instance_WpfInstalledCautionTitle"),
            Localization.Localizer.Tr("Instance_WpfInstalledCautionMessage"));
    }

    private void OkButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
