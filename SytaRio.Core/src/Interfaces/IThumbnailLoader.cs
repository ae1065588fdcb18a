namespace SytaRio.Core.Interfaces;

/// <summary>
/// Background thumbnail preloader. Call the Set methods before enqueueing, so callbacks and the
/// dispatcher are ready for the first result.
/// </summary>
public interface IThumbnailLoader
{
    /// <summary>
    /// Callbacks run through this dispatcher so they reach the UI thread.
    /// </summary>
    void SetUiDispatcher(Action<Action> dispatcher);

    /// <summary>
    /// Set callback for when a thumbnail is successfully loaded.
    /// Callback receives (sessionId, filePath, fileHash).
    /// </summary>
    void SetThumbnailLoadedCallback(Func<long, string, string, bool> callback);

    /// <summary>
    /// Set callback for thumbnail load failures.
    /// </summary>
    void SetThumbnailFailedCallback(Action<long, string, Exception> callback);

    /// <summary>
    /// Set callback for progress updates within a preload session.
    /// Callback receives (sessionId, loadedCount, totalCount).
    /// </summary>
    void SetThumbnailProgressCallback(Action<long, int, int> callback);

    /// <summary>
    /// Set the active session ID. Used for UI updates only; old-session work still
    /// completes into the cache and updates the shell message board.
    /// </summary>
    void SetActiveSession(long sessionId);

    /// <summary>
    /// Enqueue all uncached files for a preload session.
    /// No-op if the session already has work queued.
    /// </summary>
    void EnqueueMissingThumbnails(IReadOnlyList<string> filePaths, long sessionId, CancellationToken ct = default);

    /// <summary>
    /// Cancel all queued preload work.
    /// </summary>
    void CancelAll();

    /// <summary>
    /// Check if there's any work queued.
    /// </summary>
    bool HasWork();

    /// <summary>
    /// Check if there's any work queued for the specified session.
    /// </summary>
    bool HasWork(long sessionId);
}
