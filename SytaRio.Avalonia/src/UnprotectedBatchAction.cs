namespace SytaRio.App.Avalonia;

/// <summary>
/// The answer to a metadata batch the protection policy could not cover: write it anyway, ask the
/// policy again, or write nothing.
/// </summary>
public enum UnprotectedBatchAction
{
    Apply,
    Retry,
    Cancel,
}
