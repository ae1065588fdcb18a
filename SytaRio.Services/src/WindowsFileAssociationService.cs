/*
 * Makes SytaRio the per-user opener of an image extension in the Windows registry, and undoes
 * that. A caller reads the extension's current handler with GetCurrentHandler before RegisterAsync
 * points the extension at the ProgId, then passes that handler back to UnregisterAsync.
 * RefreshShell tells the shell that associations changed. Every extension goes through Normalize
 * first, so "PNG", " .png" and ".png" all address the same key.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using SytaRio.Core.Interfaces;

namespace SytaRio.Services;

/// <summary>
/// Per-user image handler registration on Windows: an extension under HKCU\Software\Classes
/// points at SytaRio's ProgId, whose open command starts the application with the file.
/// Unregistering gives the extension back to the handler it had before.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsFileAssociationService : IFileAssociationService
{
    private const string ProgId = "SytaRio.Image";
    private const string ClassesRoot = @"Software\Classes";
    /// <summary>
    /// SHCNE_ASSOCCHANGED and SHCNF_IDLIST; with this event both item pointers are passed as zero.
    /// </summary>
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
        // The user's own classes win; an empty default value counts as absent, so the merged view
        // is read next.
        if (user?.GetValue(null) is string own && own.Length > 0)
            return own;
        using var merged = Registry.ClassesRoot.OpenSubKey(ext);
        // HKEY_CLASSES_ROOT merges the user and machine classes, so this can find a machine-wide
        // handler; the result is null when neither view has a non-empty value.
        return merged?.GetValue(null) as string is { Length: > 0 } handler ? handler : null;
    }

    public bool IsHandlerValid(string? handler)
    {
        if (string.IsNullOrWhiteSpace(handler))
            return false;
        // A handler counts as valid when a key of that name exists in the merged classes; the
        // key's contents are not read.
        using var key = Registry.ClassesRoot.OpenSubKey(handler);
        return key is not null;
    }

    public Task RegisterAsync(string extension, string applicationPath, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Both the application path and %1 are quoted so that paths with spaces each arrive as one
        // argument. For example, C:\Program Files\SytaRio\SytaRio.exe gives "C:\Program
        // Files\SytaRio\SytaRio.exe" "%1". CreateSubKey also opens existing keys, so registering
        // again overwrites the values.
        using (var command = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\{ProgId}\shell\open\command"))
            command.SetValue(null, $"\"{applicationPath}\" \"%1\"");
        using (var icon = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\{ProgId}\DefaultIcon"))
            icon.SetValue(null, $"\"{applicationPath}\",0");
        // The extension is pointed at the ProgId last, after the command and icon keys exist.
        using (var ext = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\{Normalize(extension)}"))
            ext.SetValue(null, ProgId);
        return Task.CompletedTask;
    }

    public Task UnregisterAsync(string extension, string? previousHandler, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var path = $@"{ClassesRoot}\{Normalize(extension)}";
        using var ext = Registry.CurrentUser.OpenSubKey(path, writable: true);
        // Only an extension that still points at SytaRio is changed.
        if (ext is not null && string.Equals(ext.GetValue(null) as string, ProgId, StringComparison.OrdinalIgnoreCase))
        {
            // The earlier handler is restored only if its key still exists and it is not SytaRio's
            // own ProgId; otherwise only the default value is removed, and the extension key
            // stays.
            if (IsHandlerValid(previousHandler) && !string.Equals(previousHandler, ProgId, StringComparison.OrdinalIgnoreCase))
                ext.SetValue(null, previousHandler!);
            else
                ext.DeleteValue(string.Empty, throwOnMissingValue: false);
        }
        return Task.CompletedTask;
    }

    public void RefreshShell() => SHChangeNotify(ShcneAssocChanged, ShcnfIdList, IntPtr.Zero, IntPtr.Zero);

    private static string Normalize(string extension)
    {
        // Null or blank input throws ArgumentException here. For example, " PNG " becomes ".png".
        ArgumentException.ThrowIfNullOrWhiteSpace(extension);
        var trimmed = extension.Trim();
        return trimmed.StartsWith('.') ? trimmed.ToLowerInvariant() : "." + trimmed.ToLowerInvariant();
    }
}
