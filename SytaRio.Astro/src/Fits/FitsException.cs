namespace SytaRio.Astro.Fits;

/// <summary>
/// A FITS stream that is structurally unreadable: invalid 80-character cards, a header that
/// never terminates, a malformed digit or a corrupt extension.
///
/// These are distinct from <see cref="FitsUnsupportedException" />: the file is well-formed FITS,
/// just something this decoder has no codec for.
/// </summary>
public class FitsException : Exception
{
    /// <summary>
    /// TryOpen catches this type, so every subclass below is turned into a NoImage verdict carrying
    /// this message instead of reaching the caller.
    /// </summary>
    public FitsException(string message)
        : base(message)
    {
    }

    public FitsException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// A stream that is not valid FITS at all: the leading magic, a card that breaks the 80-character
/// contract, a keyword that is not ASCII, or a value that is not a legal value type.
/// </summary>
public sealed class FitsFormatException : FitsException
{
    public FitsFormatException(string message)
        : base(message)
    {
    }

    public FitsFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// The stream ends inside a header record, a pixel array or a padding block -- the file was
/// cut off or is not finished writing yet.
/// </summary>
public sealed class FitsTruncatedException : FitsException
{
    /// <summary>
    /// Unlike the other two types, this one offers no overload that wraps an inner exception.
    /// </summary>
    public FitsTruncatedException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// A FITS file whose structure is sound but which uses a feature this decoder does not
/// implement. <see cref="Feature" /> names it so a caller can say exactly what is missing
/// rather than reporting "unknown format".
/// </summary>
public sealed class FitsUnsupportedException : FitsException
{
    /// <summary>
    /// The feature is kept apart from the message, so a caller can report or match on it without
    /// parsing the text.
    /// </summary>
    public FitsUnsupportedException(string feature, string message)
        : base(message)
    {
        Feature = feature;
    }

    /// <summary>The unsupported feature, e.g. <c>BINTABLE</c> or <c>BITPIX=-32</c>.</summary>
    public string Feature { get; }
}
