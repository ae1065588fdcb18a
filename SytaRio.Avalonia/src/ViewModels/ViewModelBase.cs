/*
 * Empty common base for view models, supplying ObservableObject's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SytaRio.App.Avalonia.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
