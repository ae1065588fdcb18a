namespace SytaRio.Core.Interfaces;

/// <summary>
/// The engine-side service that settles operations left unfinished (see <see cref="IOperationGate"/>).
/// The desktop reaches it through the engine; no caller in the shipped code names a member yet.
/// </summary>
public interface IOperationRecoveryService
{
}
