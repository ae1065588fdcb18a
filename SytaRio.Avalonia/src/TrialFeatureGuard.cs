using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using SytaRio.App.Avalonia.Views;
using SytaRio.Core.Interfaces;

namespace SytaRio.App.Avalonia;

/// <summary>
/// Asks the entitlement gate whether a licensed module may be used before a feature starts. When it
/// may not, the trial-expired notice is shown over the owner and the caller is told no.
/// </summary>
internal static class TrialFeatureGuard
{
    public static async Task<bool> EnsureAllowedAsync(Window? owner, string module)
    {
        // The core module is always available, with or without a licence or trial.
        if (string.Equals(module, "core", StringComparison.Ordinal))
            return true;

        var gate = App.Services?.GetService<ITrialFeatureGate>();
        var allowed = false;
        if (gate is not null)
        {
            // The trial's state is read afresh, so an expiry since the last look counts now.
            gate.Refresh();
            allowed = gate.IsEntitled(module);
        }

        if (allowed)
            return true;

        if (owner is not null)
        {
            try
            {
                await new TrialExpiredWindow().ShowDialog(owner);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "The trial notice could not be shown for module {Module}.", module);
            }
        }
        return false;
    }
}
