/*
 * Holds one flag, LikelyAvailable, which is false unless set at initialization.
 */
namespace SytaRio.Core.Models;

public sealed record DirectMlRuntimeInfo
{
    public bool LikelyAvailable { get; init; }
}
