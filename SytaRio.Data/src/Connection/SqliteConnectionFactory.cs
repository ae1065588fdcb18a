using System.Data;
using Microsoft.Data.Sqlite;
using SytaRio.Core.Interfaces;

namespace SytaRio.Data.Connection;

/// <summary>
/// Connections to one SQLite database that holds the rows of every catalogue (keyed by catalogue
/// id), opened with the coordinator's settings.
/// </summary>
public sealed class SqliteConnectionFactory : IDbConnectionFactory
{
    private readonly string _databasePath;

    public SqliteConnectionFactory(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        _databasePath = Path.GetFullPath(databasePath);
    }

    public IDbConnection CreateConnection()
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString());
        connection.Open();
        SqliteWriteCoordinator.ConfigureConnection(connection);
        return connection;
    }

    public Task<string> GetDatabasePathAsync(Guid catalogId) => Task.FromResult(_databasePath);
}
