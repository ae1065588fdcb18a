namespace SytaRio.Core.Interfaces;

/// <summary>
/// Read-only probe for optional astro features. Safe to expose while no
/// internal astro workflow is registered.
/// </summary>
public interface IAstroAvailabilityService
{
    /// <summary>
    /// Read-only flag, usable even when no astro workflow is registered.
    /// </summary>
    bool AstroAiAvailable { get; }
}
