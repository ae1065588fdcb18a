/*
 * Mirrors one slider into a text box and two step buttons, and back. Slider value changes rewrite
 * the box text and button states, typed integers move the slider, losing focus restores the box
 * from the slider, and the buttons move the value by SmallChange. A shared syncing flag keeps each
 * write from echoing back through the other handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.ComponentModel;
using System.Globalization;

namespace SytaRio.App.Avalonia.Views;

public partial class AstroIntegrationDialog : Window, INotifyPropertyChanged
{
    public AstroIntegrationDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Keeps a slider, its numeric text box and its step buttons in sync.
    /// </summary>
    private sealed class SliderBoxSync
    {
        /// <summary>
        /// Set while one control writes to the other, so the change it causes is ignored instead of
        /// re-entering.
        /// </summary>
        public bool syncing;
        public TextBox box;
        public Slider slider;
        public Button less;
        public Button more;

        internal void OnSliderPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property != RangeBase.ValueProperty || syncing)
            {
                return;
            }

            syncing = true;
            Sync();
            syncing = false;
        }

        internal void OnBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (syncing)
            {
                return;
            }

            // Text that is partial or not an integer leaves the slider untouched.
            if (!int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var value))
            {
                return;
            }

            syncing = true;
            // With a range of 0 to 10, typing 15 sets the slider to 10 while the box keeps showing
            // 15 until it loses focus.
            slider.Value = Math.Clamp(value, slider.Minimum, slider.Maximum);
            syncing = false;
        }

        internal void OnBoxLostFocus(object sender, RoutedEventArgs e)
        {
            syncing = true;
            Sync();
            syncing = false;
        }

        internal void OnLessClick(object sender, RoutedEventArgs e)
        {
            Step(-1);
        }

        internal void OnMoreClick(object sender, RoutedEventArgs e)
        {
            Step(1);
        }

        internal void Step(int direction)
        {
            // Value 3.6, SmallChange 1, direction -1: 4 minus 1 gives 3, clamped to the range.
            slider.Value = Math.Clamp(Math.Round(slider.Value) + direction * slider.SmallChange, slider.Minimum, slider.Maximum);
        }

        internal void Sync()
        {
            box.Text = ((int)Math.Round(slider.Value)).ToString(CultureInfo.CurrentCulture);
            less.IsEnabled = slider.Value > slider.Minimum;
            more.IsEnabled = slider.Value < slider.Maximum;
        }
    }
}
