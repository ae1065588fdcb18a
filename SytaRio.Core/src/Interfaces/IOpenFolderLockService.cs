/*
 * Locks an opened folder path; IsLocking tests any path against it.
 */
namespace SytaRio.Core.Interfaces;

public interface IOpenFolderLockService : IDisposable
{
    void Lock(string folderPath);

    void Release();

    bool IsLocking(string path);
}
