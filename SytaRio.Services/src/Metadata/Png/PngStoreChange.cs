namespace SytaRio.Services.Metadata.Png;

/// <summary>What to do with one metadata store in PNG's vocabulary.</summary>
/// <param name="Action">What is wanted.</param>
/// <param name="Data">
/// What <see cref="Kind.Set"/> puts there, its byte format taken from the
/// store it lands in - raw TIFF for EXIF, a IIM record stream or a full
/// Photoshop resource block for IPTC and so on. Must not be empty.
/// </param>
public readonly record struct PngStoreChange(PngStoreChange.Kind Action, byte[]? Data)
{
    /// <summary>What is wanted of a store.</summary>
    public enum Kind
    {
        /// <summary>Leave it untouched, wherever it sits.</summary>
        Keep,

        /// <summary>It must not be there.</summary>
        Remove,

        /// <summary>It must hold <see cref="Data"/>.</summary>
        Set
    }

    /// <summary>
    /// Keep is the enum's zero, so default(PngStoreChange) is also a Keep with null Data.
    /// </summary>
    public static PngStoreChange Keep => new(Kind.Keep, null);

    /// <summary>
    /// Data is null here; a removal carries nothing.
    /// </summary>
    public static PngStoreChange Remove => new(Kind.Remove, null);

    /// <exception cref="ArgumentException"><paramref name="data"/> is empty: an empty store is a removal, not a store.</exception>
    public static PngStoreChange Set(byte[] data)
    {
        // Null throws ArgumentNullException and empty throws ArgumentException, so a Set made here
        // always carries at least one byte.
        ArgumentNullException.ThrowIfNull(data);
        // Empty data would mean no store at all. Remove says that.
        if (data.Length == 0)
            throw new ArgumentException("An empty chunk is a removal, not a store.",
                nameof(data));
        return new PngStoreChange(Kind.Set, data);
    }
}
