/*
 * Bundles the files picked for deletion with a permanent flag, totaling their sizes with negative
 * sizes counted as zero.
 */
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.ViewModels;

public sealed record DuplicateImageDeleteConfirmation(
    IReadOnlyList<DuplicateImageFile> Files,
    bool Permanent)
{
    public long TotalBytes => Files.Sum(file => Math.Max(0L, file.Size));
}
