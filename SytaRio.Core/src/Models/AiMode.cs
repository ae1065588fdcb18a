/*
 * AI modes; Balanced is an alias sharing Standard's value, not a separate mode.
 */
namespace SytaRio.Core.Models;

public enum AiMode
{
    Fast,
    Quality,
    Standard,
    ReplaceAllMetadata,
    Balanced = Standard,
}
