/*
 * Idle indexer work kinds; None is zero, so it is the default.
 */
namespace SytaRio.Core.Models;

public enum IdleIndexerWorkKind
{
    None,
    SearchIndex,
    Discovery,
}
