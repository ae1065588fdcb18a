using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Implementations need only BuildAsync and BuildTextBlock. BuildResultAsync and
/// BuildDebugInfoAsync return faulted tasks unless overridden, so await them where
/// NotSupportedException is handled.
/// </summary>
public interface IAutoContextService
{
    Task<PromptAutoContext> BuildAsync(string filePath, CancellationToken ct = default);
    string BuildTextBlock(PromptAutoContext context);

    /// <summary>
    /// Builds the structured auto-context result. The default implementation reports that
    /// structured results are not supported.
    /// </summary>
    Task<AutoContextResult> BuildResultAsync(string filePath, CancellationToken ct = default)
        => Task.FromException<AutoContextResult>(new NotSupportedException(
            "The active auto-context implementation does not yet expose structured context results."));

    /// <summary>
    /// Builds debug information about the context. The default implementation reports that
    /// debug information is not supported.
    /// </summary>
    Task<ContextDebugInfo> BuildDebugInfoAsync(string filePath, CancellationToken ct = default)
        => Task.FromException<ContextDebugInfo>(new NotSupportedException(
            "The active auto-context implementation does not yet expose context debug information."));
}
