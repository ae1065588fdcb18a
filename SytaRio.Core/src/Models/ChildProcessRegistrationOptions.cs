/*
 * Options for registering a child process, with a default display name, an optional I/O profile
 * and tree killing on by default.
 */
namespace SytaRio.Core.Models;

public sealed class ChildProcessRegistrationOptions
{
    public string DisplayName { get; init; } = "Child process";
    public ChildProcessIoProfile? IoProfile { get; init; }
    public bool KillEntireProcessTree { get; init; } = true;
}
