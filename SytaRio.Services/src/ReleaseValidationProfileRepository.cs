using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Services;

/// <summary>
/// Reads the release validation profiles (validation_profiles) of the shared settings database;
/// soft-deleted profiles are left out.
/// </summary>
public sealed class ReleaseValidationProfileRepository
{
    /// <summary>
    /// The trailing blank line ends the text with a newline, so an appended WHERE clause starts on
    /// its own line.
    /// </summary>
    private const string SelectColumns = """
SELECT
    validation_profile_id AS ValidationProfileId,
    profile_code AS ProfileCode,
    display_name AS DisplayName,
    profile_kind AS ProfileKind,
    is_system AS IsSystem,
    is_default AS IsDefault,
    rules_json AS RulesJson,
    version AS Version,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc,
    is_deleted AS IsDeleted,
    deleted_utc AS DeletedUtc
FROM validation_profiles

""";

    private readonly string _databasePath;

    public ReleaseValidationProfileRepository(string databasePath)
    {
        _databasePath = databasePath;
    }

    public async Task<IReadOnlyList<ReleaseValidationProfileRecord>> GetAllAsync(CancellationToken ct = default)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);
        // Default profiles come first, then the rest by display name, ignoring case.
        var rows = await connection.QueryAsync<ProfileRow>(new CommandDefinition(SelectColumns + """
WHERE is_deleted = 0
ORDER BY is_default DESC, display_name COLLATE NOCASE ASC
""", cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    public async Task<ReleaseValidationProfileRecord?> GetByCodeAsync(string profileCode, CancellationToken ct = default)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);
        // The code is matched ignoring ASCII case. If several rows differ only by case, which one
        // LIMIT 1 returns is not fixed.
        var row = await connection.QueryFirstOrDefaultAsync<ProfileRow>(new CommandDefinition(SelectColumns + """
WHERE is_deleted = 0
  AND profile_code = @ProfileCode COLLATE NOCASE
LIMIT 1
""", new { ProfileCode = profileCode }, cancellationToken: ct));
        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Guid.Parse and DateTime.Parse throw on a malformed stored value. A time with Z or an offset
    /// is converted to UTC, while one without either is read as local time first.
    /// </summary>
    private static ReleaseValidationProfileRecord Map(ProfileRow row) => new()
    {
        ValidationProfileId = Guid.Parse(row.ValidationProfileId),
        ProfileCode = row.ProfileCode,
        DisplayName = row.DisplayName,
        ProfileKind = row.ProfileKind,
        IsSystem = row.IsSystem != 0,
        IsDefault = row.IsDefault != 0,
        RulesJson = row.RulesJson,
        Version = (int)row.Version,
        CreatedUtc = DateTime.Parse(row.CreatedUtc).ToUniversalTime(),
        UpdatedUtc = DateTime.Parse(row.UpdatedUtc).ToUniversalTime(),
        IsDeleted = row.IsDeleted != 0,
        DeletedUtc = string.IsNullOrWhiteSpace(row.DeletedUtc) ? null : DateTime.Parse(row.DeletedUtc).ToUniversalTime()
    };

    /// <summary>
    /// SQLite returns integers as 64-bit values and these times as text, so flags, version and
    /// dates are converted in Map.
    /// </summary>
    private sealed class ProfileRow
    {
        public string ValidationProfileId { get; set; } = string.Empty;
        public string ProfileCode { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string ProfileKind { get; set; } = string.Empty;
        public long IsSystem { get; set; }
        public long IsDefault { get; set; }
        public string RulesJson { get; set; } = "{}";
        public long Version { get; set; }
        public string CreatedUtc { get; set; } = string.Empty;
        public string UpdatedUtc { get; set; } = string.Empty;
        public long IsDeleted { get; set; }
        public string? DeletedUtc { get; set; }
    }
}
