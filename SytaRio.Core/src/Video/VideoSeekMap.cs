/*
 * Snaps a requested playback position in milliseconds down to a sync frame time. The public
 * constructor works from known sync frame times, cleaned to distinct non-negative values in
 * ascending order and searched by binary search. CreateConstantInterval instead assumes a sync
 * frame every fixed interval from a first time and computes the answer arithmetically. Requests at
 * or below zero, and maps with no frames, snap to 0.
 */
namespace SytaRio.Core.Video;

public sealed class VideoSeekMap
{
    private readonly long[] _syncFrameTimesMs;
    private readonly long? _estimatedSyncIntervalMs;
    private readonly long _firstSyncFrameTimeMs;

    public VideoSeekMap(IEnumerable<long> syncFrameTimesMs)
    {
        ArgumentNullException.ThrowIfNull(syncFrameTimesMs);
        // Sorting and deduplicating here is what lets SnapToSyncFrame use Array.BinarySearch;
        // negative times are dropped.
        _syncFrameTimesMs = syncFrameTimesMs
            .Where(value => value >= 0)
            .Distinct()
            .OrderBy(value => value)
            .ToArray();
        // 0 for an empty list; only interval mode reads this field.
        _firstSyncFrameTimeMs = _syncFrameTimesMs.FirstOrDefault();
    }

    private VideoSeekMap(long firstSyncFrameTimeMs, long estimatedSyncIntervalMs)
    {
        _syncFrameTimesMs = Array.Empty<long>();
        _firstSyncFrameTimeMs = Math.Max(0, firstSyncFrameTimeMs);
        // Kept at least 1 ms, so the division in SnapToSyncFrame never divides by zero.
        _estimatedSyncIntervalMs = Math.Max(1, estimatedSyncIntervalMs);
    }

    public static VideoSeekMap CreateConstantInterval(long firstSyncFrameTimeMs, long estimatedSyncIntervalMs)
    {
        return new VideoSeekMap(firstSyncFrameTimeMs, estimatedSyncIntervalMs);
    }

    /// <summary>
    /// Always true in interval mode, since its interval is always set.
    /// </summary>
    public bool HasSyncFrames => _syncFrameTimesMs.Length > 0 || _estimatedSyncIntervalMs.HasValue;

    public IReadOnlyList<long> SyncFrameTimesMs => _syncFrameTimesMs;

    public long SnapToSyncFrame(long requestedPositionMs)
    {
        if (requestedPositionMs <= 0)
        {
            return 0;
        }

        if (_estimatedSyncIntervalMs is { } estimatedSyncIntervalMs)
        {
            var offset = Math.Max(0, requestedPositionMs - _firstSyncFrameTimeMs);
            // Example: first frame 500, interval 2000, request 4700 gives offset 4200, step 2,
            // result 4500; a request below 500 gives offset 0 and returns 500.
            var step = (long)Math.Floor(offset / (double)estimatedSyncIntervalMs);
            return Math.Max(0, _firstSyncFrameTimeMs + (step * estimatedSyncIntervalMs));
        }

        if (_syncFrameTimesMs.Length == 0)
        {
            return 0;
        }

        var requested = Math.Max(0, requestedPositionMs);
        var exactIndex = Array.BinarySearch(_syncFrameTimesMs, requested);
        if (exactIndex >= 0)
        {
            return _syncFrameTimesMs[exactIndex];
        }

        // The complement of a negative BinarySearch result is the index of the first larger time,
        // so the entry before it is the latest sync frame below the request; index 0 means every
        // frame is later, so 0 is returned.
        var insertionIndex = ~exactIndex;
        if (insertionIndex <= 0)
        {
            return 0;
        }

        return _syncFrameTimesMs[insertionIndex - 1];
    }
}
