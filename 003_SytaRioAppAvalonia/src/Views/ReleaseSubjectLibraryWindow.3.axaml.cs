using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace SytaRio.App.Avalonia.Views;

public partial class ReleaseSubjectLibraryWindow : Window, INotifyPropertyChanged
{
}
