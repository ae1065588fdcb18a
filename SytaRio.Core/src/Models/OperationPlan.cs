/*
 * Immutable plan that groups a required list of item plans under a required Kind and Origin.
 */
namespace SytaRio.Core.Models;

public sealed record OperationPlan
{
    public required string Kind { get; init; }

    public required OperationOrigin Origin { get; init; }

    public string? ScopeRoot { get; init; }

    /// <summary>
    /// Stays true when the object initializer leaves it out.
    /// </summary>
    public bool IsUndoable { get; init; } = true;

    public Guid? UndoOfOperationId { get; init; }

    public required IReadOnlyList<OperationItemPlan> Items { get; init; }

    public bool VerifyContentHashes { get; init; }
}
