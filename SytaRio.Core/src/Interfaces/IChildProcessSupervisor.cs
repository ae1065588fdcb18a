/*
 * Registers started child processes with options and shuts the registered processes down
 * asynchronously.
 */
using System.Diagnostics;
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IChildProcessSupervisor
{
    void Register(Process process, ChildProcessRegistrationOptions options);
    Task ShutdownAsync(CancellationToken ct = default);
}
