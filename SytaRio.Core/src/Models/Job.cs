/*
 * Describes units of asynchronous work with an id, name, optional group, creation time, priority
 * and a delegate that receives a cancellation token; the generic form also carries a completion
 * source for a typed result.
 */
namespace SytaRio.Core.Models;

public sealed class Job
{
  public required Guid Id { get; init; }
  public required string Name { get; init; }
  public string? Group { get; init; }
  /// <summary>
  /// The default is taken in UTC when the object is constructed, not when Work runs.
  /// </summary>
  public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
  public JobPriority Priority { get; init; } = JobPriority.BACKGROUND;
  public required Func<CancellationToken, Task> Work { get; init; }
}

public sealed class Job<T>
{
  public required Guid Id { get; init; }
  public required string Name { get; init; }
  public string? Group { get; init; }
  public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
  public JobPriority Priority { get; init; } = JobPriority.BACKGROUND;
  public required Func<CancellationToken, Task<T>> Work { get; init; }
  /// <summary>
  /// Unlike the non-generic Job, this carries a TaskCompletionSource so an outcome of type T can be
  /// surfaced through its Task.
  /// </summary>
  public required TaskCompletionSource<T> Completion { get; init; }
}
