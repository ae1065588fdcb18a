/*
 * Holds the frames sampled from a video, each stored as a file, together with their temporary
 * directory and an optional anchor frame path. Disposal deletes each sample file and then the
 * directory recursively, ignoring any error from each delete.
 */
namespace SytaRio.Services;

public sealed class VideoFrameSamplingResult(
    string tempDirectoryPath,
    IReadOnlyList<VideoFrameSample> samples,
    string? keywordAnchorFramePath) : IAsyncDisposable
{
    /// <summary>
    /// Its empty directory path makes disposal skip directory deletion, so this shared instance can
    /// be disposed repeatedly.
    /// </summary>
    public static VideoFrameSamplingResult Empty { get; } = new(string.Empty, Array.Empty<VideoFrameSample>(), null);

    public string TempDirectoryPath { get; } = tempDirectoryPath;

    public IReadOnlyList<VideoFrameSample> Samples { get; } = samples;

    public string? KeywordAnchorFramePath { get; } = keywordAnchorFramePath;

    public ValueTask DisposeAsync()
    {
        foreach (var sample in Samples)
        {
            try
            {
                if (File.Exists(sample.FramePath))
                {
                    File.Delete(sample.FramePath);
                }
            }
            catch
            {
            }
        }

        try
        {
            if (!string.IsNullOrWhiteSpace(TempDirectoryPath) && Directory.Exists(TempDirectoryPath))
            {
                Directory.Delete(TempDirectoryPath, true);
            }
        }
        catch
        {
        }

        return ValueTask.CompletedTask;
    }
}
