using SytaRio.Core.Interfaces;

namespace SytaRio.Services;

/// <summary>
/// The engine's <see cref="IOperationRecoveryService"/>, registered so the desktop's proxy has an
/// engine-side counterpart. The contract names no member yet; recovery itself runs through
/// <see cref="IOperationGate"/>.
/// </summary>
public sealed class OperationRecoveryService : IOperationRecoveryService
{
}
