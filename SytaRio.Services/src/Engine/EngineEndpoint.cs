/*
 * Derives the engine pipe name from the current user and resolved storage path, and compares
 * catalog folders by resolved key or canonical path. Different users or storage locations
 * therefore reach different engines.
 */
using SytaRio.Core.Engine;
using System.Runtime.InteropServices;

namespace SytaRio.Services.Engine;

public static class EngineEndpoint
{
    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint GetEffectiveUserId();

    public static string GetPipeName(string userDataPath)
    {
        string path = EngineCatalogIdentity.ResolveStoragePath(userDataPath);
        // Uppercasing on Windows makes paths that differ only in case map to one pipe name.
        if (OperatingSystem.IsWindows()) path = path.ToUpperInvariant();
        var identity = OperatingSystem.IsWindows()
            ? System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value
                ?? throw new IOException("The engine user cannot be identified.")
            : GetEffectiveUserId().ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Identity and path are joined with a newline and hashed; the first 16 of SHA-256's 32
        // bytes give 32 lowercase hex characters after the prefix.
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(identity + "\n" + path));
        return "sytario-engine-" +
            Convert.ToHexString(bytes.AsSpan(0, 16)).ToLowerInvariant();
    }

    /// <summary>
    /// Overlap means the same key, equal paths, or one folder nested inside the other.
    /// </summary>
    public static bool CatalogDirectoriesOverlap(string first, string second)
    {
        var a = EngineCatalogIdentity.ResolveWork(first);
        var b = EngineCatalogIdentity.ResolveWork(second);
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (a.Key == b.Key ||
            string.Equals(a.CanonicalFolderPath, b.CanonicalFolderPath, comparison))
            return true;
        // The separator is appended before the prefix test so "/data/cat" is not taken as
        // containing "/data/catalog".
        return a.CanonicalFolderPath.StartsWith(
                (Path.EndsInDirectorySeparator(b.CanonicalFolderPath) ?
                    b.CanonicalFolderPath :
                    b.CanonicalFolderPath + Path.DirectorySeparatorChar)!,
                comparison) ||
            b.CanonicalFolderPath.StartsWith(
                (Path.EndsInDirectorySeparator(a.CanonicalFolderPath) ?
                    a.CanonicalFolderPath :
                    a.CanonicalFolderPath + Path.DirectorySeparatorChar)!,
                comparison);
    }

    /// <summary>
    /// Unlike CatalogDirectoriesOverlap, nesting does not count; only the same key or equal
    /// canonical paths match.
    /// </summary>
    public static bool CatalogDirectoriesMatch(string first, string second)
    {
        var a = EngineCatalogIdentity.ResolveWork(first);
        var b = EngineCatalogIdentity.ResolveWork(second);
        return a.Key == b.Key ||
            string.Equals(
                a.CanonicalFolderPath,
                b.CanonicalFolderPath,
                OperatingSystem.IsWindows() ?
                    StringComparison.OrdinalIgnoreCase :
                    StringComparison.Ordinal);
    }
}
