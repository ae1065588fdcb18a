using System.Collections.Generic;
using System.IO;
using System.Linq;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Models;

/// <summary>Lists the media files the grid shows for a folder read from disk.</summary>
public static class ImageFileHelper
{
    /// <summary>
    /// The folder's own media files (not its subfolders), skipping hidden and system entries and
    /// dot-files, like the catalog scanner.
    /// </summary>
    public static IEnumerable<string> GetImagePaths(string folderPath)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System
        };
        return Directory.EnumerateFiles(folderPath, "*", options)
            .Where(path => !Path.GetFileName(path).StartsWith('.') && MediaFileSupport.IsTrackedMediaPath(path));
    }
}
