/*
 * Holds one string named Sha256, and record equality makes two approvals equal when their strings
 * are equal.
 */
namespace SytaRio.Core.Models;

public sealed record MetadataRestoreApproval(string Sha256);
