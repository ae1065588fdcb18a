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
/// A right-click on a folder that is not the selected one, then Rename in the tree's context menu:
/// the rename prompt offers the right-clicked folder.
/// </summary>
// The desktop's view models and windows share Avalonia's dispatcher: one at a time.
[Collection("Desktop")]
public sealed class FolderTreeContextMenuTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("sytario-ctx-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(folder, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    [Fact]
    public async Task The_context_menu_acts_on_the_right_clicked_folder_not_the_selected_one()
    {
        var selected = new FolderNode { FullPath = Directory.CreateDirectory(Path.Combine(folder, "Pictures")).FullName, Name = "Pictures" };
        var clicked = new FolderNode { FullPath = Directory.CreateDirectory(Path.Combine(folder, "Kids")).FullName, Name = "Kids" };
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopApp).Assembly);

        var offered = await session.Dispatch(() =>
        {
            var viewModel = new MainWindowViewModel();
            var window = new MainWindowView(viewModel);
            window.Show();
            viewModel.FolderTree.Add(selected);
            viewModel.FolderTree.Add(clicked);
            var tree = window.FindControl<TreeView>("FolderTreeView")!;
            tree.SelectedItem = selected;
            Dispatcher.UIThread.RunJobs();

            var item = (Control)tree.TreeContainerFromItem(clicked)!;
            var point = item.TranslatePoint(new Point(20, item.Bounds.Height / 2), window)!.Value;
            window.MouseDown(point, MouseButton.Right);
            window.MouseUp(point, MouseButton.Right);
            Dispatcher.UIThread.RunJobs();

            // Hovering the item selects it in the menu before the click, as a user's pointer does.
            var rename = window.FindControl<MenuItem>("FolderCtxRename")!;
            var menu = TopLevel.GetTopLevel(rename)!;
            var renamePoint = rename.TranslatePoint(new Point(10, rename.Bounds.Height / 2), menu)!.Value;
            menu.MouseMove(renamePoint);
            menu.MouseDown(renamePoint, MouseButton.Left);
            menu.MouseUp(renamePoint, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();

            var prompt = window.OwnedWindows.Single();
            var text = prompt.GetVisualDescendants().OfType<TextBox>().Single().Text;
            prompt.Close();
            window.Close();
            return text;
        }, CancellationToken.None);

        Assert.Equal("Kids", offered);
    }
}
