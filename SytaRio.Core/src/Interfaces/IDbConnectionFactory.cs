/*
 * Creates database connections and looks up a catalog's database path by id.
 */
using System.Data;

namespace SytaRio.Core.Interfaces;

public interface IDbConnectionFactory
{
    IDbConnection CreateConnection();
    Task<string> GetDatabasePathAsync(Guid catalogId);
}
