namespace SytaRio.Services.Astro;

/// <summary>
/// A frame's channels, stored contiguously — channel 0 rows, then channel 1, then 2.
/// </summary>
internal sealed class ScratchFrame(string path, int width, int height, int channels) : IDisposable
{
    public int Width { get; } = width;

    public int Height { get; } = height;

    public int Channels { get; } = channels;

    private readonly string _path = path;

    /// <remarks>
    /// One handle for the frame's life, opened on first read.
    /// </remarks>
    private FileStream? _stream;

    /// <summary>
    /// The handle is opened lazily and kept, so every row read seeks on the same stream rather than
    /// reopening the file.
    /// </summary>
    public FileStream Stream => _stream ??= new FileStream(
        _path, FileMode.Open, FileAccess.Read, FileShare.Read,
        bufferSize: 1 << 20, FileOptions.RandomAccess);

    public void Dispose()
    {
        // The handle is closed before the delete, since an open handle can stop the file from
        // being removed.
        _stream?.Dispose();
        _stream = null;
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The directory's own cleanup will retry.
        }
    }
}
