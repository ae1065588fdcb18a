using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Journals file operations per catalog: every planned change opens a scope whose items are claimed,
/// applied and sealed, so an interrupted operation can be found and finished or rolled back.
/// </summary>
public interface IOperationGate
{
    /// <summary>The scope entered on this flow, if any.</summary>
    IOperationScope? Current { get; }

    /// <summary>Makes the scope current on this flow until the result is disposed.</summary>
    IDisposable EnterScope(IOperationScope scope);

    Task<IOperationScope> BeginAsync(string catalogFolderPath, OperationPlan plan, CancellationToken ct = default);

    Task<int> FinishInterruptedPromotionsAsync(string catalogFolderPath, CancellationToken ct = default);

    /// <summary>The custody and version copies the journal still names, which cleanup must keep.</summary>
    Task<IReadOnlySet<string>> GetCopiesTheJournalNamesAsync(string catalogFolderPath, CancellationToken ct = default);

    Task<IReadOnlyList<OperationRecord>> GetHistoryAsync(string catalogFolderPath, int limit = 50, CancellationToken ct = default);
}
