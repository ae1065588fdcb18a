using System.Collections.Concurrent;

namespace SytaRio.Data;

/// <summary>
/// Tracks the RAW files whose metadata one scan still has to read, so a reader can wait for a file
/// instead of decoding it a second time. Completion is reported per file; aborting releases every
/// waiter with "not ready".
/// </summary>
internal sealed class RawMetadataWorkQueue
{
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _files =
        new(StringComparer.OrdinalIgnoreCase);
    private volatile bool _aborted;

    public RawMetadataWorkQueue(string folderPath)
    {
        FolderPath = folderPath;
    }

    public string FolderPath { get; }

    private TaskCompletionSource<bool> Entry(string filePath)
        => _files.GetOrAdd(Path.GetFullPath(filePath), _ => new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));

    /// <summary>Records that the scan finished the file's metadata (or gave up on it).</summary>
    public void Complete(string filePath, bool completedSuccessfully)
        => Entry(filePath).TrySetResult(completedSuccessfully);

    /// <summary>Waits up to <paramref name="timeout"/> for the file; false on timeout or abort.</summary>
    public async Task<bool> PromoteAndWaitAsync(string filePath, TimeSpan timeout, CancellationToken ct)
    {
        if (_aborted) return false;
        var entry = Entry(filePath);
        if (_aborted) entry.TrySetResult(false);
        try
        {
            return await entry.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>Ends the queue: every file not yet completed reports "not ready".</summary>
    public void AbortPending()
    {
        _aborted = true;
        foreach (var entry in _files.Values) entry.TrySetResult(false);
    }
}
