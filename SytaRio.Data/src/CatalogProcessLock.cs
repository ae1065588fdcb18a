using SytaRio.Data.Connection;

namespace SytaRio.Data;

/// <summary>
/// A lock across processes on one catalogue folder: an exclusively opened file in the catalogue's
/// sidecar folder, deleted when released.
/// </summary>
internal sealed class CatalogProcessLock : IDisposable
{
    private const string LockFileName = "catalog.lock";
    private readonly FileStream _stream;

    private CatalogProcessLock(FileStream stream) => _stream = stream;

    /// <summary>The lock, or null when another process holds it.</summary>
    public static CatalogProcessLock? TryAcquire(string folderPath)
    {
        var path = Path.Combine(CatalogStoragePathResolver.ResolveSidecarDirectory(folderPath, createIfMissing: true), LockFileName);
        try
        {
            return new CatalogProcessLock(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose));
        }
        catch (IOException)
        {
            return null;
        }
    }

    public void Dispose() => _stream.Dispose();
}
