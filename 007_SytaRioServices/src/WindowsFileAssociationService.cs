using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using SytaRio.Core.Interfaces;

namespace SytaRio.Services;

/// <summary>
<<<<<<< HEAD
/// Registers SytaRio as the handler of image extensions for the current user
/// (HKCU\Software\Classes): a ProgID per extension whose open command runs the application, and
/// the extension's default value pointing at it. Unregistering puts the previous handler back.
=======
/// Per-user image handler registration on Windows: an extension under HKCU\Software\Classes
/// points at SytaRio's ProgId, whose open command starts the application with the file.
/// Unregistering gives the extension back to the handler it had before.
>>>>>>> svc-engine
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsFileAssociationService : IFileAssociationService
{
<<<<<<< HEAD
    private const string ClassesRoot = @"Software\Classes";
    private const string ProgIdPrefix = "SytaRio.";
    private const uint ShcneAssocChanged = 0x08000000;
    private const uint ShcnfIdList = 0x0000;

    public bool IsSupported => true;

    public bool IsAssociatedWithApplication(string extension)
        => GetCurrentHandler(extension) is { } handler
           && handler.StartsWith(ProgIdPrefix, StringComparison.OrdinalIgnoreCase);

    public string? GetCurrentHandler(string extension)
    {
        using var key = Registry.CurrentUser.OpenSubKey($@"{ClassesRoot}\{Normalize(extension)}");
        return key?.GetValue(null) as string is { Length: > 0 } handler ? handler : null;
    }

    /// <summary>
    /// A handler is valid when its ProgID has an open command, under the user's or the machine's
    /// classes.
    /// </summary>
    public bool IsHandlerValid(string? handler)
    {
        if (string.IsNullOrWhiteSpace(handler))
        {
            return false;
        }

        using var user = Registry.CurrentUser.OpenSubKey($@"{ClassesRoot}\{handler}\shell\open\command");
        if (user is not null)
        {
            return true;
        }

        using var machine = Registry.ClassesRoot.OpenSubKey($@"{handler}\shell\open\command");
        return machine is not null;
=======
    private const string ProgId = "SytaRio.Image";
    private const string ClassesRoot = @"Software\Classes";
    private const int ShcneAssocChanged = 0x08000000;
    private const int ShcnfIdList = 0;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

    public bool IsSupported => true;

    public bool IsAssociatedWithApplication(string extension) =>
        string.Equals(GetCurrentHandler(extension), ProgId, StringComparison.OrdinalIgnoreCase);

    public string? GetCurrentHandler(string extension)
    {
        var ext = Normalize(extension);
        using var user = Registry.CurrentUser.OpenSubKey($@"{ClassesRoot}\{ext}");
        if (user?.GetValue(null) is string own && own.Length > 0)
            return own;
        using var merged = Registry.ClassesRoot.OpenSubKey(ext);
        return merged?.GetValue(null) as string is { Length: > 0 } handler ? handler : null;
    }

    public bool IsHandlerValid(string? handler)
    {
        if (string.IsNullOrWhiteSpace(handler))
            return false;
        using var key = Registry.ClassesRoot.OpenSubKey(handler);
        return key is not null;
>>>>>>> svc-engine
    }

    public Task RegisterAsync(string extension, string applicationPath, CancellationToken ct = default)
    {
<<<<<<< HEAD
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationPath);
        ct.ThrowIfCancellationRequested();
        var normalized = Normalize(extension);
        var progId = ProgIdPrefix + normalized.TrimStart('.').ToLowerInvariant();
        using (var command = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\{progId}\shell\open\command"))
        {
            command.SetValue(null, $"\"{applicationPath}\" \"%1\"");
        }

        using (var progIdKey = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\{progId}"))
        {
            progIdKey.SetValue(null, $"SytaRio {normalized.TrimStart('.').ToUpperInvariant()} image");
        }

        using (var extensionKey = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\{normalized}"))
        {
            extensionKey.SetValue(null, progId);
            using var openWith = extensionKey.CreateSubKey("OpenWithProgids");
            openWith.SetValue(progId, Array.Empty<byte>(), RegistryValueKind.None);
        }

=======
        ct.ThrowIfCancellationRequested();
        using (var command = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\{ProgId}\shell\open\command"))
            command.SetValue(null, $"\"{applicationPath}\" \"%1\"");
        using (var icon = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\{ProgId}\DefaultIcon"))
            icon.SetValue(null, $"\"{applicationPath}\",0");
        using (var ext = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\{Normalize(extension)}"))
            ext.SetValue(null, ProgId);
>>>>>>> svc-engine
        return Task.CompletedTask;
    }

    public Task UnregisterAsync(string extension, string? previousHandler, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
<<<<<<< HEAD
        var normalized = Normalize(extension);
        var progId = ProgIdPrefix + normalized.TrimStart('.').ToLowerInvariant();
        using (var extensionKey = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\{normalized}"))
        {
            if (!string.IsNullOrWhiteSpace(previousHandler) && IsHandlerValid(previousHandler))
            {
                extensionKey.SetValue(null, previousHandler);
            }
            else if (string.Equals(extensionKey.GetValue(null) as string, progId, StringComparison.OrdinalIgnoreCase))
            {
                extensionKey.DeleteValue(string.Empty, throwOnMissingValue: false);
            }

            using var openWith = extensionKey.OpenSubKey("OpenWithProgids", writable: true);
            openWith?.DeleteValue(progId, throwOnMissingValue: false);
        }

        Registry.CurrentUser.DeleteSubKeyTree($@"{ClassesRoot}\{progId}", throwOnMissingSubKey: false);
=======
        var path = $@"{ClassesRoot}\{Normalize(extension)}";
        using var ext = Registry.CurrentUser.OpenSubKey(path, writable: true);
        // Only an extension that still points at SytaRio is changed.
        if (ext is not null && string.Equals(ext.GetValue(null) as string, ProgId, StringComparison.OrdinalIgnoreCase))
        {
            if (IsHandlerValid(previousHandler) && !string.Equals(previousHandler, ProgId, StringComparison.OrdinalIgnoreCase))
                ext.SetValue(null, previousHandler!);
            else
                ext.DeleteValue(string.Empty, throwOnMissingValue: false);
        }
>>>>>>> svc-engine
        return Task.CompletedTask;
    }

    public void RefreshShell() => SHChangeNotify(ShcneAssocChanged, ShcnfIdList, IntPtr.Zero, IntPtr.Zero);

    private static string Normalize(string extension)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(extension);
        var trimmed = extension.Trim();
        return trimmed.StartsWith('.') ? trimmed.ToLowerInvariant() : "." + trimmed.ToLowerInvariant();
    }
<<<<<<< HEAD

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);
=======
>>>>>>> svc-engine
}
