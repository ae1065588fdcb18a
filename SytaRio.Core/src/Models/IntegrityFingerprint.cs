/*
 * Immutable record holding a version, update number and assembly SHA-256 text.
 */
namespace SytaRio.Core.Models;

public sealed record IntegrityFingerprint(string Version, int UpdateVersionNumber, string AssemblySha256);
