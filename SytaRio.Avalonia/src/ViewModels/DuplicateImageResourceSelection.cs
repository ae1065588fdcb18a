/*
 * Carries the excluded and included resource paths together as one selection result.
 */
namespace SytaRio.App.Avalonia.ViewModels;

public sealed record DuplicateImageResourceSelection(
    IReadOnlyList<string> ExcludedResourcePaths,
    IReadOnlyList<string> IncludedResourcePaths);
