using System.Buffers.Binary;

namespace SytaRio.Services.Metadata.Gif;

/// <summary>
/// One block of a GIF file.
/// </summary>
/// <param name="Kind">What the block is.</param>
/// <param name="Offset">The block's first byte.</param>
/// <param name="End">The byte just past its last.</param>
/// <param name="Label">The extension's label, for an extension.</param>
/// <param name="ApplicationId">The application identifier, for an application extension.</param>
/// <param name="Image">What the image says about its own frame, for <see cref="GifBlockKind.Image"/>.</param>
public readonly record struct GifBlock(
    GifBlockKind Kind,
    long Offset,
    long End,
    byte Label,
    string? ApplicationId,
    GifImage? Image = null);
