namespace SytaRio.Services.Metadata.Gif;

/// <summary>
/// The metadata a GIF carries in its own extensions, separately from its pixels.
/// </summary>
public sealed record GifEmbeddedMetadata(byte[]? Xmp)
{
    /// <summary>The XMP packet the file carries, or null when it carries none.</summary>
    public byte[]? Xmp { get; init; } = Xmp;

    /// <summary>The logical screen (the canvas the animation is drawn on).</summary>
    public GifScreen Screen { get; init; }
}

/// <summary>What to do with the XMP a GIF carries.</summary>
public readonly record struct GifXmpChange(GifXmpChange.Kind Action, byte[]? Packet)
{
    /// <summary>The kind of change.</summary>
    public enum Kind
    {
        /// <summary>Leave the file alone.</summary>
        Keep,

        /// <summary>Remove the XMP packet.</summary>
        Remove,

        /// <summary>Replace the XMP packet, or add one when there is none.</summary>
        Set
    }

    /// <summary>The kind of change.</summary>
    public Kind Action { get; init; } = Action;

    /// <summary>The packet to store, for <see cref="Kind.Set"/>.</summary>
    public byte[]? Packet { get; init; } = Packet;

    /// <summary>Leave the file alone.</summary>
    public static GifXmpChange Keep => new(Kind.Keep, null);

    /// <summary>Remove the XMP packet.</summary>
    public static GifXmpChange Remove => new(Kind.Remove, null);

    /// <summary>Replace the XMP packet, or add one when there is none.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="packet"/> is null.</exception>
    /// <exception cref="ArgumentException">An empty packet is a removal, not a store.</exception>
    public static GifXmpChange Set(byte[] packet)
    {
        ArgumentNullException.ThrowIfNull(packet);
        // An empty Set would add an extension with no packet, which the reader then reports as no
        // XMP. Callers use Remove instead.
        if (packet.Length == 0)
        {
            throw new ArgumentException("An empty packet is a removal, not a store.", nameof(packet));
        }

        // Only this factory checks the packet, and the writer relies on Packet being non-null for
        // Set. default(GifXmpChange) is Keep, since Keep is the enum's zero value.
        return new GifXmpChange(Kind.Set, packet);
    }
}

/// <summary>Reports what a write changed in a GIF.</summary>
public sealed record GifWriteResult(bool Changed, long RewrittenFrom, long OldLength, long NewLength, bool UpgradedVersion)
{
    /// <summary>Whether the file was rewritten.</summary>
    public bool Changed { get; init; } = Changed;

    /// <summary>The first byte that had to be rewritten.</summary>
    public long RewrittenFrom { get; init; } = RewrittenFrom;

    /// <summary>The file's length before the write.</summary>
    public long OldLength { get; init; } = OldLength;

    /// <summary>The file's length after the write.</summary>
    public long NewLength { get; init; } = NewLength;

    /// <summary>Whether the file's version was raised from 87a to 89a.</summary>
    public bool UpgradedVersion { get; init; } = UpgradedVersion;
}
