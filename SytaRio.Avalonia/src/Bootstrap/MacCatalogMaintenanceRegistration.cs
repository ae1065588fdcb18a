/*
 * Registers, unregisters and reads the status of a launch agent and helper bundled in the app's
 * Contents folder on macOS 13 or later. It does this by calling the SMAppService class through the
 * Objective-C runtime. Every operation first checks IsAvailable, then resolves the class once
 * through a lazily loaded framework, then sends messages through objc_msgSend bindings that differ
 * only in their signatures. The public async methods run the native work on a thread-pool thread.
 * Errors are logged through Trace and reported as a Failed status instead of being thrown.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SytaRio.App.Avalonia.Bootstrap;

/// <summary>
/// macOS 13+ ServiceManagement SMAppService agent registration for the
/// bundled catalog maintenance launch agent.
/// </summary>
internal static class MacCatalogMaintenanceRegistration
{
    private const string LaunchAgentName =
        "tech.bravalia.sytario.catalog-maintenance.plist";
    private const string HelperName = "SytaRio.CatalogMaintenance";
    private const string ServiceManagement =
        "/System/Library/Frameworks/ServiceManagement.framework/ServiceManagement";
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    /// <summary>
    /// Resolved once per process; 0 means the framework or the class could not be found, and
    /// callers then treat the feature as unavailable.
    /// </summary>
    private static readonly Lazy<nint> ServiceClass = new(() =>
        // ServiceManagement is weak-linked and absent before macOS 13; the
        // SMAppService class must never be touched on older systems.
        NativeLibrary.TryLoad(ServiceManagement, out _)
            ? ObjcGetClass("SMAppService")
            : 0);

    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern nint ObjcGetClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern nint Selector([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// Each binding uses the objc_msgSend entry point with the argument and return types one
    /// message needs, so a caller must pick the binding that matches the selector's signature.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void SendVoid(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint SendPointer(nint receiver, nint selector, nint value);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint SendString(
        nint receiver,
        nint selector,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SendWithError(
        nint receiver, nint selector, out nint error);

    public static bool IsAvailable
    {
        get
        {
            if (!OperatingSystem.IsMacOSVersionAtLeast(13)) { return false; }
            var executable = Environment.ProcessPath;
            if (executable is null) { return false; }
            // Two directory steps up from the executable give the Contents folder; for
            // /Apps/X.app/Contents/MacOS/X that is /Apps/X.app/Contents, where both the agent
            // plist and the helper must exist.
            var contents = Path.GetDirectoryName(Path.GetDirectoryName(executable));
            return contents is not null &&
                File.Exists(Path.Combine(
                    contents, "Library", "LaunchAgents", LaunchAgentName)) &&
                File.Exists(Path.Combine(contents, "MacOS", HelperName));
        }
    }

    /// <summary>
    /// Runs the native calls on a thread-pool thread rather than on the caller's thread.
    /// </summary>
    public static Task<MacCatalogMaintenanceStatus> GetStatusAsync()
        => Task.Run(() => UpdateStatus(Operation.Read));

    public static Task<MacCatalogMaintenanceStatus> EnableAsync()
        => Task.Run(() => UpdateStatus(Operation.Enable));

    public static Task<MacCatalogMaintenanceStatus> DisableAsync()
        => Task.Run(() => UpdateStatus(Operation.Disable));

    public static void OpenLoginItemsSettings()
    {
        if (!IsAvailable) { return; }
        try
        {
            var serviceClass = ServiceClass.Value;
            if (serviceClass == 0) { return; }
            // A class-level message with no arguments; failures are only logged.
            SendVoid(serviceClass, Selector("openSystemSettingsLoginItems"));
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("Could not open macOS Login Items: {0}", ex.Message);
        }
    }

    private static MacCatalogMaintenanceStatus UpdateStatus(Operation operation)
    {
        if (!IsAvailable) { return MacCatalogMaintenanceStatus.Unavailable; }

        try
        {
            var serviceClass = ServiceClass.Value;
            if (serviceClass == 0) { return MacCatalogMaintenanceStatus.Unavailable; }

            // SMAppService's status and register/unregister APIs autorelease
            // temporary Foundation objects. Drain them on the worker thread so
            // repeated UI reads cannot grow its autorelease arena.
            var pool = Send(ObjcGetClass("NSAutoreleasePool"), Selector("new"));
            // The pool is created before any Foundation object and drained in the finally, so
            // objects created before an early return are drained as well.
            try
            {
                var plistName = SendString(
                    ObjcGetClass("NSString"), Selector("stringWithUTF8String:"),
                    LaunchAgentName);
                var service = SendPointer(
                    serviceClass, Selector("agentServiceWithPlistName:"), plistName);
                if (service == 0) { return MacCatalogMaintenanceStatus.Unavailable; }

                var status = ReadStatus(service);
                // Unavailable and Failed end every operation unchanged, and Read never changes the
                // registration.
                if (operation == Operation.Read ||
                    status is MacCatalogMaintenanceStatus.Unavailable
                        or MacCatalogMaintenanceStatus.Failed) { return status; }

                var enable = operation == Operation.Enable;
                // Enable only acts from NotRegistered, so an agent that is already Enabled or
                // awaiting approval is returned as it is; Disable acts from any other status.
                if (enable && status != MacCatalogMaintenanceStatus.NotRegistered)
                {
                    return status;
                }

                if (!enable && status == MacCatalogMaintenanceStatus.NotRegistered)
                {
                    return status;
                }

                var selector = Selector(enable
                    ? "registerAndReturnError:"
                    : "unregisterAndReturnError:");
                // The call's success flag is not used; the outcome is decided from the status read
                // after it.
                SendWithError(service, selector, out var error);

                status = ReadStatus(service);
                // RequiresApproval counts as a successful enable because the agent is registered
                // and only awaits the user's approval.
                var done = enable
                    ? status is MacCatalogMaintenanceStatus.Enabled or
                        MacCatalogMaintenanceStatus.RequiresApproval
                    : status == MacCatalogMaintenanceStatus.NotRegistered;
                if (done) { return status; }

                // The NSError code is read only when an error object was returned; without one the
                // log shows 0.
                var errorCode = error != 0
                    ? Send(error, Selector("code"))
                    : 0;
                Trace.TraceWarning(
                    "macOS catalog maintenance {0} did not complete (status {1}, error {2}).",
                    operation,
                    status,
                    errorCode);
                return MacCatalogMaintenanceStatus.Failed;
            }
            finally
            {
                SendVoid(pool, Selector("drain"));
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                "macOS catalog maintenance {0} failed: {1}",
                operation,
                ex.Message);
            return MacCatalogMaintenanceStatus.Failed;
        }
    }

    private static MacCatalogMaintenanceStatus ReadStatus(nint service)
    {
        // Maps the SMAppService status integer; any value outside 0 to 3 is reported as Failed.
        return Send(service, Selector("status")) switch
        {
            0 => MacCatalogMaintenanceStatus.NotRegistered,
            1 => MacCatalogMaintenanceStatus.Enabled,
            2 => MacCatalogMaintenanceStatus.RequiresApproval,
            3 => MacCatalogMaintenanceStatus.Unavailable,
            _ => MacCatalogMaintenanceStatus.Failed
        };
    }

    /// <summary>
    /// Selects what UpdateStatus does after reading the status.
    /// </summary>
    private enum Operation
    {
        Read,
        Enable,
        Disable
    }
}
