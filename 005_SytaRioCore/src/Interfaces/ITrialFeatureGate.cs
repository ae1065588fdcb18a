namespace SytaRio.Core.Interfaces;

/// <summary>Whether the licensed modules may be used, by the installed licence or by the trial.</summary>
public interface ITrialFeatureGate
{
    bool AiFeaturesEnabled { get; }

    /// <summary>Whether the licence or the trial currently grants the module ("core", "ai.tagging", ...).</summary>
    bool IsEntitled(string module);

    void Refresh();
}
