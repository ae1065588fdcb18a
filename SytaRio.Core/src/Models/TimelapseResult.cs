/*
 * Outcome of a finished encode: output file, frame and size figures, encoder used.
 */
namespace SytaRio.Core.Models;

public sealed record TimelapseResult(
    string OutputPath,
    int FrameCount,
    int Width,
    int Height,
    int FramesPerSecond,
    long OutputBytes,
    string Encoder);
