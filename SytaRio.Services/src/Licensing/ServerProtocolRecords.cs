using System;
using System.Collections.Generic;

namespace SytaRio.Services.Licensing;

/// <summary>
/// The server's answer to a license revalidation: the license status and the license token.
/// </summary>
public sealed record RevalidateOutcome(string Status, string License);

/// <summary>
/// The server's revocation list: the revoked license ids, plus the time the list was generated.
/// </summary>
public sealed record CrlOutcome(IReadOnlyList<Guid> RevokedLicenseIds, DateTimeOffset GeneratedAt);
