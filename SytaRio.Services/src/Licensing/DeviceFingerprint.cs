using System.Collections.Generic;

namespace SytaRio.Services.Licensing;

/// <summary>
/// Immutable device fingerprint: an aggregate value plus the components it was built from.
/// </summary>
public sealed record DeviceFingerprint(
    string Aggregate,
    IReadOnlyList<FingerprintComponent> Components);

/// <summary>
/// One source reading; equal only when both strings match ordinally, case-sensitive.
/// </summary>
public sealed record FingerprintComponent(string Source, string Value);
