/*
 * Lazily reads the entry assembly's display version and hashes its file with SHA-256, caching both
 * behind a lock so that later calls only read fields. Compute packages the cached values.
 * ComputeProof uses the binary hash as an HMAC-SHA256 key over the nonce and the version, so the
 * proof changes when any of the three changes. When the file cannot be read, the hash stays null
 * and no proof is produced.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Produces the app version + assembly-binary SHA-256 + HMAC proof. The values are computed once
/// and cached for the lifetime of the service.
/// </summary>
public sealed class IntegrityFingerprintService : IIntegrityFingerprintService
{
    private readonly object _gate = new();
    private bool _computed;
    private string _version = "0.0.0.0";
    private int _updateVersionNumber;
    private string? _assemblySha256;
    private byte[]? _assemblyHashBytes;

    public IntegrityFingerprint Compute()
    {
        EnsureComputed();
        return new IntegrityFingerprint(_version, _updateVersionNumber, _assemblySha256);
    }

    public string? ComputeProof(string nonce)
    {
        if (string.IsNullOrEmpty(nonce))
        {
            return null;
        }

        EnsureComputed();
        // Without a file hash there is no HMAC key, so a null proof tells the caller that the
        // binary could not be measured.
        if (_assemblyHashBytes is null)
        {
            return null;
        }

        using var hmac = new HMACSHA256(_assemblyHashBytes);
        var payload = Encoding.UTF8.GetBytes(nonce + "\n" + _version);
        return Convert.ToHexString(hmac.ComputeHash(payload));
    }

    private void EnsureComputed()
    {
        if (_computed)
        {
            return;
        }

        lock (_gate)
        {
            // Checked again under the lock, so two threads that both pass the first check hash the
            // file only once.
            if (_computed)
            {
                return;
            }

            // Prefers the host executable's assembly and falls back to this library's own assembly
            // when there is no entry assembly.
            var assembly = Assembly.GetEntryAssembly() ?? typeof(IntegrityFingerprintService).Assembly;
            _version = ResolveVersionText(assembly, out _updateVersionNumber);

            try
            {
                var location = assembly.Location;
                if (!string.IsNullOrEmpty(location) && File.Exists(location))
                {
                    var bytes = File.ReadAllBytes(location);
                    _assemblyHashBytes = SHA256.HashData(bytes);
                    _assemblySha256 = Convert.ToHexString(_assemblyHashBytes);
                }
            }
            catch
            {
                // A missing/unreadable assembly hash is reported as "unavailable" rather than
                // flipping the gate to failed; the caller decides how to treat that.
                _assemblyHashBytes = null;
                _assemblySha256 = null;
            }

            // Marked done even when hashing failed, so an unreadable file is not retried on later
            // calls.
            _computed = true;
        }
    }

    private static string ResolveVersionText(Assembly assembly, out int updateVersionNumber)
    {
        var informationalVersion = assembly
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?
            .InformationalVersion;

        // A build suffix after '+' is dropped: "1.4.2+abc" displays as "1.4.2".
        var displayVersion = string.IsNullOrWhiteSpace(informationalVersion)
            ? assembly.GetName().Version?.ToString() ?? "0.0.0.0"
            : informationalVersion.Split('+', 2)[0].Trim();

        updateVersionNumber = ResolveUpdateVersionNumber(assembly);
        if (updateVersionNumber <= 0)
        {
            return displayVersion;
        }

        var semanticVersion = Version.TryParse(displayVersion, out var parsedVersion)
            ? parsedVersion
            : new Version(0, 0);
        var buildComponent = Math.Max(semanticVersion.Build, 0);

        return $"{semanticVersion.Major}.{semanticVersion.Minor}.{buildComponent}.{updateVersionNumber}";
    }

    private static int ResolveUpdateVersionNumber(Assembly assembly)
    {
        var metadataValue = assembly
            .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .OfType<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, "SytaRioUpdateVersionNumber", StringComparison.OrdinalIgnoreCase))
            ?.Value;

        // Missing, non-numeric, zero or negative metadata all yield 0, which leaves the display
        // version unchanged.
        return int.TryParse(metadataValue, out var updateVersionNumber) && updateVersionNumber > 0
            ? updateVersionNumber
            : 0;
    }
}
