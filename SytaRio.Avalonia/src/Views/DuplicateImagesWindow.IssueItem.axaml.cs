/*
 * Builds the issue-list item template as a wrapping text block, and a check box whose click takes
 * an indeterminate state straight to checked.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.ViewModels;

namespace SytaRio.App.Avalonia.Views;

public partial class DuplicateImagesWindow : Window
{
    private partial class ItemBuilders
    {
        public static object BuildIssueItem(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            // A binding with no path shows the item's data context itself as the text.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            return textBlock;
        }
    }
}

public sealed class DuplicateResourceCheckBox : CheckBox
{
    /// <summary>
    /// Lets this subclass use the standard check box theme.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(CheckBox);

    protected override void Toggle()
    {
        if (!IsChecked.HasValue)
        {
            // SetCurrentValue keeps any binding on IsChecked in place.
            SetCurrentValue(IsCheckedProperty, true);
            return;
        }

        base.Toggle();
    }
}
