using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SytaRio.App.Avalonia.Models;

namespace SytaRio.App.Avalonia.ViewModels;

/// <summary>
/// Members the main window's code-behind calls on its view model and no part defined.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>True while a long operation or a search is running, so another one must not start.</summary>
    public bool IsBusy => IsProgressVisible || IsSearching;

    /// <summary>
    /// Clears one review badge of the files in the catalogue, then on the shown items; their other
    /// badges stay. Returns how many files were updated.
    /// </summary>
    public async Task<int> ClearImageBadgeAsync(IEnumerable<string> filePaths, string badgeCode)
    {
        var paths = filePaths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
        foreach (var path in paths)
        {
            await catalogService.UpdateReviewBadgesAsync(path, Array.Empty<string>(), [badgeCode])
                .ConfigureAwait(true);
        }

        var pathSet = paths.ToHashSet(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        var items = Images.Where(image => pathSet.Contains(image.FilePath)).ToList();
        ClearReviewBadgeOnItems(items, badgeCode);
        return paths.Count;
    }

    /// <summary>
    /// The archive shown in the gallery's place is gone from the tree: the nearest folder above it
    /// that still exists is opened instead (nothing opens when none does).
    /// </summary>
    public async Task CloseArchiveViewForInvalidatedTreeArchiveAsync(string archivePath)
    {
        var folder = Path.GetDirectoryName(archivePath);
        while (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            folder = Path.GetDirectoryName(folder);
        if (!string.IsNullOrEmpty(folder))
            await OpenChosenFolderAsync(folder).ConfigureAwait(true);
    }
}
