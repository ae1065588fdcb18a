/*
 * Callbacks given a row of pixels as a writable Vector4 span.
 */
using System.Numerics;

namespace SytaRio.Services.Imaging.Processing;

public delegate void PixelRowOperation(Span<Vector4> span);

public delegate void PixelRowOperation<in T>(Span<Vector4> span, T value);
