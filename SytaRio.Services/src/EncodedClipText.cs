namespace SytaRio.Services;

/// <summary>
/// One CLIP text prompt as model inputs, each padded to the model's context length.
/// </summary>
public sealed class EncodedClipText
{
    public required long[] TokenIds { get; init; }

    /// <summary>1 for each real token (start and end markers included), 0 for padding.</summary>
    public required long[] AttentionMask { get; init; }

    public required long[] TokenTypeIds { get; init; }

    public required long[] PositionIds { get; init; }
}
