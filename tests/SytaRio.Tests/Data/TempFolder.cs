/*
 * Makes a uniquely named folder under the system temp path for real SQLite files and deletes it on
 * dispose. Connection pools are cleared first so that pooled connections do not keep the database
 * files open.
 */
using Microsoft.Data.Sqlite;

namespace SytaRio.Tests.Data;

/// <summary>A temporary folder for real SQLite files, removed with its pools cleared.</summary>
internal sealed class TempFolder : IDisposable
{
    public TempFolder()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sytario-data-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
