using SytaRio.Core.Interfaces;

namespace SytaRio.Services;

/// <summary>
/// The engine-side registration of <see cref="IOperationRecoveryService"/>. Recovery itself runs
/// through <see cref="OperationGate"/> (BuildRecoveryPlanAsync, RollBackAsync,
/// AcceptCurrentStateAsync); the contract declares no further members.
/// </summary>
public sealed class OperationRecoveryService : IOperationRecoveryService
{
}
