/*
 * Builds a three-level folder tree whose deepest node has a 120-character name and shows it in a
 * headless MainWindow. It left-clicks that node 150 pixels in from its left edge. It then reads
 * the horizontal offset of the first ScrollViewer inside FolderTreeView and whether the name's
 * first text line collapsed, expecting 0 and true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Models;
using Xunit;
using MainWindowView = SytaRio.App.Avalonia.Views.MainWindow;

namespace SytaRio.Tests.MainWindow;

/// <summary>
/// Clicking a folder with a long name keeps the folder tree where it was: the tree does not scroll
/// sideways, so every row's icon stays in view, and the long name ends in an ellipsis.
/// </summary>
[Collection("Desktop")]
public sealed class FolderTreeScrollTests
{
    [Fact]
    public async Task Clicking_a_long_named_folder_keeps_the_tree_unscrolled_and_trims_the_name()
    {
        var longName = new FolderNode { FullPath = "/photos/a/b/long", Name = new string('x', 120) };
        // a and b start expanded, so the long-named node already has a container and can be
        // clicked without expanding anything.
        var b = new FolderNode { FullPath = "/photos/a/b", Name = "b", IsExpanded = true, Children = { longName } };
        var a = new FolderNode { FullPath = "/photos/a", Name = "a", IsExpanded = true, Children = { b } };
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopApp).Assembly);

        var seen = await session.Dispatch(() =>
        {
            var viewModel = new MainWindowViewModel();
            var window = new MainWindowView(viewModel);
            window.Show();
            viewModel.FolderTree.Add(a);
            Dispatcher.UIThread.RunJobs();
            var tree = window.FindControl<TreeView>("FolderTreeView")!;

            var item = (Control)tree.TreeContainerFromItem(longName)!;
            var point = item.TranslatePoint(new Point(150, item.Bounds.Height / 2), window)!.Value;
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
            // RunJobs lets the click's selection and any scrolling it causes finish before the
            // offset is read.
            Dispatcher.UIThread.RunJobs();

            var x = tree.GetVisualDescendants().OfType<ScrollViewer>().First().Offset.X;
            // HasCollapsed on the first text line reports that trimming cut the text, which is how
            // the ellipsis is detected.
            var trimmed = item.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == longName.Name).TextLayout.TextLines[0].HasCollapsed;
            window.Close();
            return (x, trimmed);
        }, CancellationToken.None);

        Assert.Equal((0.0, true), seen);
    }
}
