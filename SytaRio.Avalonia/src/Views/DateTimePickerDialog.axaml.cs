/*
 * Window for picking a date and time, bound to a view model seeded with a starting value; OK
 * closes it returning the view model's final value, Cancel returns null, and the title bar drags
 * it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.ViewModels;
using System;

namespace SytaRio.App.Avalonia.Views;

public partial class DateTimePickerDialog : Window
{
    private readonly DateTimePickerViewModel _viewModel;

    /// <summary>
    /// Defaults the seed to the current local time.
    /// </summary>
    public DateTimePickerDialog()
        : this(DateTime.Now)
    {
    }

    public DateTimePickerDialog(DateTime seed)
    {
        InitializeComponent();
        _viewModel = new DateTimePickerViewModel(seed);
        DataContext = _viewModel;
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        // This value becomes the result of awaiting ShowDialog.
        Close(_viewModel.FinalDateTime);
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        // A null result tells the caller the pick was cancelled.
        Close(null);
    }
}
