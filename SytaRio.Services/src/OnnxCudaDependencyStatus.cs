/*
 * Immutable result: whether dependencies are satisfied, the missing files, the resolved directory
 * and a summary.
 */
namespace SytaRio.Services;

internal sealed record OnnxCudaDependencyStatus(
    bool Satisfied,
    IReadOnlyList<string> MissingFiles,
    string ResolvedDirectory,
    string Summary);
