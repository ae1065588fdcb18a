namespace SytaRio.Services.Metadata.Webp;

/// <summary>What to do with one metadata chunk of a WebP file.</summary>
/// <param name="Action">What is wanted.</param>
/// <param name="Data">The payload <see cref="Kind.Set"/> puts there: raw TIFF for EXIF, the packet for XMP.</param>
public readonly record struct WebpChunkChange(WebpChunkChange.Kind Action, byte[]? Data)
{
    /// <summary>What is wanted of a chunk.</summary>
    public enum Kind
    {
        /// <summary>Leave it as it is.</summary>
        Keep,

        /// <summary>It must not be there.</summary>
        Remove,

        /// <summary>It must hold <see cref="Data"/>.</summary>
        Set,
    }

    public static WebpChunkChange Keep => new(Kind.Keep, null);

    public static WebpChunkChange Remove => new(Kind.Remove, null);

    /// <exception cref="ArgumentException"><paramref name="data"/> is empty: an empty chunk is a removal.</exception>
    public static WebpChunkChange Set(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length == 0)
            throw new ArgumentException("An empty chunk is a removal, not a store.", nameof(data));
        return new WebpChunkChange(Kind.Set, data);
    }
}
