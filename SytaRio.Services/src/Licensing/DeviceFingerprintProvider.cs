/*
 * Computes a device fingerprint and caches it for the lifetime of the instance. Build gathers
 * labelled raw values and hashes each one with a fixed salt. It sorts the component hashes by
 * label, joins them and hashes the result again into one Base64 identifier. The install id is
 * stored under the user data path so it stays the same across runs. When that folder cannot be
 * used, a value built from the machine name and platform is used instead and is not stored.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SytaRio.Services.Licensing;

/// <summary>
/// Builds a device fingerprint from salted hashes of the install id, user name,
/// machine name, OS description and, on Windows, the machine GUID.
/// </summary>
public sealed class DeviceFingerprintProvider(string userDataPath) : IDeviceFingerprintProvider
{
    /// <summary>
    /// Each raw value is hashed as this salt, a NUL character, then the value, so changing the salt
    /// changes every component hash and therefore the combined fingerprint.
    /// </summary>
    private const string Salt = "SytaRio.License.Fingerprint.v1";
    private const string InstallIdFileName = "license-install-id";
    /// <summary>
    /// Source label for the user-name component; unlike the other labels it is public rather than
    /// an inline literal.
    /// </summary>
    public const string CriticalSource = "username";

    private readonly string _userDataPath = userDataPath;
    private DeviceFingerprint? _cached;

    /// <summary>
    /// The first call builds the fingerprint and every later call returns that same instance, even
    /// if the user or machine name changes while the process runs.
    /// </summary>
    public DeviceFingerprint Get() => _cached ??= Build();

    private DeviceFingerprint Build()
    {
        var raws = new List<(string Source, string Value)>();
        raws.Add(("install-id", GetOrCreateInstallId()));
        raws.Add((CriticalSource, Environment.UserName));
        raws.Add(("machine-name", Environment.MachineName));
        raws.Add(("os", RuntimeInformation.OSDescription));
        // The machine GUID is added only when the registry read returns a non-blank string, so off
        // Windows the fingerprint has four components and a different combined hash.
        var macGuid = TryGetWindowsMachineGuid();
        if (!string.IsNullOrWhiteSpace(macGuid))
        {
            raws.Add(("machine-guid", macGuid!));
        }

        // Ordinal sorting fixes the join order whatever the insertion order: install-id,
        // machine-guid, machine-name, os, username.
        var components = raws
            .Select(r => new FingerprintComponent(r.Source, HashComponent(r.Value)))
            .OrderBy(c => c.Source, StringComparer.Ordinal)
            .ToList();

        // Each component is a 44-character Base64 string of a 32-byte hash, concatenated with no
        // separator before the final hash.
        var joint = string.Concat(components.Select(c => c.Value));
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(joint));
        return new DeviceFingerprint(Convert.ToBase64String(hashBytes), components);
    }

    private static string HashComponent(string raw)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(Salt + "\0" + raw));
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// A stored id is reused only if it parses as a Guid; otherwise a new 32-hex-digit "N" Guid
    /// overwrites the file, and any exception falls through to the catch.
    /// </summary>
    private string GetOrCreateInstallId()
    {
        try
        {
            Directory.CreateDirectory(_userDataPath);
            var path = Path.Combine(_userDataPath, InstallIdFileName);
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                if (Guid.TryParse(existing, out _))
                {
                    return existing;
                }
            }

            var value = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, value);
            return value;
        }
        catch
        {
            // Machine-based fallback when the user data folder is not writable.
            return Environment.MachineName + "|" + Environment.OSVersion.Platform.ToString();
        }
    }

    private static string? TryGetWindowsMachineGuid()
    {
        // This guard lets the Windows-only registry call below satisfy its SupportedOSPlatform
        // attribute.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        return ReadMachineGuidWindows();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? ReadMachineGuidWindows()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key, a missing value or a value that is not a string all give null.
            return key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            return null;
        }
    }
}
