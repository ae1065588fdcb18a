/*
 * Immutable record pairing a module name with an optional Until timestamp.
 */
namespace SytaRio.Core.Models;

public sealed record LicenseEntitlementInfo(string Module, DateTimeOffset? Until);
