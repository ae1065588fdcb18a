namespace SytaRio.Core.Interfaces;

public interface INiceReleaseService
{
    /// <summary>True once the user has chosen a release tier.</summary>
    bool HasSelectedTier { get; }
}
