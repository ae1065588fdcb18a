/*
 * Asks the user how AI generation should run: each button handler stores the matching choice in
 * SelectedChoice, then closes the window, returning true for the two generation modes and false
 * for cancel or close.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace SytaRio.App.Avalonia.Views
{
    public partial class AiGenerationModeDialog : Window
    {
        public AiGenerationModeDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set before each Close call, so the choice is already stored when the dialog result is
        /// returned.
        /// </summary>
        public AiGenerationModeChoice SelectedChoice { get; private set; }

        private void EachImageButton_Click(object? sender, RoutedEventArgs e)
        {
            SelectedChoice = AiGenerationModeChoice.EachImage;
            Close(true);
        }

        private void ApplyToAllButton_Click(object? sender, RoutedEventArgs e)
        {
            SelectedChoice = AiGenerationModeChoice.GenerateOnceApplyAll;
            Close(true);
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            SelectedChoice = AiGenerationModeChoice.Cancel;
            Close(false);
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            // The close button is handled exactly like Cancel.
            SelectedChoice = AiGenerationModeChoice.Cancel;
            Close(false);
        }

        private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press starts a window drag.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }
    }
}
