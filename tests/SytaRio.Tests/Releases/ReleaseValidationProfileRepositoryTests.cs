/*
 * Creates only the validation profiles table from the schema script in a temp SQLite file and
 * reads it through the repository; nothing else inserts rows, so the four profiles must come from
 * that script.
 */
using Microsoft.Data.Sqlite;
using SytaRio.Data.Migrations;
using SytaRio.Services;
using SytaRio.Tests.Data;
using Xunit;

namespace SytaRio.Tests.Releases;

public sealed class ReleaseValidationProfileRepositoryTests
{
    [Fact]
    public async Task The_seeded_profiles_are_read_with_the_default_first_and_by_code()
    {
        using var temp = new TempFolder();
        var database = temp.Combine("settings.db");
        await using (var connection = new SqliteConnection($"Data Source={database}"))
        {
            await connection.OpenAsync();
            await using var create = connection.CreateCommand();
            create.CommandText = ReleaseGlobalSchema.CreateValidationProfilesTable;
            await create.ExecuteNonQueryAsync();
        }
        var repository = new ReleaseValidationProfileRepository(database);

        var all = await repository.GetAllAsync();
        // Four seeded profiles, with the default one ordered first.
        Assert.Equal(4, all.Count);
        Assert.Equal("generic_commercial", all[0].ProfileCode);
        Assert.True(all[0].IsDefault);
        // The code is looked up as written in upper case; ?. turns a missing profile into a null
        // name so the check fails instead of throwing.
        Assert.Equal("Adobe-like", (await repository.GetByCodeAsync("ADOBE_LIKE"))?.DisplayName);
    }
}
