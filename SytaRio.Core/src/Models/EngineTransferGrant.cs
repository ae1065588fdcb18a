/*
 * Pairs a grant identifier with the UTC time it expires.
 */
namespace SytaRio.Core.Models;

public sealed record EngineTransferGrant(Guid GrantId, DateTime ExpiresAtUtc);
