/*
 * Builds a prompt string asynchronously from a PromptContext.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IPromptBuilderService
{
    Task<string> BuildPromptAsync(PromptContext context, CancellationToken ct = default);
}
