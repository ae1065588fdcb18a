using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SytaRio.App.Avalonia.Localization;
using SytaRio.AI.Abstractions;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class SettingsWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Shortcuts to the shared Localizer, so settings code can translate without going through a
    /// service instance.
    /// </summary>
    internal static string Tr(string key) => Localizer.Tr(key);
    internal static string Tr(string key, params object[] args) => Localizer.TrFormat(key, args);
}

/// <summary>
/// One selectable ONNX acceleration preset, pairing a provider preference with its display name.
/// </summary>
public sealed record UpscaleAcceleratorOption(OnnxAccelerationPreference Preference, string DisplayName);

/// <summary>
/// One selectable GPU row in the upscaling settings GPU list, pairing the enumeration index with its display name.
/// </summary>
public sealed record UpscaleGpuOption(int Index, string DisplayName);

/// <summary>
/// A looping two-digit time value (hours 0-23, minutes 0-59) with a zero-padded <see cref="Text"/>
/// presentation, wheeling itself over at its bounds.
/// </summary>
public partial class TimeSpinnerViewModel : ObservableObject
{
    private readonly int _min;
    private readonly int _max;
    private bool _editingText;

    public TimeSpinnerViewModel(int value, int min, int max)
    {
        _min = min;
        _max = max;
        // Writes the backing field directly, so construction raises no change notifications. An
        // out-of-range start is clamped, e.g. 30 for hours becomes 23.
        this.value = Math.Clamp(value, min, max);
    }

    [ObservableProperty]
    private int value;

    /// <summary>
    /// The zero-padded two-character time (<c>00</c>-<c>23</c>/<c>00</c>-<c>59</c>) bound to the editable
    /// spinner box. Setting it parses a bare integer and clamps it to the spinner's range;
    /// non-numeric text is ignored.
    /// </summary>
    public string Text
    {
        get => Value.ToString("00", CultureInfo.InvariantCulture);
        set
        {
            // Typing "7" stores 7 and leaves the box as typed. Typing "75" in a minutes box stores
            // 59, but the box keeps "75" until the value next changes by other means.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) { return; }
            _editingText = true;
            Value = Math.Clamp(parsed, _min, _max);
            _editingText = false;
        }
    }

    /// <summary>
    /// Wraps at the top: for hours (0-23), 23 + 1 gives 0.
    /// </summary>
    [RelayCommand]
    private void Increment() => Value = Value >= _max ? _min : Value + 1;

    /// <summary>
    /// Wraps at the bottom: for minutes (0-59), 0 - 1 gives 59.
    /// </summary>
    [RelayCommand]
    private void Decrement() => Value = Value <= _min ? _max : Value - 1;

    // Values set from typed text skip the Text notification so the box is not reformatted while typing.
    partial void OnValueChanged(int value)
    {
        if (!_editingText) { OnPropertyChanged(nameof(Text)); }
    }
}
