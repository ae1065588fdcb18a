namespace SytaRio.Services.Timelapse;

/// <param name="Index">
/// The interoperability index, with trailing NUL padding removed.
///
/// <para>
/// <see langword="null"/> when the metadata could not be read or holds no index.
/// </para>
/// </param>
/// <param name="Inconclusive">
/// True when the JPEG walk could not reach a terminal state inside the segment or fill
/// bounds, so a <see langword="null"/> <paramref name="Index"/> means "no Exif check
/// possible" rather than a clean read.
/// </param>
public sealed record DcfInterop(string? Index, bool Inconclusive);
