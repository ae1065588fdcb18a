/*
 * Handles the panel's property-subject buttons and the override restore, and supplies the
 * change-notification helpers its properties use. Attach and detach apply the selected subject to
 * every editable file through the release service, then reload the current files so the panel
 * shows the stored result. Both run inside RunPanelActionAsync, which sets the busy flag and text,
 * logs failures and reports them in StatusText, then clears the busy state. Restore puts back the
 * original override code and notes and recomputes pending changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Controls;

public partial class ReleaseImagePanel : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Static brushes, so every panel instance shares one set.
    /// </summary>
    private static readonly IBrush PendingBrush = new SolidColorBrush(Color.FromRgb(128, 128, 128));
    private static readonly IBrush ReviewBrush = new SolidColorBrush(Color.FromRgb(194, 141, 0));
    private static readonly IBrush OkBrush = new SolidColorBrush(Color.FromRgb(64, 145, 108));
    private static readonly IBrush EditorialBrush = new SolidColorBrush(Color.FromRgb(70, 115, 195));
    private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.FromRgb(184, 72, 72));

    private async void AttachPropertyButton_Click(object? sender, RoutedEventArgs e)
    {
        // Without a service or editable files the click does nothing; a missing selection likewise
        // returns silently.
        if (_imageReleaseService == null || _editableFilePaths.Count == 0) return;
        var subject = SelectedPropertySubjectToAttach;
        if (subject == null) return;

        await RunPanelActionAsync("Attaching property subject…", async () =>
        {
            foreach (var filePath in _editableFilePaths)
            {
                await _imageReleaseService.AttachPropertySubjectAsync(filePath, subject.PropertySubjectId);
            }
            // Reloads _currentFilePaths rather than only the edited files, so the whole panel view
            // is refreshed.
            await LoadFilesAsync(_currentFilePaths);
        });
    }

    private async void DetachPropertyButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_imageReleaseService == null || _editableFilePaths.Count == 0) return;
        var link = SelectedLinkedPropertySubject;
        if (link == null) return;

        await RunPanelActionAsync("Detaching property subject…", async () =>
        {
            foreach (var filePath in _editableFilePaths)
            {
                await _imageReleaseService.DetachPropertySubjectAsync(filePath, link.PropertySubjectId);
            }
            await LoadFilesAsync(_currentFilePaths);
        });
    }

    private void RestoreOverrideButton_Click(object? sender, RoutedEventArgs e)
    {
        // Raised while both values are set; the finally clears it even if a setter throws.
        _isPopulatingState = true;
        try
        {
            // Matches the original code ignoring case; with no match it falls back to the first
            // option, or null when the list is empty.
            SelectedOverrideOption = OverrideOptions.FirstOrDefault(o => string.Equals(o.Code, _originalOverrideCode, StringComparison.OrdinalIgnoreCase))
                                    ?? OverrideOptions.FirstOrDefault();
            OverrideNotes = _originalOverrideNotes;
        }
        finally
        {
            _isPopulatingState = false;
        }
        // Runs after the flag is cleared and recomputes once for both restored values.
        UpdatePendingChangesState();
    }

    private async Task RunPanelActionAsync(string busyText, Func<Task> action)
    {
        try
        {
            IsBusy = true;
            BusyText = busyText;
            // Cancellation is swallowed with no log entry or status message.
            await action();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Release panel action failed.");
            StatusText = Localizer.TrFormat("ReleaseImagePanel_Av_ActionFailedFormat", ex.Message);
        }
        finally
        {
            // Skips the reset if IsBusy was already cleared while the action ran.
            if (IsBusy)
            {
                IsBusy = false;
                BusyText = string.Empty;
            }
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value returns false and raises no event, so setting the same text twice
        // notifies only once.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
