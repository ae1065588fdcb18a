using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SytaRio.Services.Engine;

/// <summary>
/// Asks the operating system which process is on the other end of a connected engine pipe, so a
/// client cannot claim another process's identity in its hello.
/// </summary>
internal static class EnginePipePeer
{
    private const int SolSocket = 1;
    private const int SoPeerCred = 17;
    private const int SolLocal = 0;
    private const int LocalPeerPid = 2;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(IntPtr socket, int level, int optionName, byte[] optionValue, ref uint optionLength);

    /// <summary>
    /// True only when the OS reports the peer and it is <paramref name="processId"/>; a peer that
    /// cannot be read never matches.
    /// </summary>
    public static bool Matches(SafePipeHandle pipe, int processId)
    {
        if (processId <= 0 || pipe.IsInvalid || pipe.IsClosed)
            return false;
        try
        {
            if (OperatingSystem.IsWindows())
                return GetNamedPipeClientProcessId(pipe, out var client) && client == (uint)processId;

            // On Unix the pipe is a local socket and the handle is its descriptor.
            var descriptor = pipe.DangerousGetHandle();
            if (OperatingSystem.IsLinux())
            {
                // struct ucred { pid_t pid; uid_t uid; gid_t gid; }
                var credentials = new byte[12];
                var length = (uint)credentials.Length;
                return getsockopt(descriptor, SolSocket, SoPeerCred, credentials, ref length) == 0
                    && length >= 4 && BitConverter.ToInt32(credentials, 0) == processId;
            }
            if (OperatingSystem.IsMacOS() || OperatingSystem.IsFreeBSD())
            {
                var pid = new byte[4];
                var length = (uint)pid.Length;
                return getsockopt(descriptor, SolLocal, LocalPeerPid, pid, ref length) == 0
                    && length == 4 && BitConverter.ToInt32(pid, 0) == processId;
            }
            return false;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException
            or ObjectDisposedException)
        {
            return false;
        }
    }
}
