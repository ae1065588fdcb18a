namespace SytaRio.Core.Interfaces;

/// <summary>Whether the licensed modules may be used, by the installed licence or by the trial.</summary>
public interface ITrialFeatureGate
{
    bool AiFeaturesEnabled { get; }

    /// <summary>Whether the module (see LicenseModules) may be used now.</summary>
    bool IsEntitled(string module);

    void Refresh();
}
