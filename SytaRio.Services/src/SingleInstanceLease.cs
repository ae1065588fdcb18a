using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace SytaRio.Services
{
    /// <summary>
    /// The exclusive hold on a profile's data folder, kept for the life of the process.
    /// Disposing it releases the lock, removes the pid file and closes the running-instance
    /// handle.
    /// </summary>
    public sealed class SingleInstanceLease : IDisposable
    {
        private FileStream? _lockStream;
        private readonly string _pidPath;
        private readonly EventWaitHandle? _runningInstallation;

        internal SingleInstanceLease(FileStream lockStream, string pidPath, EventWaitHandle? runningInstallation)
        {
            _lockStream = lockStream;
            _pidPath = pidPath;
            _runningInstallation = runningInstallation;
        }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent and safe to call from more than one thread;
            // only the first caller releases anything.
            FileStream? stream = Interlocked.Exchange(ref _lockStream, null);
            if (stream == null)
            {
                return;
            }

            // The lock is released before the pid file is deleted, and a failed delete does not
            // stop the handle from being closed.
            stream.Dispose();
            try { File.Delete(_pidPath); } catch { /* best-effort cleanup */ }
            _runningInstallation?.Dispose();
        }
    }
}
