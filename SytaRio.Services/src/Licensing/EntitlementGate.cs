/*
 * Combines the licensing service and the plugin trial gate into one check. Core is always granted.
 * An Active license answers from its own grants, an Invalid license falls back to the trial, and
 * any other state grants nothing beyond core. Change events from either source are re-raised as
 * this gate's own event.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Trial;

namespace SytaRio.Services.Licensing;

/// <summary>
/// 权益门面：合并许可证授权与插件试用。
/// On 状态下按许可证授权；Off 状态下按现有 TrialFeatureGate 行为；
/// 其余状态仅开放核心模块。
/// </summary>
public sealed class EntitlementGate : ITrialFeatureGate
{
    private static readonly string[] AiGeoModules =
    [
        "ai.tagging",
        "ai.analysis",
        "ai.upscale",
        "geo",
        "astro",
    ];

    private readonly ILicensingService _license;
    private readonly TrialFeatureGate _trial;

    public EntitlementGate(ILicensingService license, TrialFeatureGate trial)
    {
        _license = license;
        _trial = trial;
        _license.Changed += OnUnderlyingChanged;
        _trial.Changed += OnUnderlyingChanged;
    }

    public event EventHandler? Changed;

    public bool IsEntitled(string module)
    {
        if (string.Equals(module, "core", StringComparison.Ordinal))
        {
            return true;
        }

        if (_license.State == LicenseState.Active && _license.IsEntitled(module))
        {
            return true;
        }

        return _license.State == LicenseState.Invalid && _trial.IsEntitled(module);
    }

    /// <summary>
    /// True when any AI or geo module passes IsEntitled, so the trial alone can enable these
    /// features while the license is Invalid.
    /// </summary>
    public bool AiFeaturesEnabled => AiGeoModules.Any(IsEntitled);

    public void Refresh() => _trial.Refresh();

    private void OnUnderlyingChanged(object? sender, EventArgs e) => Changed?.Invoke(this, EventArgs.Empty);
}
