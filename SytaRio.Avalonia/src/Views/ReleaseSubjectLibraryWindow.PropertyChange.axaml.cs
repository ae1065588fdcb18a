using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace SytaRio.App.Avalonia.Views;

public partial class ReleaseSubjectLibraryWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Called without a name, it uses the caller's member name, so a call that raises another
    /// property, such as HasSelectedPerson, must pass that name with nameof.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Sets the field and notifies; false, and no notification, when the value is unchanged.</summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
