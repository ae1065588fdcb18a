/*
 * Flattens adaptive thumbnail subfolders by moving nested .jpg and .webp files up into one
 * directory, then deleting the folders that are left empty. Empty-folder pruning climbs toward the
 * thumbnails root and stops there, and it also runs after a stray file is deleted. File and folder
 * failures are swallowed, so the cleanup is best-effort.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SytaRio.Core.Interfaces;
using SytaRio.Data.Connection;

namespace SytaRio.Data;

public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable
{
    /// <summary>
    /// Returns how many nested files were moved or dropped. It returns 0 and changes nothing when
    /// the directory has adaptive depth 0 or less, has no adaptive children, or holds more than 512
    /// thumbnail files in its subtree.
    /// </summary>
    private static int TryCollapseAdaptiveThumbnailDirectory(string thumbsDirectory, string directoryPath, CancellationToken ct)
    {
        if (CatalogStoragePathResolver.GetAdaptiveThumbnailDirectoryDepth(thumbsDirectory, directoryPath) <= 0)
            return 0;

        var childDirectories = CatalogStoragePathResolver.EnumerateAdaptiveChildDirectories(directoryPath).ToList();
        if (childDirectories.Count == 0)
            return 0;

        // Scans the whole subtree, so files already at the top level are listed too and skipped
        // below.
        var filesToLift = Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories)
            .Where(IsThumbnailStorageFile)
            .ToList();
        if (filesToLift.Count > 512)
            return 0;

        var moved = 0;
        foreach (var filePath in filesToLift)
        {
            ct.ThrowIfCancellationRequested();
            if (string.Equals(Path.GetDirectoryName(filePath), directoryPath, StringComparison.OrdinalIgnoreCase))
                continue;

            var destinationPath = Path.Combine(directoryPath, Path.GetFileName(filePath));
            try
            {
                // When a top-level file with the same name exists, the nested copy is deleted
                // instead and still counted, so the top-level file wins.
                if (File.Exists(destinationPath))
                    File.Delete(filePath);
                else
                    File.Move(filePath, destinationPath);
                moved++;
            }
            catch
            {
                // Keep the original file in place when the move fails.
            }
        }

        // Pruning runs only after every move, so each child folder is checked once its files are
        // gone.
        foreach (var childDirectory in childDirectories)
            TryDeleteEmptyThumbnailDirectories(childDirectory, thumbsDirectory);

        return moved;
    }

    private static bool IsThumbnailStorageFile(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        return extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".webp", StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDeleteUnexpectedThumbnailFile(string filePath, string thumbsDirectory, ref int deletedUnexpectedFileCount)
    {
        try
        {
            File.Delete(filePath);
            // The count rises only when File.Delete returns without throwing.
            deletedUnexpectedFileCount++;
            TryDeleteEmptyThumbnailDirectories(Path.GetDirectoryName(filePath), thumbsDirectory);
        }
        catch
        {
            // Ignore deletion failures.
        }
    }

    private static void TryDeleteEmptyThumbnailDirectories(string? directoryPath, string thumbsDirectory)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
            return;

        var current = directoryPath;
        // Stops at the first missing or non-empty folder, at thumbsDirectory, or when
        // GetDirectoryName yields null at a drive root.
        while (!string.IsNullOrWhiteSpace(current) &&
               !string.Equals(current, thumbsDirectory, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                if (!Directory.Exists(current) || Directory.EnumerateFileSystemEntries(current).Any())
                    break;

                // The non-recursive delete throws if entries appear after the check, which ends
                // the walk through the catch.
                Directory.Delete(current, recursive: false);
                current = Path.GetDirectoryName(current);
            }
            catch
            {
                break;
            }
        }
    }
}
