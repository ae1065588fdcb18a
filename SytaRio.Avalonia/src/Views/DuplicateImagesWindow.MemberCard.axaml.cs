/*
 * Builds, in code, the visual tree of one card in the duplicate-images list: a header with a mark
 * checkbox and the file name, status lines, a preview with file details, and a row of action
 * buttons. Each shown value is bound to the card's data context, so the same tree shows whichever
 * item it is given. The window's handlers are attached to the card's lifecycle events and button
 * clicks, and three controls are registered in the context's name scope so they can be looked up
 * by name. Localized labels all go through SetLocalized, which binds or sets depending on what the
 * translation extension returns.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SytaRio.App.Avalonia.Localization;

namespace SytaRio.App.Avalonia.Views;

public partial class DuplicateImagesWindow : Window
{
	private partial class ItemBuilders
	{
		public static object BuildMemberCard(IServiceProvider serviceProvider)
		{
			// The context is created once and passed to every SetLocalized call, so all labels
			// resolve against the same root window and name scope.
			var context = CreateContext(serviceProvider);
			DuplicateImagesWindow window = context.RootObject;
			var nameScope = context.AvaloniaNameScope;

			var card = new Border
			{
				Padding = new Thickness(10, 10, 10, 10),
				Margin = new Thickness(0, 0, 0, 8),
				BorderThickness = new Thickness(0, 0, 0, 1)
			};
			// Taking the brush through a resource observable lets the border follow later changes
			// to the AppBorderBrush resource, such as a theme switch, instead of copying it once.
			card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("AppBorderBrush"));
			// Attach and detach are subscribed as a pair so that work the window starts when the
			// card enters the tree can be undone when it leaves; the DataContextChanged handler
			// runs each time the card is given a different item.
			card.AttachedToVisualTree += window.MemberCard_AttachedToVisualTree;
			card.DetachedFromVisualTree += window.MemberCard_DetachedFromVisualTree;
			card.DataContextChanged += window.MemberCard_DataContextChanged;

			var content = new StackPanel { Spacing = 8 };
			card.Child = content;

			// The Auto column is only as wide as the checkbox and the star column takes the rest,
			// so a long file name wraps instead of pushing the checkbox aside.
			var header = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions
				{
					new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
					new ColumnDefinition(new GridLength(1, GridUnitType.Star))
				},
				ColumnSpacing = 10
			};
			content.Children.Add(header);

			var markFileCheckBox = new CheckBox { Name = "MarkFileCheckBox" };
			header.Children.Add(markFileCheckBox);
			// Registered under the same string as its Name, so a name lookup in this scope finds
			// this checkbox.
			nameScope.Register("MarkFileCheckBox", markFileCheckBox);
			SetLocalized(markFileCheckBox, ContentControl.ContentProperty, "DuplicateImagesWindow_MarkForDeletion", context);
			// TwoWay writes the user's tick back to IsMarked; with the default mode a
			// checked box would never reach the item.
			markFileCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsMarked") { Mode = BindingMode.TwoWay });
			// Shares CanMark with the delete button, so a file that cannot be deleted can be
			// neither marked nor deleted here.
			markFileCheckBox.Bind(InputElement.IsEnabledProperty, new Binding("CanMark"));

			var titleText = new TextBlock
			{
				FontWeight = FontWeight.SemiBold,
				TextWrapping = TextWrapping.Wrap,
				VerticalAlignment = VerticalAlignment.Center
			};
			header.Children.Add(titleText);
			Grid.SetColumn(titleText, 1);
			titleText.Bind(TextBlock.TextProperty, new Binding("Name"));

			var protectedText = new TextBlock { FontWeight = FontWeight.SemiBold };
			content.Children.Add(protectedText);
			SetLocalized(protectedText, TextBlock.TextProperty, "DuplicateImagesWindow_ProtectedReference", context);
			// The protected label is shown only while the item's IsProtected is true.
			protectedText.Bind(Visual.IsVisibleProperty, new Binding("IsProtected"));

			var pathText = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
			content.Children.Add(pathText);
			pathText.Bind(TextBlock.TextProperty, new Binding("File.FullPath"));

			var statusText = new TextBlock { TextWrapping = TextWrapping.Wrap };
			content.Children.Add(statusText);
			statusText.Bind(TextBlock.TextProperty, new Binding("MatchText"));

			// A fixed brush rather than a theme resource, so this warning keeps its color whatever
			// the theme.
			var staleText = new TextBlock
			{
				Foreground = new ImmutableSolidColorBrush(0xFFE5B567u),
				TextWrapping = TextWrapping.Wrap
			};
			content.Children.Add(staleText);
			SetLocalized(staleText, TextBlock.TextProperty, "DuplicateImagesWindow_StaleMetadata", context);
			staleText.Bind(Visual.IsVisibleProperty, new Binding("MetadataMayBeStale"));

			// The left column is a fixed 220 pixels for the preview and its buttons; the metadata
			// column takes the remaining width.
			var body = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions
				{
					new ColumnDefinition(new GridLength(220, GridUnitType.Pixel)),
					new ColumnDefinition(new GridLength(1, GridUnitType.Star))
				},
				ColumnSpacing = 12
			};
			content.Children.Add(body);

			var leftColumn = new StackPanel { Spacing = 6 };
			body.Children.Add(leftColumn);

			// The fixed 170-pixel height keeps cards the same size whatever the image's shape, and
			// Uniform stretch fits the image inside it without cropping.
			var previewBorder = new Border { Height = 170 };
			leftColumn.Children.Add(previewBorder);
			previewBorder.Bind(Border.BackgroundProperty, previewBorder.GetResourceObservable("AppPanelBackgroundBrush"));

			var previewGrid = new Grid();
			previewBorder.Child = previewGrid;

			var previewImage = new Image { Stretch = Stretch.Uniform };
			previewGrid.Children.Add(previewImage);
			previewImage.Bind(Image.SourceProperty, new Binding("Preview"));
			previewImage.Bind(Visual.IsVisibleProperty, new Binding("HasPreview"));

			var noPreviewText = new TextBlock
			{
				TextWrapping = TextWrapping.Wrap,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(10, 10, 10, 10)
			};
			previewGrid.Children.Add(noPreviewText);
			SetLocalized(noPreviewText, TextBlock.TextProperty, "DuplicateImagesWindow_NoPreview", context);
			// The "!" negates HasPreview, so the image and this placeholder share one grid cell
			// and only one of them is visible at a time.
			noPreviewText.Bind(Visual.IsVisibleProperty, new Binding("!HasPreview"));

			var fileNameText = new TextBlock();
			leftColumn.Children.Add(fileNameText);
			fileNameText.Bind(TextBlock.TextProperty, new Binding("Name"));

			var dimensionsText = new TextBlock();
			leftColumn.Children.Add(dimensionsText);
			dimensionsText.Bind(TextBlock.TextProperty, new Binding("ResolutionText"));

			var folderText = new TextBlock { TextWrapping = TextWrapping.Wrap };
			leftColumn.Children.Add(folderText);
			folderText.Bind(TextBlock.TextProperty, new Binding("FolderPath"));

			var openButton = new Button();
			leftColumn.Children.Add(openButton);
			SetLocalized(openButton, ContentControl.ContentProperty, "DuplicateImagesWindow_Open", context);
			openButton.Click += window.OpenFile_Click;
			// Open and Reveal are disabled when FileExists is false; Copy path below has no such
			// binding and stays enabled.
			openButton.Bind(InputElement.IsEnabledProperty, new Binding("FileExists"));

			var revealButton = new Button();
			leftColumn.Children.Add(revealButton);
			SetLocalized(revealButton, ContentControl.ContentProperty, "DuplicateImagesWindow_Reveal", context);
			revealButton.Click += window.RevealFile_Click;
			revealButton.Bind(InputElement.IsEnabledProperty, new Binding("FileExists"));

			var copyPathButton = new Button();
			leftColumn.Children.Add(copyPathButton);
			SetLocalized(copyPathButton, ContentControl.ContentProperty, "DuplicateImagesWindow_CopyPath", context);
			copyPathButton.Click += window.CopyPath_Click;

			var rightColumn = new StackPanel { Spacing = 10 };
			body.Children.Add(rightColumn);
			Grid.SetColumn(rightColumn, 1);

			var metadataText = new TextBlock { TextWrapping = TextWrapping.Wrap };
			rightColumn.Children.Add(metadataText);
			metadataText.Bind(TextBlock.TextProperty, new Binding("MetadataSummary"));

			var fileSizeText = new TextBlock { TextWrapping = TextWrapping.Wrap };
			rightColumn.Children.Add(fileSizeText);
			fileSizeText.Bind(TextBlock.TextProperty, new Binding("SizeText"));

			var modifiedText = new TextBlock { TextWrapping = TextWrapping.Wrap };
			rightColumn.Children.Add(modifiedText);
			modifiedText.Bind(TextBlock.TextProperty, new Binding("ModifiedText"));

			var actions = new WrapPanel { Orientation = Orientation.Horizontal };
			content.Children.Add(actions);

			var keepThisButton = new Button
			{
				Name = "KeepThisButton",
				Margin = new Thickness(0, 0, 8, 6)
			};
			actions.Children.Add(keepThisButton);
			// Registered by name like the checkbox, so the window can find this card's buttons
			// through the name scope.
			nameScope.Register("KeepThisButton", keepThisButton);
			SetLocalized(keepThisButton, ContentControl.ContentProperty, "DuplicateImagesWindow_KeepThis", context);
			keepThisButton.Click += window.KeepThis_Click;
			keepThisButton.Bind(InputElement.IsEnabledProperty, new Binding("FileExists"));

			var deleteFileButton = new Button
			{
				Name = "DeleteFileButton",
				Margin = new Thickness(0, 0, 0, 6)
			};
			actions.Children.Add(deleteFileButton);
			nameScope.Register("DeleteFileButton", deleteFileButton);
			SetLocalized(deleteFileButton, ContentControl.ContentProperty, "DuplicateImagesWindow_DeleteFile", context);
			deleteFileButton.Click += window.DeleteFile_Click;
			// Enabled by CanMark, not FileExists, matching the checkbox, so deletion follows the
			// same rule as marking.
			deleteFileButton.Bind(InputElement.IsEnabledProperty, new Binding("CanMark"));

			return card;
		}

		/// <summary>
		/// Applies a translated string to any property, whether the translation extension yields a
		/// live binding or a fixed value.
		/// </summary>
		private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
		{
			// ProvideValue receives the service provider from the template context, which is where
			// the extension finds its target and root.
			object value = new TrExtension(key).ProvideValue(serviceProvider);
			// A binding passed to SetValue would be stored as the property's value instead of
			// being resolved, so it has to go through Bind.
			if (value is IBinding binding)
			{
				target.Bind(property, binding);
			}
			else
			{
				target.SetValue(property, value);
			}
		}
	}
}
