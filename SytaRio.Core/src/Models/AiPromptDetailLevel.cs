/*
 * Prompt detail levels; Standard is declared last, so numeric comparison does not rank detail.
 */
namespace SytaRio.Core.Models;

public enum AiPromptDetailLevel
{
    Compact,
    Detailed,
    Standard,
}
