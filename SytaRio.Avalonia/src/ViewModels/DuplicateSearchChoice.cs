/*
 * Pairs a choice value with a localization key. Label looks up the translated text on each read,
 * and RefreshText raises a Label change so that bindings read it again.
 */
using SytaRio.App.Avalonia.Localization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SytaRio.App.Avalonia.ViewModels;

public sealed class DuplicateSearchChoice<T> : ObservableObject
{
    private string resourceKey;

    public DuplicateSearchChoice(T value, string resourceKey)
    {
        this.resourceKey = resourceKey;
        Value = value;
    }

    public T Value { get; }

    public string Label => Localizer.Tr(resourceKey);

    public void RefreshText() => OnPropertyChanged(nameof(Label));
}
