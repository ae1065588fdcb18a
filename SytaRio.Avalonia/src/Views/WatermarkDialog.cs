/*
 * Saves, reloads and deletes watermark presets through _presetStore, and each handler does nothing
 * when no store is set. Both click handlers disable their button while the store call is awaited.
 * Each then calls LoadPresetsAsync to rebuild _presets, the PresetNames rows and the PresetBox
 * selection, and reports any error through ShowPresetStatus. _loading is true only while that
 * rebuild runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;
using Serilog;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace SytaRio.App.Avalonia.Views;

public partial class WatermarkDialog : Window, INotifyPropertyChanged
{
    /// <summary>Stores or overwrites the preset named in PresetNameBox, then selects it;
    /// a blank name falls back on the selected preset</summary>
    private async void SavePreset_Click(object? sender, RoutedEventArgs e)
    {
        if (_presetStore is not null)
        {
            var name = (PresetNameBox.Text ?? String.Empty).Trim();
            // The bounds check keeps a selection of -1, or one past the end of _presets, from
            // being read as a name.
            if (name.Length is 0 && PresetBox.SelectedIndex >= 0 && PresetBox.SelectedIndex < _presets.Count)
                name = _presets[PresetBox.SelectedIndex].Name;
            if (name.Length is 0)
            {
                // With no typed name and no valid selection, nothing is saved and the user is sent
                // back to the name box.
                PresetNameBox.Focus();
                return;
            }
            // Disabling the button stops a second click from starting another save while this one
            // awaits; the finally block turns it back on even after a failure.
            SavePresetButton.IsEnabled = false;
            try
            {
                await _presetStore.SaveAsync(new WatermarkPreset(name, ReadSettings()));
                // Passing the name reselects the saved preset. The match ignores case, so typing
                // "Logo" selects a stored "logo".
                await LoadPresetsAsync(name);
                PresetNameBox.Text = name;
                // Null clears any earlier error text.
                ShowPresetStatus(null);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Watermark preset {Name} could not be saved", name);
                ShowPresetStatus(Localizer.TrFormat("WatermarkDialog_PresetSaveFailedFormat", exception.Message));
            }
            finally
            {
                SavePresetButton.IsEnabled = true;
            }
        }
    }
    /// <summary>Reloads the preset rows and selects selectName if it is there</summary>
    private async Task LoadPresetsAsync(
        string? selectName)
    {
        if (_presetStore is not null)
        {
            try
            {
                var list = await _presetStore.ListAsync();
                // The flag is raised only after ListAsync returns, so a failed listing leaves the
                // old rows and selection untouched.
                _loading = true;
                try
                {
                    _presets.Clear();
                    _presets.AddRange(list);
                    PresetNames.Clear();
                    foreach (var preset in list)
                        PresetNames.Add(preset.Name);
                    // A null name clears the selection; a name that is not in the list also gives
                    // -1 from FindIndex.
                    PresetBox.SelectedIndex = selectName is null ? -1 : _presets.FindIndex(p => String.Equals(p.Name, selectName, StringComparison.OrdinalIgnoreCase));
                }
                finally
                {
                    _loading = false;
                }
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Watermark presets could not be listed");
                ShowPresetStatus(exception.Message);
            }
            // This also runs after a failed listing, so the delete button always matches whatever
            // selection remains.
            DeletePresetButton.IsEnabled = PresetBox.SelectedIndex >= 0;
        }
    }
    /// <summary>Deletes the selected preset</summary>
    private async void DeletePreset_Click(object? sender, RoutedEventArgs e)
    {
        if (_presetStore is not null && PresetBox.SelectedIndex >= 0 && PresetBox.SelectedIndex < _presets.Count)
        {
            // The name is read now because the reload below clears _presets.
            var name = _presets[PresetBox.SelectedIndex].Name;
            DeletePresetButton.IsEnabled = false;
            try
            {
                await _presetStore.DeleteAsync(name);
                // No name is passed, so nothing is selected afterwards and LoadPresetsAsync leaves
                // the delete button disabled.
                await LoadPresetsAsync(null);
                ShowPresetStatus(null);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Watermark preset {Name} could not be deleted", name);
                ShowPresetStatus(exception.Message);
                // After a failure the button is re-enabled only if a preset is still selected.
                DeletePresetButton.IsEnabled = PresetBox.SelectedIndex >= 0;
            }
        }
    }
}
