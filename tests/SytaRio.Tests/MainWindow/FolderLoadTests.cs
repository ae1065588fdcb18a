/*
 * Checks a MainWindowViewModel built with no services as it loads a folder straight from disk. It
 * lists only the top-level media files, sorted by name, and loading a missing folder afterwards
 * leaves no folder open and no images. Each test gets its own temp directory, deleted in Dispose.
 */
using Xunit;
using SytaRio.App.Avalonia.ViewModels;

namespace SytaRio.Tests.MainWindow;

// The desktop's view models and windows share Avalonia's dispatcher: one at a time.
[Collection("Desktop")]
public sealed class FolderLoadTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("sytario-mw-").FullName;

    public void Dispose()
    {
        // Deletion failures are ignored so cleanup cannot fail a test that has already run.
        try { Directory.Delete(folder, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    [Fact]
    public async Task Opening_a_folder_without_a_catalog_lists_its_own_media_files_by_name()
    {
        // None of notes.txt (not media), .hidden.jpg (leading dot) or sub/c.jpg (one level down)
        // may be listed. a.PNG sorts before b.jpg despite its upper-case extension.
        foreach (var name in new[] { "b.jpg", "a.PNG", "notes.txt", ".hidden.jpg" })
            File.WriteAllBytes(Path.Combine(folder, name), [1, 2, 3]);
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllBytes(Path.Combine(folder, "sub", "c.jpg"), [1]);

        var viewModel = new MainWindowViewModel();
        await viewModel.LoadFolderAsync(folder);

        // Both paths are trimmed of a trailing separator, so the check holds whether or not the
        // view model keeps one.
        Assert.Equal(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar), viewModel.CurrentFolderPath?.TrimEnd(Path.DirectorySeparatorChar));
        Assert.Equal(["a.PNG", "b.jpg"], viewModel.Images.Select(image => image.FileName));
    }

    [Fact]
    public async Task Opening_a_folder_that_is_gone_leaves_no_folder_open()
    {
        File.WriteAllBytes(Path.Combine(folder, "a.jpg"), [1]);
        var viewModel = new MainWindowViewModel();
        await viewModel.LoadFolderAsync(folder);

        await viewModel.LoadFolderAsync(Path.Combine(folder, "missing"));

        Assert.Null(viewModel.CurrentFolderPath);
        Assert.Empty(viewModel.Images);
    }
}
