/*
 * Decides whether a license grants a module at a given moment. IsEntitled always allows "core"
 * without a license. For any other module it checks in turn the product name, the revocation set,
 * the state from ResolveState, and finally the module's entitlement window or a "core" entitlement
 * window. ResolveState uses the evaluation window end in place of ValidUntil when one is set, and
 * adds the grace days.
 */
using SytaRio.Core.Models;

namespace SytaRio.Services.Licensing;

public static class EntitlementEvaluator
{
    public static bool IsEntitled(
        LicenseInfo? license,
        string module,
        string expectedProduct,
        DateTimeOffset now,
        IReadOnlySet<Guid> revoked)
    {
        // Ordinal comparison, so "Core" is not matched here and goes through the full license
        // checks.
        if (string.Equals(module, "core", StringComparison.Ordinal))
        {
            return true;
        }

        if (license is null)
        {
            return false;
        }

        if (!string.Equals(license.Product, expectedProduct, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (revoked.Contains(license.LicId))
        {
            return false;
        }

        var state = ResolveState(license, now, revoked);
        if (state != LicenseState.Active)
        {
            return false;
        }

        // A "core" entitlement still inside its window grants every module.
        return IsModuleInWindow(license, module, now) || IsModuleInWindow(license, "core", now);
    }

    private static bool IsModuleInWindow(LicenseInfo license, string module, DateTimeOffset now)
    {
        // Only the first entitlement with the exact module name is considered.
        var entitlement = license.Entitlements.FirstOrDefault(e => string.Equals(e.Module, module, StringComparison.Ordinal));
        if (entitlement is not null)
        {
            if (entitlement.Until is { } until)
            {
                // The end is inclusive, and an entitlement with no Until never lapses.
                return now <= until;
            }
            return true;
        }

        return false;
    }

    public static LicenseState ResolveState(LicenseInfo? license, DateTimeOffset now, IReadOnlySet<Guid> revoked)
    {
        if (license is null)
        {
            return LicenseState.Invalid;
        }

        if (revoked.Contains(license.LicId))
        {
            return LicenseState.Revoked;
        }

        var effectiveExpiry = EffectiveExpiry(license);
        if (effectiveExpiry is null)
        {
            return LicenseState.Active;
        }

        // Negative GraceDays count as zero. With GraceDays 7, the license stays Active until seven
        // days after the effective expiry and is Expired from then on.
        var graceEnd = effectiveExpiry.Value.AddDays(Math.Max(0, license.GraceDays));
        if (now > graceEnd)
        {
            return LicenseState.Expired;
        }

        return LicenseState.Active;
    }

    public static DateTimeOffset? EffectiveExpiry(LicenseInfo license)
        => license.EvalWindowUntil ?? license.ValidUntil;
}
