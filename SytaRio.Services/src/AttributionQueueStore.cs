/*
 * Stores attribution jobs and their per-file items in two SQLite tables of the settings database,
 * and moves them through a status lifecycle that a worker drains one item at a time. Every public
 * entry point first awaits EnsureInitializedAsync, which creates the tables and adds missing
 * columns once per instance. Writes run inside SqliteWriteCoordinator.RunSerializedAsync for the
 * same database path, while reads open their own configured connection. Item rows hold the working
 * state: after most item status changes, RecomputeJobStatusAsync derives the job row's status,
 * timestamps and error message again from counts of its items. Statuses are stored as enum names,
 * and many SQL literals such as 'Pending' or 'NeedsReview' must match those names exactly. The
 * explicit IAiJobStorageService members translate between the attribution records and the AiJob*
 * model by mapping states both ways.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Dapper;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;

namespace SytaRio.Services;

/// <summary>
/// Serves two surfaces over the same tables: public attribution methods that work on items by item
/// id, and explicit IAiJobStorageService members that address items by job id plus file id and wrap
/// the public methods wherever one exists.
/// </summary>
internal sealed class AttributionQueueStore : IAiJobStorageService
{
    /// <summary>
    /// Items paused with exactly this error text are left out of both
    /// GetAutoResumableBalancePausedItemCountAsync and ResumeAutoResumableBalancePausedItemsAsync.
    /// The check is plain SQL text equality against stored rows, so changing one character of the
    /// wording makes rows already stored with the old text count as auto-resumable again.
    /// </summary>
    private const string ManualBillingErrorMessage =
        "OpenAI billing limit reached or insufficient funds. Check your API credits and spending limits, then retry.";

    /// <summary>
    /// Shown as the provider in queue list records when the job's stored settings carry no provider
    /// type or only whitespace.
    /// </summary>
    private const string DefaultProviderType = "AI Provider";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read. The same
    /// options write and read settings, drafts and AI results, so changing them changes how JSON
    /// already stored in the table is read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Lets only one caller run the schema step at a time. It holds a single slot and is always
    /// released in the finally block, even when the schema step throws.
    /// </summary>
    private readonly SemaphoreSlim _initializeGate = new(1, 1);
    private readonly string _settingsDatabasePath;
    /// <summary>
    /// Becomes true only after the schema step returns without an exception. The fast path reads it
    /// without taking the gate, and the gate is used to check it again.
    /// </summary>
    private bool _isInitialized;

    /// <summary>
    /// Only keeps the path. No connection is opened until the first method call reaches
    /// EnsureInitializedAsync.
    /// </summary>
    public AttributionQueueStore(string settingsDatabasePath)
    {
        _settingsDatabasePath = settingsDatabasePath;
    }

    /// <summary>
    /// Double-checked initialization: the unlocked check skips the gate once setup has run, and the
    /// second check inside the gate stops a caller that waited behind the first one from running
    /// the schema again. If the schema step throws, the flag stays false and the next caller tries
    /// the whole step again.
    /// </summary>
    public async Task EnsureInitializedAsync(CancellationToken ct = default)
    {
        if (_isInitialized)
        {
            return;
        }

        await _initializeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_isInitialized)
            {
                return;
            }

            // The schema step goes through the same RunSerializedAsync call and database path as
            // every write in this class, so it is ordered with those writes.
            await SqliteWriteCoordinator.RunSerializedAsync(
                _settingsDatabasePath,
                async writeCt =>
                {
                    await using var connection = await SqliteWriteCoordinator
                        .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                        .ConfigureAwait(false);

                    using var command = connection.CreateCommand();
                    // CREATE TABLE IF NOT EXISTS leaves a table that already exists as it is, with
                    // whatever columns it has, so the columns are also checked one by one
                    // afterwards. Timestamps are TEXT in the round-trip "O" format, flags are
                    // INTEGER 0 or 1 guarded by CHECK, and queue_order sets the processing order
                    // inside a job.
                    command.CommandText = """
CREATE TABLE IF NOT EXISTS attribution_jobs (
    job_id TEXT PRIMARY KEY,
    mode TEXT NOT NULL,
    settings_json TEXT NOT NULL,
    status TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NULL,
    started_at_utc TEXT NULL,
    completed_at_utc TEXT NULL,
    error_message TEXT NULL,
    target_count INTEGER NOT NULL DEFAULT 40,
    requires_moderation INTEGER NOT NULL DEFAULT 1 CHECK (requires_moderation IN (0, 1)),
    user_hint TEXT NULL,
    style_id TEXT NULL,
    ai_mode TEXT NOT NULL DEFAULT 'Balanced',
    image_count INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX IF NOT EXISTS idx_attribution_jobs_status ON attribution_jobs(status);
CREATE INDEX IF NOT EXISTS idx_attribution_jobs_created_at_utc ON attribution_jobs(created_at_utc);

CREATE TABLE IF NOT EXISTS attribution_items (
    item_id TEXT PRIMARY KEY,
    job_id TEXT NOT NULL,
    file_id TEXT NOT NULL,
    catalog_id TEXT NOT NULL,
    catalog_folder_path TEXT NOT NULL,
    catalog_db_path TEXT NOT NULL,
    file_path TEXT NOT NULL,
    relative_path TEXT NOT NULL,
    queue_order INTEGER NOT NULL,
    status TEXT NOT NULL,
    result_json TEXT NULL,
    ai_result_json TEXT NULL,
    error TEXT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NULL,
    started_at_utc TEXT NULL,
    completed_at_utc TEXT NULL,
    confidence TEXT NULL,
    requires_review INTEGER NOT NULL DEFAULT 0 CHECK (requires_review IN (0, 1)),
    FOREIGN KEY (job_id) REFERENCES attribution_jobs(job_id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS idx_attribution_items_job_id ON attribution_items(job_id);
CREATE INDEX IF NOT EXISTS idx_attribution_items_status ON attribution_items(status);
CREATE INDEX IF NOT EXISTS idx_attribution_items_job_status ON attribution_items(job_id, status);
CREATE INDEX IF NOT EXISTS idx_attribution_items_queue_order ON attribution_items(job_id, queue_order);
""";
                    await command.ExecuteNonQueryAsync(writeCt).ConfigureAwait(false);
                    await EnsureSchemaUpgradesAsync(connection, writeCt).ConfigureAwait(false);
                },
                ct).ConfigureAwait(false);

            // Set only after RunSerializedAsync has returned, so a failed or cancelled schema step
            // leaves the store uninitialized.
            _isInitialized = true;
        }
        finally
        {
            _initializeGate.Release();
        }
    }

    /// <summary>
    /// Public form of the start-up recovery. It moves Processing items and jobs back to Pending and
    /// drops the count that the interface version returns.
    /// </summary>
    public async Task NormalizeInterruptedStateAsync(CancellationToken ct = default)
    {
        await RecoverInterruptedJobsCoreAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one job row and one Pending item row per file, then reads the job back. A null
    /// Settings becomes default settings. Key prompt and execution values are stored twice: once
    /// inside settings_json and once in their own columns, which MapAiJob reads first.
    /// </summary>
    public async Task<AttributionJobRecord> EnqueueJobAsync(AttributionJobRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Checked before any database work, so an empty request never creates or initializes
        // anything.
        if (request.Items.Count == 0)
        {
            throw new InvalidOperationException("At least one file is required to create an attribution job.");
        }

        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        var jobId = Guid.NewGuid();
        // A single timestamp is shared by the job and all of its items. Because of this, items of
        // one job sort together in GetQueueItemsAsync, where created_at_utc is the first sort key.
        var now = DateTime.UtcNow;
        var settings = request.Settings ?? new AttributionJobSettings();
        var settingsJson = JsonSerializer.Serialize(settings, JsonOptions);
        var prompt = settings.Prompt ?? new AttributionPromptSettings();

        await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);
                // The job row and all item rows commit together. If any insert throws, the
                // transaction is disposed without a commit and no row of this job stays in the
                // table.
                await using var transaction = await connection.BeginTransactionAsync(writeCt).ConfigureAwait(false);
                await connection
                    .ExecuteAsync(
                        """
INSERT INTO attribution_jobs (
    job_id,
    mode,
    settings_json,
    status,
    created_at_utc,
    updated_at_utc,
    started_at_utc,
    completed_at_utc,
    error_message,
    target_count,
    requires_moderation,
    user_hint,
    style_id,
    ai_mode,
    image_count
)
VALUES (
    @JobId,
    @Mode,
    @SettingsJson,
    @Status,
    @CreatedAtUtc,
    @UpdatedAtUtc,
    NULL,
    NULL,
    NULL,
    @TargetCount,
    @RequiresModeration,
    @UserHint,
    @StyleId,
    @AiMode,
    @ImageCount
)
""",
                        new
                        {
                            JobId = jobId.ToString(),
                            Mode = ToModeValue(request.Mode),
                            SettingsJson = settingsJson,
                            Status = ToStatusValue(AttributionJobStatus.Pending),
                            CreatedAtUtc = now.ToString("O"),
                            UpdatedAtUtc = now.ToString("O"),
                            TargetCount = prompt.EffectiveKeywordsCount,
                            RequiresModeration = settings.Execution.ModerateBeforeApplying == true ? 1 : 0,
                            UserHint = NullIfWhiteSpace(prompt.PromptHint),
                            StyleId = GetStyleId(prompt.Style),
                            AiMode = prompt.AiMode.ToString(),
                            ImageCount = request.Items.Count,
                        },
                        transaction)
                    .ConfigureAwait(false);

                // queue_order is the item's index in the request, so three files get 0, 1 and 2.
                // Each item gets a fresh item id, while file and catalog ids are copied from the
                // request.
                for (var index = 0; index < request.Items.Count; index++)
                {
                    var item = request.Items[index];
                    await connection.ExecuteAsync(
                            """
INSERT INTO attribution_items (
    item_id,
    job_id,
    file_id,
    catalog_id,
    catalog_folder_path,
    catalog_db_path,
    file_path,
    relative_path,
    queue_order,
    status,
    result_json,
    ai_result_json,
    error,
    created_at_utc,
    updated_at_utc,
    started_at_utc,
    completed_at_utc,
    confidence,
    requires_review
)
VALUES (
    @ItemId,
    @JobId,
    @FileId,
    @CatalogId,
    @CatalogFolderPath,
    @CatalogDatabasePath,
    @FilePath,
    @RelativePath,
    @QueueOrder,
    @Status,
    NULL,
    NULL,
    NULL,
    @CreatedAtUtc,
    @UpdatedAtUtc,
    NULL,
    NULL,
    NULL,
    0
)
""",
                            new
                            {
                                ItemId = Guid.NewGuid().ToString(),
                                JobId = jobId.ToString(),
                                FileId = item.FileId.ToString(),
                                CatalogId = item.CatalogId.ToString(),
                                CatalogFolderPath = item.CatalogFolderPath,
                                CatalogDatabasePath = item.CatalogDatabasePath,
                                FilePath = item.FilePath,
                                RelativePath = item.RelativePath,
                                QueueOrder = index,
                                Status = ToStatusValue(AttributionItemStatus.Pending),
                                CreatedAtUtc = now.ToString("O"),
                                UpdatedAtUtc = now.ToString("O"),
                            },
                            transaction)
                        .ConfigureAwait(false);
                }

                await transaction.CommitAsync(writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);

        // Reading the job back gives the aggregated counts, so TotalItems equals
        // request.Items.Count. The throw only covers a row that cannot be found right after the
        // commit.
        return await GetJobAsync(jobId, ct).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Failed to load the queued attribution job.");
    }

    /// <summary>
    /// True when any job row has status Pending or Processing. Jobs that are PausedDueToBalance,
    /// AwaitingModeration or Failed do not count, even if they still have open items.
    /// </summary>
    public async Task<bool> HasActiveJobsAsync(CancellationToken ct)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await using var connection = await SqliteWriteCoordinator
            .OpenConfiguredConnectionAsync(_settingsDatabasePath, ct)
            .ConfigureAwait(false);

        return await connection.ExecuteScalarAsync<bool>(
            new CommandDefinition(
                """
SELECT EXISTS (
    SELECT 1
    FROM attribution_jobs
    WHERE status IN ('Pending', 'Processing')
)
""",
                cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The LEFT JOIN keeps jobs with no items. For such a job there is one joined row with NULL
    /// item columns, so COUNT(i.item_id) gives 0 and each SUM adds only CASE zeros. The round-trip
    /// "O" strings have a fixed width, so text ordering by created_at_utc matches time ordering,
    /// newest first.
    /// </summary>
    public async Task<IReadOnlyList<AttributionJobRecord>> GetJobsAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // Reads use their own plain connection with the coordinator's configuration applied, and
        // they do not go through RunSerializedAsync.
        using var connection = new SqliteConnection($"Data Source={_settingsDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        var rows = await connection.QueryAsync<AttributionJobRow>(
            new CommandDefinition(
                """
SELECT
    j.job_id AS JobId,
    j.mode AS Mode,
    j.settings_json AS SettingsJson,
    j.status AS Status,
    j.created_at_utc AS CreatedAtUtc,
    j.updated_at_utc AS UpdatedAtUtc,
    j.started_at_utc AS StartedAtUtc,
    j.completed_at_utc AS CompletedAtUtc,
    j.error_message AS ErrorMessage,
    j.target_count AS TargetCount,
    j.requires_moderation AS RequiresModeration,
    j.user_hint AS UserHint,
    j.style_id AS StyleId,
    j.ai_mode AS AiMode,
    j.image_count AS ImageCount,
    COUNT(i.item_id) AS TotalItems,
    SUM(CASE WHEN i.status = 'Completed' THEN 1 ELSE 0 END) AS CompletedItems,
    SUM(CASE WHEN i.status = 'Failed' THEN 1 ELSE 0 END) AS FailedItems,
    SUM(CASE WHEN i.status = 'NeedsReview' THEN 1 ELSE 0 END) AS NeedsReviewItems,
    SUM(CASE WHEN i.status = 'Applied' THEN 1 ELSE 0 END) AS AppliedItems
FROM attribution_jobs j
LEFT JOIN attribution_items i ON i.job_id = j.job_id
GROUP BY j.job_id, j.mode, j.settings_json, j.status, j.created_at_utc, j.updated_at_utc, j.started_at_utc, j.completed_at_utc, j.error_message, j.target_count, j.requires_moderation, j.user_hint, j.style_id, j.ai_mode, j.image_count
ORDER BY j.created_at_utc DESC
""",
                cancellationToken: ct))
            .ConfigureAwait(false);

        return rows.Select(MapJob).ToList();
    }

    /// <summary>
    /// Same projection as GetJobsAsync, filtered to one job. An unknown id returns null instead of
    /// throwing.
    /// </summary>
    public async Task<AttributionJobRecord?> GetJobAsync(Guid jobId, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        using var connection = new SqliteConnection($"Data Source={_settingsDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        var row = await connection.QueryFirstOrDefaultAsync<AttributionJobRow>(
            new CommandDefinition(
                """
SELECT
    j.job_id AS JobId,
    j.mode AS Mode,
    j.settings_json AS SettingsJson,
    j.status AS Status,
    j.created_at_utc AS CreatedAtUtc,
    j.updated_at_utc AS UpdatedAtUtc,
    j.started_at_utc AS StartedAtUtc,
    j.completed_at_utc AS CompletedAtUtc,
    j.error_message AS ErrorMessage,
    j.target_count AS TargetCount,
    j.requires_moderation AS RequiresModeration,
    j.user_hint AS UserHint,
    j.style_id AS StyleId,
    j.ai_mode AS AiMode,
    j.image_count AS ImageCount,
    COUNT(i.item_id) AS TotalItems,
    SUM(CASE WHEN i.status = 'Completed' THEN 1 ELSE 0 END) AS CompletedItems,
    SUM(CASE WHEN i.status = 'Failed' THEN 1 ELSE 0 END) AS FailedItems,
    SUM(CASE WHEN i.status = 'NeedsReview' THEN 1 ELSE 0 END) AS NeedsReviewItems,
    SUM(CASE WHEN i.status = 'Applied' THEN 1 ELSE 0 END) AS AppliedItems
FROM attribution_jobs j
LEFT JOIN attribution_items i ON i.job_id = j.job_id
WHERE j.job_id = @JobId
GROUP BY j.job_id, j.mode, j.settings_json, j.status, j.created_at_utc, j.updated_at_utc, j.started_at_utc, j.completed_at_utc, j.error_message, j.target_count, j.requires_moderation, j.user_hint, j.style_id, j.ai_mode, j.image_count
""",
                new { JobId = jobId.ToString() },
                cancellationToken: ct))
            .ConfigureAwait(false);

        return row is null ? null : MapJob(row);
    }

    /// <summary>
    /// Items come back in queue_order. Items moved to the tail by the requeue methods therefore
    /// appear after the ones that kept their original order.
    /// </summary>
    public async Task<IReadOnlyList<AttributionItemRecord>> GetItemsAsync(Guid jobId, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        using var connection = new SqliteConnection($"Data Source={_settingsDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        var rows = await connection.QueryAsync<AttributionItemRow>(
            new CommandDefinition(
                """
SELECT
    item_id AS ItemId,
    job_id AS JobId,
    file_id AS FileId,
    catalog_id AS CatalogId,
    catalog_folder_path AS CatalogFolderPath,
    catalog_db_path AS CatalogDatabasePath,
    file_path AS FilePath,
    relative_path AS RelativePath,
    queue_order AS QueueOrder,
    status AS Status,
    result_json AS ResultJson,
    ai_result_json AS AiResultJson,
    error AS Error,
    created_at_utc AS CreatedAtUtc,
    updated_at_utc AS UpdatedAtUtc,
    started_at_utc AS StartedAtUtc,
    completed_at_utc AS CompletedAtUtc,
    confidence AS Confidence,
    requires_review AS RequiresReview
FROM attribution_items
WHERE job_id = @JobId
ORDER BY queue_order
""",
                new { JobId = jobId.ToString() },
                cancellationToken: ct))
            .ConfigureAwait(false);

        return rows.Select(MapItem).ToList();
    }

    /// <summary>
    /// Lists items of every job. Items of one job share created_at_utc, so the newest job comes
    /// first, and inside a job the highest queue_order comes first. Each row also carries its job's
    /// settings JSON so the provider and model can be shown.
    /// </summary>
    public async Task<IReadOnlyList<AttributionQueueListItemRecord>> GetQueueItemsAsync(
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        using var connection = new SqliteConnection($"Data Source={_settingsDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        var rows = await connection.QueryAsync<AttributionQueueListItemRow>(
            new CommandDefinition(
                """
SELECT
    i.item_id AS ItemId,
    i.job_id AS JobId,
    i.file_id AS FileId,
    i.catalog_id AS CatalogId,
    i.catalog_folder_path AS CatalogFolderPath,
    i.catalog_db_path AS CatalogDatabasePath,
    i.file_path AS FilePath,
    i.relative_path AS RelativePath,
    i.queue_order AS QueueOrder,
    i.status AS Status,
    i.result_json AS ResultJson,
    i.ai_result_json AS AiResultJson,
    i.error AS Error,
    i.created_at_utc AS CreatedAtUtc,
    i.updated_at_utc AS UpdatedAtUtc,
    i.started_at_utc AS StartedAtUtc,
    i.completed_at_utc AS CompletedAtUtc,
    i.confidence AS Confidence,
    i.requires_review AS RequiresReview,
    j.settings_json AS SettingsJson
FROM attribution_items i
INNER JOIN attribution_jobs j ON j.job_id = i.job_id
ORDER BY i.created_at_utc DESC, i.queue_order DESC
""",
                cancellationToken: ct))
            .ConfigureAwait(false);

        return rows.Select(MapQueueListItem).ToList();
    }

    /// <summary>
    /// Returns the Processing item started most recently. SQLite sorts NULLs last in a descending
    /// sort, so an item with no started_at_utc loses to any item that has one. Ties fall back to
    /// the latest update, then the lowest queue_order.
    /// </summary>
    public async Task<AttributionQueueListItemRecord?> GetActiveProcessingItemAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        using var connection = new SqliteConnection($"Data Source={_settingsDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        var row = await connection.QueryFirstOrDefaultAsync<AttributionQueueListItemRow>(
            new CommandDefinition(
                """
SELECT
    i.item_id AS ItemId,
    i.job_id AS JobId,
    i.file_id AS FileId,
    i.catalog_id AS CatalogId,
    i.catalog_folder_path AS CatalogFolderPath,
    i.catalog_db_path AS CatalogDatabasePath,
    i.file_path AS FilePath,
    i.relative_path AS RelativePath,
    i.queue_order AS QueueOrder,
    i.status AS Status,
    i.result_json AS ResultJson,
    i.ai_result_json AS AiResultJson,
    i.error AS Error,
    i.created_at_utc AS CreatedAtUtc,
    i.updated_at_utc AS UpdatedAtUtc,
    i.started_at_utc AS StartedAtUtc,
    i.completed_at_utc AS CompletedAtUtc,
    i.confidence AS Confidence,
    i.requires_review AS RequiresReview,
    j.settings_json AS SettingsJson
FROM attribution_items i
INNER JOIN attribution_jobs j ON j.job_id = i.job_id
WHERE i.status = @Status
ORDER BY i.started_at_utc DESC, i.updated_at_utc DESC, i.queue_order ASC
LIMIT 1
""",
                new { Status = AttributionItemStatus.Processing.ToString() },
                cancellationToken: ct))
            .ConfigureAwait(false);

        return row is null ? null : MapQueueListItem(row);
    }

    /// <summary>
    /// Counts paused items whose error is NULL or differs from the manual billing text. The
    /// explicit IS NULL test is needed because NULL &lt;&gt; text is not true in SQL. The filter is
    /// the same one that ResumeAutoResumableBalancePausedItemsAsync uses, so this count matches how
    /// many items a resume would change.
    /// </summary>
    public async Task<int> GetAutoResumableBalancePausedItemCountAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        using var connection = new SqliteConnection($"Data Source={_settingsDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        return await connection.ExecuteScalarAsync<int>(
            new CommandDefinition(
                """
SELECT COUNT(*)
FROM attribution_items
WHERE status = @PausedStatus
  AND (error IS NULL OR error <> @ManualBillingError)
""",
                new
                {
                    PausedStatus = ToStatusValue(AttributionItemStatus.PausedDueToBalance),
                    ManualBillingError = ManualBillingErrorMessage,
                },
                cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when no row has that item id. Guid.Parse throws a FormatException if any stored
    /// id column of the row is not a GUID.
    /// </summary>
    public async Task<AttributionItemRecord?> GetItemAsync(Guid itemId, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        using var connection = new SqliteConnection($"Data Source={_settingsDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        var row = await connection.QueryFirstOrDefaultAsync<AttributionItemRow>(
            new CommandDefinition(
                """
SELECT
    item_id AS ItemId,
    job_id AS JobId,
    file_id AS FileId,
    catalog_id AS CatalogId,
    catalog_folder_path AS CatalogFolderPath,
    catalog_db_path AS CatalogDatabasePath,
    file_path AS FilePath,
    relative_path AS RelativePath,
    queue_order AS QueueOrder,
    status AS Status,
    result_json AS ResultJson,
    ai_result_json AS AiResultJson,
    error AS Error,
    created_at_utc AS CreatedAtUtc,
    updated_at_utc AS UpdatedAtUtc,
    started_at_utc AS StartedAtUtc,
    completed_at_utc AS CompletedAtUtc,
    confidence AS Confidence,
    requires_review AS RequiresReview
FROM attribution_items
WHERE item_id = @ItemId
""",
                new { ItemId = itemId.ToString() },
                cancellationToken: ct))
            .ConfigureAwait(false);

        return row is null ? null : MapItem(row);
    }

    /// <summary>
    /// Picks the next runnable item and marks it and its job Processing in one transaction.
    /// Candidates are Pending or Approved items whose job is neither Cancelled nor Completed, so
    /// paused, failed and NeedsReview items are never claimed. Returns null when nothing qualifies.
    /// </summary>
    public async Task<AttributionQueueWorkClaim?> TryClaimNextItemAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        return await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);
                await using var transaction = await connection.BeginTransactionAsync(writeCt).ConfigureAwait(false);

                // Approved items come before all Pending ones, then the oldest job, then
                // queue_order. For example, if older job A has Pending items 0 and 1 and newer job
                // B has an Approved item 2, B's item is claimed first. Without any Approved item,
                // A's item 0 would be claimed.
                var row = await connection.QueryFirstOrDefaultAsync<AttributionClaimRow>(
                        new CommandDefinition(
                            """
SELECT
    i.item_id AS ItemId,
    i.job_id AS JobId,
    i.file_id AS FileId,
    i.catalog_id AS CatalogId,
    i.catalog_folder_path AS CatalogFolderPath,
    i.catalog_db_path AS CatalogDatabasePath,
    i.file_path AS FilePath,
    i.relative_path AS RelativePath,
    i.queue_order AS QueueOrder,
    i.status AS Status,
    i.result_json AS ResultJson,
    i.error AS Error,
    i.created_at_utc AS CreatedAtUtc,
    i.updated_at_utc AS UpdatedAtUtc,
    j.mode AS JobMode,
    j.settings_json AS JobSettingsJson,
    j.status AS JobStatus,
    j.created_at_utc AS JobCreatedAtUtc,
    j.updated_at_utc AS JobUpdatedAtUtc,
    j.started_at_utc AS JobStartedAtUtc,
    j.completed_at_utc AS JobCompletedAtUtc,
    j.error_message AS JobErrorMessage,
    j.target_count AS JobTargetCount,
    j.requires_moderation AS JobRequiresModeration,
    j.user_hint AS JobUserHint,
    j.style_id AS JobStyleId,
    j.ai_mode AS JobAiMode,
    j.image_count AS JobImageCount
FROM attribution_items i
INNER JOIN attribution_jobs j ON j.job_id = i.job_id
WHERE i.status IN ('Approved', 'Pending')
  AND j.status NOT IN ('Cancelled', 'Completed')
ORDER BY
    CASE i.status
        WHEN 'Approved' THEN 0
        ELSE 1
    END,
    j.created_at_utc,
    i.queue_order
LIMIT 1
""",
                            transaction: transaction,
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                // Nothing to claim: the read-only transaction is rolled back and the caller gets
                // null.
                if (row is null)
                {
                    await transaction.RollbackAsync(writeCt).ConfigureAwait(false);
                    return null;
                }

                // One timestamp is written to both rows and also returned in the claim's
                // UpdatedAtUtc values.
                var now = DateTime.UtcNow.ToString("O");
                // COALESCE keeps the first start time for an item that was started before, such as
                // one moved back to Pending by RecoverInterruptedJobsCoreAsync. The requeue and
                // retry methods clear started_at_utc, so their items get this new time.
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
UPDATE attribution_items
SET status = @Status,
    updated_at_utc = @UpdatedAtUtc,
    started_at_utc = COALESCE(started_at_utc, @StartedAtUtc),
    completed_at_utc = NULL
WHERE item_id = @ItemId
""",
                            new
                            {
                                ItemId = row.ItemId,
                                Status = ToStatusValue(AttributionItemStatus.Processing),
                                UpdatedAtUtc = now,
                                StartedAtUtc = now,
                            },
                            transaction,
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                // The job is forced to Processing and its old error is cleared directly, without
                // RecomputeJobStatusAsync. The next item change recomputes the job from its items.
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
UPDATE attribution_jobs
SET status = @Status,
    updated_at_utc = @UpdatedAtUtc,
    started_at_utc = COALESCE(started_at_utc, @StartedAtUtc),
    completed_at_utc = NULL,
    error_message = NULL
WHERE job_id = @JobId
""",
                            new
                            {
                                JobId = row.JobId,
                                Status = ToStatusValue(AttributionJobStatus.Processing),
                                UpdatedAtUtc = now,
                                StartedAtUtc = now,
                            },
                            transaction,
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                // The commit happens before the claim is built, so the returned claim only
                // describes a state that has been saved.
                await transaction.CommitAsync(writeCt).ConfigureAwait(false);

                // The job record only has the fields assigned here. Its item counts are set to
                // zero instead of being read, and target count, AI mode and similar fields keep
                // their defaults. The item record has no AI result, confidence or start time.
                // Callers needing the full job read it again, as TryClaimNextPendingJobAsync does.
                return new AttributionQueueWorkClaim(
                    new AttributionJobRecord
                    {
                        JobId = Guid.Parse(row.JobId),
                        Mode = ParseJobMode(row.JobMode),
                        Settings = ParseSettings(row.JobSettingsJson),
                        Status = AttributionJobStatus.Processing,
                        CreatedAtUtc = ParseUtc(row.JobCreatedAtUtc),
                        UpdatedAtUtc = ParseNullableUtc(now),
                        TotalItems = 0,
                        CompletedItems = 0,
                        FailedItems = 0,
                        NeedsReviewItems = 0,
                        AppliedItems = 0,
                    },
                    new AttributionItemRecord
                    {
                        ItemId = Guid.Parse(row.ItemId),
                        JobId = Guid.Parse(row.JobId),
                        FileId = Guid.Parse(row.FileId),
                        CatalogId = Guid.Parse(row.CatalogId),
                        CatalogFolderPath = row.CatalogFolderPath,
                        CatalogDatabasePath = row.CatalogDatabasePath,
                        FilePath = row.FilePath,
                        RelativePath = row.RelativePath,
                        QueueOrder = row.QueueOrder,
                        Status = AttributionItemStatus.Processing,
                        ResultJson = row.ResultJson,
                        Result = DeserializeDraft(row.ResultJson),
                        Error = row.Error,
                        CreatedAtUtc = ParseUtc(row.CreatedAtUtc),
                        UpdatedAtUtc = ParseNullableUtc(now),
                    });
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the first stored draft in queue order among items of the job that have result_json
    /// and are in one of the listed statuses. Processing is included, while Failed and Cancelled
    /// are not. Stored JSON that cannot be read gives null, the same as having no draft.
    /// </summary>
    public async Task<AttributionMetadataDraft?> GetReusableDraftAsync(Guid jobId, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        using var connection = new SqliteConnection($"Data Source={_settingsDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        return DeserializeDraft(await connection.ExecuteScalarAsync<string?>(
            new CommandDefinition(
                """
SELECT result_json
FROM attribution_items
WHERE job_id = @JobId
  AND result_json IS NOT NULL
  AND status IN ('NeedsReview', 'Approved', 'Applied', 'Completed', 'Processing')
ORDER BY queue_order
LIMIT 1
""",
                new { JobId = jobId.ToString() },
                cancellationToken: ct))
            .ConfigureAwait(false));
    }

    /// <summary>
    /// Overwrites status, draft and error in one update, so leaving result or error null clears
    /// what was stored before, not just leaves it. completed_at_utc is set only for Completed,
    /// Failed, Applied and Cancelled and is cleared otherwise. requires_review is 1 only for
    /// NeedsReview.
    /// </summary>
    public async Task SetItemStatusAsync(
        Guid itemId,
        AttributionItemStatus status,
        AttributionMetadataDraft? result = null,
        string? error = null,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                // The job id is looked up first because it is needed for the recompute. An unknown
                // item id returns without writing anything.
                var jobId = await connection.ExecuteScalarAsync<string?>(
                        new CommandDefinition(
                            "SELECT job_id FROM attribution_items WHERE item_id = @ItemId",
                            new { ItemId = itemId.ToString() },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(jobId))
                {
                    return;
                }

                var now = DateTime.UtcNow.ToString("O");
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
UPDATE attribution_items
SET status = @Status,
    result_json = @ResultJson,
    error = @Error,
    updated_at_utc = @UpdatedAtUtc,
    completed_at_utc = @CompletedAtUtc,
    requires_review = @RequiresReview
WHERE item_id = @ItemId
""",
                            new
                            {
                                ItemId = itemId.ToString(),
                                Status = ToStatusValue(status),
                                ResultJson = SerializeDraft(result),
                                Error = error,
                                UpdatedAtUtc = now,
                                CompletedAtUtc = IsTerminalStatus(status) ? now : null,
                                RequiresReview = status == AttributionItemStatus.NeedsReview ? 1 : 0,
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                // The item update and this recompute are separate statements with no transaction
                // around them. The job row reflects the item only after this call.
                await RecomputeJobStatusAsync(connection, Guid.Parse(jobId), writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies to all jobs: every Pending or Approved item of any job becomes PausedDueToBalance
    /// with the given error, trimmed, or NULL when it is blank. Processing items are not touched,
    /// so a job that still has one stays Processing until that item finishes.
    /// </summary>
    public async Task PausePendingItemsDueToBalanceAsync(string errorMessage, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                // Affected job ids are collected before the update, because afterwards those items
                // no longer match Pending or Approved and their jobs could not be found for the
                // recompute.
                var affectedJobIds = (await connection.QueryAsync<string>(
                        new CommandDefinition(
                            """
SELECT DISTINCT job_id
FROM attribution_items
WHERE status IN (@PendingStatus, @ApprovedStatus)
""",
                            new
                            {
                                PendingStatus = ToStatusValue(AttributionItemStatus.Pending),
                                ApprovedStatus = ToStatusValue(AttributionItemStatus.Approved),
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // With nothing to pause, no timestamps change and no job is recomputed.
                if (affectedJobIds.Count == 0)
                {
                    return;
                }

                var now = DateTime.UtcNow.ToString("O");
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
UPDATE attribution_items
SET status = @PausedStatus,
    error = @Error,
    updated_at_utc = @UpdatedAtUtc,
    completed_at_utc = NULL
WHERE status IN (@PendingStatus, @ApprovedStatus)
""",
                            new
                            {
                                PausedStatus = ToStatusValue(AttributionItemStatus.PausedDueToBalance),
                                PendingStatus = ToStatusValue(AttributionItemStatus.Pending),
                                ApprovedStatus = ToStatusValue(AttributionItemStatus.Approved),
                                Error = NullIfWhiteSpace(errorMessage),
                                UpdatedAtUtc = now,
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                // Each affected job is recomputed. With no Processing item left, pausedItems > 0
                // turns the job PausedDueToBalance, and its error_message becomes the first paused
                // item's error.
                foreach (var rawJobId in affectedJobIds)
                {
                    await RecomputeJobStatusAsync(connection, Guid.Parse(rawJobId), writeCt).ConfigureAwait(false);
                }
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reverses PausePendingItemsDueToBalanceAsync for every paused item except those carrying the
    /// manual billing text. The selected items become Pending with no error. Approved items that
    /// were paused come back as Pending, not Approved.
    /// </summary>
    public async Task ResumeAutoResumableBalancePausedItemsAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                // Job ids are read with the same filter as the update and before it, for the same
                // reason as in the pause method.
                var affectedJobIds = (await connection.QueryAsync<string>(
                        new CommandDefinition(
                            """
SELECT DISTINCT job_id
FROM attribution_items
WHERE status = @PausedStatus
  AND (error IS NULL OR error <> @ManualBillingError)
""",
                            new
                            {
                                PausedStatus = ToStatusValue(AttributionItemStatus.PausedDueToBalance),
                                ManualBillingError = ManualBillingErrorMessage,
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (affectedJobIds.Count == 0)
                {
                    return;
                }

                var now = DateTime.UtcNow.ToString("O");
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
UPDATE attribution_items
SET status = @PendingStatus,
    error = NULL,
    updated_at_utc = @UpdatedAtUtc,
    completed_at_utc = NULL
WHERE status = @PausedStatus
  AND (error IS NULL OR error <> @ManualBillingError)
""",
                            new
                            {
                                PendingStatus = ToStatusValue(AttributionItemStatus.Pending),
                                PausedStatus = ToStatusValue(AttributionItemStatus.PausedDueToBalance),
                                ManualBillingError = ManualBillingErrorMessage,
                                UpdatedAtUtc = now,
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                foreach (var rawJobId in affectedJobIds)
                {
                    await RecomputeJobStatusAsync(connection, Guid.Parse(rawJobId), writeCt).ConfigureAwait(false);
                }
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns an item to Pending as if it had never started. The given draft replaces the stored
    /// one, and null clears it. Error, start and completion times and requires_review are also
    /// reset. An unknown item id is ignored.
    /// </summary>
    public async Task RequeueInterruptedItemAsync(
        Guid itemId,
        AttributionMetadataDraft? result,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                var jobId = await connection.ExecuteScalarAsync<string?>(
                        new CommandDefinition(
                            "SELECT job_id FROM attribution_items WHERE item_id = @ItemId",
                            new { ItemId = itemId.ToString() },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(jobId))
                {
                    return;
                }

                var now = DateTime.UtcNow.ToString("O");
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
UPDATE attribution_items
SET status = @Status,
    result_json = @ResultJson,
    error = NULL,
    updated_at_utc = @UpdatedAtUtc,
    started_at_utc = NULL,
    completed_at_utc = NULL,
    requires_review = 0
WHERE item_id = @ItemId
""",
                            new
                            {
                                ItemId = itemId.ToString(),
                                Status = ToStatusValue(AttributionItemStatus.Pending),
                                ResultJson = SerializeDraft(result),
                                UpdatedAtUtc = now,
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                await RecomputeJobStatusAsync(connection, Guid.Parse(jobId), writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// After the items are cancelled, the recompute decides the job status. All items cancelled
    /// gives Cancelled. A job with 2 Completed and 3 cancelled items becomes Completed, and one
    /// with any Failed item becomes Failed. If no item was open, the job status is still derived
    /// again from the items.
    /// </summary>
    public async Task CancelJobAsync(Guid jobId, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                var now = DateTime.UtcNow.ToString("O");
                // Only open items, paused ones included, are cancelled. Completed, Applied and
                // Failed items keep their status.
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
UPDATE attribution_items
SET status = @CancelledStatus,
    updated_at_utc = @UpdatedAtUtc,
    completed_at_utc = @CompletedAtUtc,
    requires_review = 0
WHERE job_id = @JobId
  AND status IN ('Pending', 'Approved', 'NeedsReview', 'Processing', 'PausedDueToBalance')
""",
                            new
                            {
                                JobId = jobId.ToString(),
                                CancelledStatus = ToStatusValue(AttributionItemStatus.Cancelled),
                                UpdatedAtUtc = now,
                                CompletedAtUtc = now,
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                await RecomputeJobStatusAsync(connection, jobId, writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    public async Task RetryJobAsync(Guid jobId, bool failedOnly = true, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                var now = DateTime.UtcNow.ToString("O");
                // failedOnly, the default, retries Failed and PausedDueToBalance items. With
                // false, Cancelled items are retried as well. Completed, Applied and NeedsReview
                // items are never reset here.
                string[] retryableStatuses = failedOnly
                    ? [ToStatusValue(AttributionItemStatus.Failed), ToStatusValue(AttributionItemStatus.PausedDueToBalance)]
                    : [
                        ToStatusValue(AttributionItemStatus.Failed),
                        ToStatusValue(AttributionItemStatus.Cancelled),
                        ToStatusValue(AttributionItemStatus.PausedDueToBalance),
                    ];

                // Dapper expands the array in IN @RetryableStatuses into one parameter per
                // element.
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
UPDATE attribution_items
SET status = @PendingStatus,
    error = NULL,
    updated_at_utc = @UpdatedAtUtc,
    started_at_utc = NULL,
    completed_at_utc = NULL,
    requires_review = 0
WHERE job_id = @JobId
  AND status IN @RetryableStatuses
""",
                            new
                            {
                                JobId = jobId.ToString(),
                                PendingStatus = ToStatusValue(AttributionItemStatus.Pending),
                                UpdatedAtUtc = now,
                                RetryableStatuses = retryableStatuses,
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                // The job is first set to Pending with its completion time and error cleared. The
                // recompute after it then sets status, completion time and error from the items,
                // so a job with nothing to retry can end up Completed or Failed again.
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
UPDATE attribution_jobs
SET status = @PendingStatus,
    updated_at_utc = @UpdatedAtUtc,
    completed_at_utc = NULL,
    error_message = NULL
WHERE job_id = @JobId
""",
                            new
                            {
                                JobId = jobId.ToString(),
                                PendingStatus = ToStatusValue(AttributionJobStatus.Pending),
                                UpdatedAtUtc = now,
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                await RecomputeJobStatusAsync(connection, jobId, writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Resets the job's items for the given file ids to Pending, but only those that are Failed,
    /// Cancelled or PausedDueToBalance. Items match by job id and file id, so if the same file
    /// appears twice in the job, both rows are reset. Unlike RequeueItemsWithSettingsAsync,
    /// queue_order and the stored draft are kept.
    /// </summary>
    public async Task RetryItemsAsync(Guid jobId, IReadOnlyList<Guid> fileIds, CancellationToken ct = default)
    {
        // A null or empty list returns at once, before initialization or any write.
        if (fileIds is null || fileIds.Count == 0)
        {
            return;
        }

        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                var now = DateTime.UtcNow.ToString("O");
                // Duplicate file ids are removed, and each one runs its own update with a shared
                // timestamp.
                foreach (var fileId in fileIds.Distinct())
                {
                    await connection.ExecuteAsync(
                            new CommandDefinition(
                                """
UPDATE attribution_items
SET status = @PendingStatus,
    error = NULL,
    updated_at_utc = @UpdatedAtUtc,
    started_at_utc = NULL,
    completed_at_utc = NULL,
    requires_review = 0
WHERE job_id = @JobId
  AND file_id = @FileId
  AND status IN ('Failed', 'Cancelled', 'PausedDueToBalance')
""",
                                new
                                {
                                    JobId = jobId.ToString(),
                                    FileId = fileId.ToString(),
                                    PendingStatus = ToStatusValue(AttributionItemStatus.Pending),
                                    UpdatedAtUtc = now,
                                },
                                cancellationToken: writeCt))
                        .ConfigureAwait(false);
                }

                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
UPDATE attribution_jobs
SET status = @PendingStatus,
    updated_at_utc = @UpdatedAtUtc,
    completed_at_utc = NULL,
    error_message = NULL
WHERE job_id = @JobId
""",
                            new
                            {
                                JobId = jobId.ToString(),
                                PendingStatus = ToStatusValue(AttributionJobStatus.Pending),
                                UpdatedAtUtc = now,
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                await RecomputeJobStatusAsync(connection, jobId, writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs selected files of a job again with new settings. The job's settings JSON and its copied
    /// columns are replaced, and the matching items are cleared of all results and moved to the end
    /// of the queue. A null settings throws even when fileIds is empty, because that check comes
    /// first.
    /// </summary>
    public async Task RequeueItemsWithSettingsAsync(
        Guid jobId,
        IReadOnlyList<Guid> fileIds,
        AttributionJobSettings settings,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (fileIds is null || fileIds.Count == 0)
        {
            return;
        }

        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                var fileIdValues = fileIds
                    .Distinct()
                    .Select(fileId => fileId.ToString())
                    .ToArray();
                if (fileIdValues.Length == 0)
                {
                    return;
                }

                // Items that are Pending, Processing or Applied, or in any other status not
                // listed, are not requeued. The rows are read in queue_order so that their
                // relative order is kept when they are moved to the tail.
                var retryRows = (await connection.QueryAsync<(string ItemId, int QueueOrder)>(
                        new CommandDefinition(
                            """
SELECT item_id AS ItemId, queue_order AS QueueOrder
FROM attribution_items
WHERE job_id = @JobId
  AND file_id IN @FileIds
  AND status IN ('NeedsReview', 'Approved', 'Completed', 'Failed', 'Cancelled', 'PausedDueToBalance')
ORDER BY queue_order
""",
                            new
                            {
                                JobId = jobId.ToString(),
                                FileIds = fileIdValues,
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false))
                    .ToList();
                // When no item of the job qualifies, the job row is left untouched, including its
                // settings.
                if (retryRows.Count == 0)
                {
                    return;
                }

                var prompt = settings.Prompt ?? new AttributionPromptSettings();
                var now = DateTime.UtcNow.ToString("O");
                // The next free position is one past the job's highest queue_order. COALESCE with
                // -1 turns the MAX of an empty set into 0.
                var nextQueueOrder = await connection.ExecuteScalarAsync<int>(
                        new CommandDefinition(
                            """
SELECT COALESCE(MAX(queue_order), -1) + 1
FROM attribution_items
WHERE job_id = @JobId
""",
                            new { JobId = jobId.ToString() },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                // Every column copied from settings at enqueue time is rewritten here except
                // image_count, which keeps the count from enqueue.
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
UPDATE attribution_jobs
SET settings_json = @SettingsJson,
    status = @PendingStatus,
    updated_at_utc = @UpdatedAtUtc,
    completed_at_utc = NULL,
    error_message = NULL,
    target_count = @TargetCount,
    requires_moderation = @RequiresModeration,
    user_hint = @UserHint,
    style_id = @StyleId,
    ai_mode = @AiMode
WHERE job_id = @JobId
""",
                            new
                            {
                                JobId = jobId.ToString(),
                                SettingsJson = JsonSerializer.Serialize(settings, JsonOptions),
                                PendingStatus = ToStatusValue(AttributionJobStatus.Pending),
                                UpdatedAtUtc = now,
                                TargetCount = prompt.EffectiveKeywordsCount,
                                RequiresModeration = settings.Execution.ModerateBeforeApplying == true ? 1 : 0,
                                UserHint = NullIfWhiteSpace(prompt.PromptHint),
                                StyleId = GetStyleId(prompt.Style),
                                AiMode = prompt.AiMode.ToString(),
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                // Positions are handed out in sequence. In a job with orders 0 to 4, requeueing
                // the items at 1 and 3 gives them 5 and 6, so the gaps left at 1 and 3 do not
                // matter for ordering.
                foreach (var retryRow in retryRows)
                {
                    await connection.ExecuteAsync(
                            new CommandDefinition(
                                """
UPDATE attribution_items
SET status = @PendingStatus,
    result_json = NULL,
    ai_result_json = NULL,
    error = NULL,
    confidence = NULL,
    queue_order = @QueueOrder,
    updated_at_utc = @UpdatedAtUtc,
    started_at_utc = NULL,
    completed_at_utc = NULL,
    requires_review = 0
WHERE item_id = @ItemId
""",
                                new
                                {
                                    ItemId = retryRow.ItemId,
                                    PendingStatus = ToStatusValue(AttributionItemStatus.Pending),
                                    QueueOrder = nextQueueOrder++,
                                    UpdatedAtUtc = now,
                                },
                                cancellationToken: writeCt))
                        .ConfigureAwait(false);
                }

                await RecomputeJobStatusAsync(connection, jobId, writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Moves one item to the end of its job's queue as Pending and clears its error, timestamps and
    /// requires_review, whatever its current status. The stored draft is kept. The job is
    /// recomputed afterwards.
    /// </summary>
    public async Task RequeueFailedItemToQueueTailAsync(Guid itemId, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                // With no matching row, Dapper returns the default tuple, whose JobId is null. The
                // whitespace check then ends the call without writing.
                var itemRow = await connection.QueryFirstOrDefaultAsync<(string JobId, int QueueOrder)>(
                        new CommandDefinition(
                            """
SELECT job_id AS JobId, queue_order AS QueueOrder
FROM attribution_items
WHERE item_id = @ItemId
""",
                            new { ItemId = itemId.ToString() },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(itemRow.JobId))
                {
                    return;
                }

                var nextQueueOrder = await connection.ExecuteScalarAsync<int>(
                        new CommandDefinition(
                            """
SELECT COALESCE(MAX(queue_order), -1) + 1
FROM attribution_items
WHERE job_id = @JobId
""",
                            new { JobId = itemRow.JobId },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                var now = DateTime.UtcNow.ToString("O");
                // In a job whose highest order is 4, an item at order 2 gets Math.Max(2, 5) = 5.
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
UPDATE attribution_items
SET status = @PendingStatus,
    error = NULL,
    queue_order = @QueueOrder,
    updated_at_utc = @UpdatedAtUtc,
    started_at_utc = NULL,
    completed_at_utc = NULL,
    requires_review = 0
WHERE item_id = @ItemId
""",
                            new
                            {
                                ItemId = itemId.ToString(),
                                PendingStatus = ToStatusValue(AttributionItemStatus.Pending),
                                QueueOrder = Math.Max(itemRow.QueueOrder, nextQueueOrder),
                                UpdatedAtUtc = now,
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                await RecomputeJobStatusAsync(connection, Guid.Parse(itemRow.JobId), writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Points queued items at a file's new location and returns how many item rows changed.
    /// Relocations with any blank source or target field are skipped. The job status is not
    /// recomputed, because no item status changes.
    /// </summary>
    public async Task<int> RemapFilePathsAsync(
        IReadOnlyList<AttributionItemRelocation> relocations,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(relocations);
        if (relocations.Count == 0)
        {
            return 0;
        }

        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        return await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                var now = DateTime.UtcNow.ToString("O");
                var affected = 0;
                // DistinctBy keeps the first relocation for each source path, ignoring case. A
                // later entry with the same source but a different target is dropped.
                foreach (var relocation in relocations
                             .Where(item =>
                                 !string.IsNullOrWhiteSpace(item.SourceFilePath) &&
                                 !string.IsNullOrWhiteSpace(item.TargetFilePath) &&
                                 !string.IsNullOrWhiteSpace(item.TargetCatalogFolderPath) &&
                                 !string.IsNullOrWhiteSpace(item.TargetCatalogDatabasePath) &&
                                 !string.IsNullOrWhiteSpace(item.TargetRelativePath))
                             .DistinctBy(item => item.SourceFilePath, StringComparer.OrdinalIgnoreCase))
                {
                    // The SQL equality on file_path uses SQLite's default case-sensitive
                    // comparison. Completed and Applied items keep their old paths. One source
                    // path can update several items across jobs, and all of them
                    // are counted.
                    affected += await connection.ExecuteAsync(
                            new CommandDefinition(
                                """
UPDATE attribution_items
SET file_path = @TargetFilePath,
    catalog_folder_path = @TargetCatalogFolderPath,
    catalog_db_path = @TargetCatalogDatabasePath,
    relative_path = @TargetRelativePath,
    updated_at_utc = @UpdatedAtUtc
WHERE file_path = @SourceFilePath
  AND status IN (@PendingStatus, @ProcessingStatus, @FailedStatus, @NeedsReviewStatus, @ApprovedStatus, @CancelledStatus, @PausedStatus)
""",
                                new
                                {
                                    TargetFilePath = relocation.TargetFilePath,
                                    TargetCatalogFolderPath = relocation.TargetCatalogFolderPath,
                                    TargetCatalogDatabasePath = relocation.TargetCatalogDatabasePath,
                                    TargetRelativePath = relocation.TargetRelativePath,
                                    SourceFilePath = relocation.SourceFilePath,
                                    UpdatedAtUtc = now,
                                    PendingStatus = ToStatusValue(AttributionItemStatus.Pending),
                                    ProcessingStatus = ToStatusValue(AttributionItemStatus.Processing),
                                    FailedStatus = ToStatusValue(AttributionItemStatus.Failed),
                                    NeedsReviewStatus = ToStatusValue(AttributionItemStatus.NeedsReview),
                                    ApprovedStatus = ToStatusValue(AttributionItemStatus.Approved),
                                    CancelledStatus = ToStatusValue(AttributionItemStatus.Cancelled),
                                    PausedStatus = ToStatusValue(AttributionItemStatus.PausedDueToBalance),
                                },
                                cancellationToken: writeCt))
                        .ConfigureAwait(false);
                }

                return affected;
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists Pending, Approved, NeedsReview and PausedDueToBalance items with their file and
    /// catalog folder paths. Processing items are not listed, unlike the candidates in
    /// CancelItemsUnderFolderAsync. The read uses a configured connection outside
    /// RunSerializedAsync.
    /// </summary>
    public async Task<IReadOnlyList<AttributionOpenItemLocation>> GetOpenItemLocationsAsync(
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await using var connection = await SqliteWriteCoordinator
            .OpenConfiguredConnectionAsync(_settingsDatabasePath, ct)
            .ConfigureAwait(false);

        var rows = await connection.QueryAsync<FolderCancelCandidateRow>(
            new CommandDefinition(
                """
SELECT item_id AS ItemId, job_id AS JobId, file_path AS FilePath, catalog_folder_path AS CatalogFolderPath
FROM attribution_items
WHERE status IN ('Pending', 'Approved', 'NeedsReview', 'PausedDueToBalance')
""",
                cancellationToken: ct))
            .ConfigureAwait(false);

        // Rows whose item or job id does not parse as a GUID are dropped instead of throwing, so
        // one bad row does not fail the whole list.
        return rows
            .Where(row => Guid.TryParse(row.ItemId, out _) && Guid.TryParse(row.JobId, out _))
            .Select(row => new AttributionOpenItemLocation(
                Guid.Parse(row.ItemId),
                Guid.Parse(row.JobId),
                row.FilePath,
                row.CatalogFolderPath))
            .ToList();
    }

    /// <summary>
    /// Cancels the listed items whatever their status, including Completed or Applied ones, then
    /// recomputes each job they belong to. Ids that match no row are ignored. The return value is
    /// the number of rows the update changed.
    /// </summary>
    public async Task<int> CancelItemsAsync(
        IReadOnlyList<Guid> itemIds,
        string? reason,
        CancellationToken ct = default)
    {
        if (itemIds.Count == 0)
        {
            return 0;
        }

        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        return await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                var ids = itemIds
                    .Select(id => id.ToString())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Job ids are read before the items are cancelled, so each affected job can be
                // recomputed afterwards.
                var jobIds = (await connection.QueryAsync<string>(
                        new CommandDefinition(
                            "SELECT DISTINCT job_id FROM attribution_items WHERE item_id IN @ItemIds",
                            new { ItemIds = ids },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false))
                    .ToArray();

                return await CancelItemsCoreAsync(connection, ids, jobIds, reason, writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancels every open item, Processing included, whose file lies in the folder or below it. A
    /// blank folder returns 0 before any database work.
    /// </summary>
    public async Task<int> CancelItemsUnderFolderAsync(string folderPath, string? reason, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return 0;
        }

        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // The folder path is normalized once, outside the serialized write.
        var normalizedFolderPath = NormalizePath(folderPath);
        return await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                // Open items are loaded and matched in memory, because matching on normalized
                // paths with a separator boundary is done by IsSameOrDescendantPath, not by SQL.
                var rows = await connection.QueryAsync<FolderCancelCandidateRow>(
                        new CommandDefinition(
                            """
SELECT item_id AS ItemId, job_id AS JobId, file_path AS FilePath
FROM attribution_items
WHERE status IN ('Pending', 'Approved', 'NeedsReview', 'Processing', 'PausedDueToBalance')
""",
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);
                var matchingRows = rows
                    .Where(row => IsSameOrDescendantPath(row.FilePath, normalizedFolderPath))
                    .ToList();
                if (matchingRows.Count == 0)
                {
                    return 0;
                }

                var ids = matchingRows
                    .Select(row => row.ItemId)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var jobIds = matchingRows
                    .Select(row => row.JobId)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                return await CancelItemsCoreAsync(connection, ids, jobIds, reason, writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared final step of both cancel methods. The reason is trimmed and stored as the item
    /// error, or NULL when blank, and completion time is set to now. Job ids that do not parse as
    /// GUIDs are skipped in the recompute loop.
    /// </summary>
    private async Task<int> CancelItemsCoreAsync(
        SqliteConnection connection,
        string[] itemIds,
        string[] jobIds,
        string? reason,
        CancellationToken writeCt)
    {
        var now = DateTime.UtcNow.ToString("O");
        var affected = await connection.ExecuteAsync(
                new CommandDefinition(
                    """
UPDATE attribution_items
SET status = @CancelledStatus,
    error = @Reason,
    updated_at_utc = @UpdatedAtUtc,
    completed_at_utc = @CompletedAtUtc,
    requires_review = 0
WHERE item_id IN @ItemIds
""",
                    new
                    {
                        CancelledStatus = ToStatusValue(AttributionItemStatus.Cancelled),
                        Reason = NullIfWhiteSpace(reason),
                        UpdatedAtUtc = now,
                        CompletedAtUtc = now,
                        ItemIds = itemIds,
                    },
                    cancellationToken: writeCt))
            .ConfigureAwait(false);

        foreach (var rawJobId in jobIds)
        {
            if (Guid.TryParse(rawJobId, out var jobId))
            {
                await RecomputeJobStatusAsync(connection, jobId, writeCt).ConfigureAwait(false);
            }
        }

        return affected;
    }

    /// <summary>
    /// Marks an item Approved, which makes it the first choice for TryClaimNextItemAsync. The
    /// item's current status is not checked. An edited draft wins over the stored one. An unknown
    /// item id is ignored.
    /// </summary>
    public async Task ApproveItemAsync(Guid itemId, AttributionMetadataDraft? editedDraft, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                var jobId = await connection.ExecuteScalarAsync<string?>(
                        new CommandDefinition(
                            "SELECT job_id FROM attribution_items WHERE item_id = @ItemId",
                            new { ItemId = itemId.ToString() },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(jobId))
                {
                    return;
                }

                var currentDraft = await connection.ExecuteScalarAsync<string?>(
                        new CommandDefinition(
                            "SELECT result_json FROM attribution_items WHERE item_id = @ItemId",
                            new { ItemId = itemId.ToString() },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                // Without an edited draft, the stored JSON is read and written back. Stored JSON
                // that cannot be read becomes null, so result_json is then set to NULL.
                var draft = editedDraft ?? DeserializeDraft(currentDraft);
                var now = DateTime.UtcNow.ToString("O");
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
UPDATE attribution_items
SET status = @ApprovedStatus,
    result_json = @ResultJson,
    error = NULL,
    updated_at_utc = @UpdatedAtUtc,
    completed_at_utc = NULL,
    requires_review = 0
WHERE item_id = @ItemId
""",
                            new
                            {
                                ItemId = itemId.ToString(),
                                ApprovedStatus = ToStatusValue(AttributionItemStatus.Approved),
                                ResultJson = SerializeDraft(draft),
                                UpdatedAtUtc = now,
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                await RecomputeJobStatusAsync(connection, Guid.Parse(jobId), writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A rejection is stored as Failed through SetItemStatusAsync with a null result, so the item's
    /// stored draft is cleared. A blank reason becomes a fixed message, and any other reason is
    /// trimmed.
    /// </summary>
    public async Task RejectItemAsync(Guid itemId, string? reason, CancellationToken ct = default)
    {
        await SetItemStatusAsync(
            itemId,
            AttributionItemStatus.Failed,
            null,
            string.IsNullOrWhiteSpace(reason) ? "Rejected by user." : reason.Trim(),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds an attribution request from the AI request, enqueues it in one transaction, and
    /// returns the new job read back through the interface mapping.
    /// </summary>
    async Task<AiJobInfo> IAiJobStorageService.CreateJobAsync(AiJobRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        var queuedJob = await EnqueueJobAsync(BuildAttributionJobRequest(request), ct).ConfigureAwait(false);
        return await ((IAiJobStorageService)this).GetJobAsync(queuedJob.JobId, ct).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Failed to load the created AI job.");
    }

    /// <summary>
    /// Null for an unknown job. Otherwise the record is turned into the interface model by
    /// MapAiJob.
    /// </summary>
    async Task<AiJobInfo?> IAiJobStorageService.GetJobAsync(Guid jobId, CancellationToken ct)
    {
        var job = await GetJobAsync(jobId, ct).ConfigureAwait(false);
        return job is null ? null : MapAiJob(job);
    }

    async Task<IReadOnlyList<AiJobInfo>> IAiJobStorageService.GetJobsAsync(CancellationToken ct)
    {
        return (await GetJobsAsync(ct).ConfigureAwait(false)).Select(MapAiJob).ToList();
    }

    /// <summary>
    /// Filters on the mapped state, not on the stored status. A job whose items are all Applied
    /// maps to Applied and is left out even if its row says Pending.
    /// </summary>
    async Task<IReadOnlyList<AiJobInfo>> IAiJobStorageService.LoadPendingJobsAsync(CancellationToken ct)
    {
        return (await ((IAiJobStorageService)this).GetJobsAsync(ct).ConfigureAwait(false))
            .Where(job => job.State == AiJobState.Pending)
            .ToList();
    }

    async Task<IReadOnlyList<AiJobImageInfo>> IAiJobStorageService.GetJobImagesAsync(Guid jobId, CancellationToken ct)
    {
        return (await GetItemsAsync(jobId, ct).ConfigureAwait(false))
            .Select(MapAiJobImage)
            .ToList();
    }

    /// <summary>
    /// Items that have neither a stored AI result nor a draft map to null and are dropped, so the
    /// list can be shorter than the job's item count.
    /// </summary>
    async Task<IReadOnlyList<AiJobResult>> IAiJobStorageService.GetJobResultsAsync(Guid jobId, CancellationToken ct)
    {
        return (await GetItemsAsync(jobId, ct).ConfigureAwait(false))
            .Select(MapAiJobResult)
            .Where(result => result is not null)
            .Select(result => result!)
            .ToList();
    }

    /// <summary>
    /// Returns the larger of the two counts of rows moved back to Pending, items or jobs.
    /// </summary>
    Task<int> IAiJobStorageService.RecoverInterruptedJobsAsync(CancellationToken ct)
    {
        return RecoverInterruptedJobsCoreAsync(ct);
    }

    /// <summary>
    /// Claims an item, marking it and its job Processing, and returns the job's full info read
    /// again. The caller does not receive which item was claimed.
    /// </summary>
    async Task<AiJobInfo?> IAiJobStorageService.TryClaimNextPendingJobAsync(CancellationToken ct)
    {
        var claim = await TryClaimNextItemAsync(ct).ConfigureAwait(false);
        return claim is null
            ? null
            : await ((IAiJobStorageService)this).GetJobAsync(claim.Job.JobId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the job row directly and does not recompute it from its items. The next item-level
    /// change that recomputes the job will overwrite the status written here.
    /// </summary>
    async Task IAiJobStorageService.UpdateJobStateAsync(Guid jobId, AiJobState state, string? errorMessage, CancellationToken ct)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                var now = DateTime.UtcNow.ToString("O");
                // A Pending state passes NULL, so COALESCE keeps any earlier start time instead of
                // clearing it.
                var startedAtUtc = state == AiJobState.Pending ? null : now;
                // Review counts as terminal here, so moving a job to AwaitingModeration through
                // this path also sets completed_at_utc.
                var completedAtUtc = IsTerminalState(state) ? now : null;

                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
UPDATE attribution_jobs
SET status = @Status,
    updated_at_utc = @UpdatedAtUtc,
    started_at_utc = COALESCE(started_at_utc, @StartedAtUtc),
    completed_at_utc = @CompletedAtUtc,
    error_message = @ErrorMessage
WHERE job_id = @JobId
""",
                            new
                            {
                                JobId = jobId.ToString(),
                                Status = ToStatusValue(MapAttributionJobStatus(state)),
                                UpdatedAtUtc = now,
                                StartedAtUtc = startedAtUtc,
                                CompletedAtUtc = completedAtUtc,
                                ErrorMessage = NullIfWhiteSpace(errorMessage),
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets every item row of that file in the job to the mapped status and then recomputes the
    /// job. Review maps to NeedsReview with requires_review 1. Done, Applied, Error, Cancelled and
    /// Review set the completion time, and all other states clear it.
    /// </summary>
    async Task IAiJobStorageService.UpdateImageStateAsync(Guid jobId, Guid fileId, AiJobState state, string? errorMessage, CancellationToken ct)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                var now = DateTime.UtcNow.ToString("O");
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
UPDATE attribution_items
SET status = @Status,
    error = @Error,
    updated_at_utc = @UpdatedAtUtc,
    started_at_utc = COALESCE(started_at_utc, @StartedAtUtc),
    completed_at_utc = @CompletedAtUtc,
    requires_review = @RequiresReview
WHERE job_id = @JobId
  AND file_id = @FileId
""",
                            new
                            {
                                JobId = jobId.ToString(),
                                FileId = fileId.ToString(),
                                Status = ToStatusValue(MapAttributionItemStatus(state)),
                                Error = NullIfWhiteSpace(errorMessage),
                                UpdatedAtUtc = now,
                                StartedAtUtc = state == AiJobState.Pending ? null : now,
                                CompletedAtUtc = IsTerminalState(state) ? now : null,
                                RequiresReview = state == AiJobState.Review ? 1 : 0,
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);

                await RecomputeJobStatusAsync(connection, jobId, writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores the full AI result as JSON and, next to it, a draft built from its metadata, together
    /// with confidence and the review flag. Item status is not changed and the job is not
    /// recomputed. Confidence is stored as the enum name, which ParseNullableConfidenceLevel reads
    /// back ignoring case.
    /// </summary>
    async Task IAiJobStorageService.SaveResultAsync(AiJobResult result, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(result);
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                var now = DateTime.UtcNow.ToString("O");
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
UPDATE attribution_items
SET ai_result_json = @AiResultJson,
    result_json = @ResultJson,
    confidence = @Confidence,
    requires_review = @RequiresReview,
    updated_at_utc = @UpdatedAtUtc
WHERE job_id = @JobId
  AND file_id = @FileId
""",
                            new
                            {
                                JobId = result.JobId.ToString(),
                                FileId = result.FileId.ToString(),
                                AiResultJson = SerializeAiJobResult(result),
                                ResultJson = SerializeDraft(MapMetadataResult(result.MetadataResult)),
                                Confidence = result.Confidence.ToString(),
                                RequiresReview = result.RequiresReview ? 1 : 0,
                                UpdatedAtUtc = now,
                            },
                            cancellationToken: writeCt))
                    .ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards to the public cancel, so interface callers get the same per-item cancel and job
    /// recompute.
    /// </summary>
    Task IAiJobStorageService.CancelAsync(Guid jobId, CancellationToken ct)
    {
        return CancelJobAsync(jobId, ct);
    }

    Task IAiJobStorageService.RetryAsync(Guid jobId, bool failedOnly, CancellationToken ct)
    {
        return RetryJobAsync(jobId, failedOnly, ct);
    }

    Task IAiJobStorageService.RetryImagesAsync(Guid jobId, IReadOnlyList<Guid> fileIds, CancellationToken ct)
    {
        return RetryItemsAsync(jobId, fileIds, ct);
    }

    /// <summary>
    /// Derives the job row again from a count of its items by status. The connection passed in is
    /// the caller's, and this runs inside the caller's RunSerializedAsync callback. The update is
    /// written even when nothing has changed, so updated_at_utc always moves to now.
    /// </summary>
    private async Task RecomputeJobStatusAsync(
        SqliteConnection connection,
        Guid jobId,
        CancellationToken ct)
    {
        var rows = (await connection.QueryAsync<ItemStatusCountRow>(
                new CommandDefinition(
                    """
SELECT status AS Status, COUNT(*) AS Count
FROM attribution_items
WHERE job_id = @JobId
GROUP BY status
""",
                    new { JobId = jobId.ToString() },
                    cancellationToken: ct))
            .ConfigureAwait(false)).ToList();

        // Statuses not named below are part of totalItems only, which keeps the final equality
        // check from treating them as done.
        var totalItems = rows.Sum(row => row.Count);
        var pendingItems = GetCount(rows, AttributionItemStatus.Pending);
        var processingItems = GetCount(rows, AttributionItemStatus.Processing);
        var appliedItems = GetCount(rows, AttributionItemStatus.Applied);
        var approvedItems = GetCount(rows, AttributionItemStatus.Approved);
        var pausedItems = GetCount(rows, AttributionItemStatus.PausedDueToBalance);
        var failedItems = GetCount(rows, AttributionItemStatus.Failed);
        var cancelledItems = GetCount(rows, AttributionItemStatus.Cancelled);
        var needsReviewItems = GetCount(rows, AttributionItemStatus.NeedsReview);
        var completedItems = GetCount(rows, AttributionItemStatus.Completed);

        // The first matching rule wins. For example, Processing 1 and Pending 2 gives Processing.
        // Completed 3 and Failed 1 gives Failed. Cancelled 2 and Completed 1 gives Completed,
        // because the sum equals the total. All cancelled gives Cancelled. If a row has a status
        // text no rule counts, the sums fall short and the job ends up Pending.
        var jobStatus = totalItems == 0
            ? AttributionJobStatus.Pending
            : processingItems > 0
                ? AttributionJobStatus.Processing
                : pausedItems > 0
                    ? AttributionJobStatus.PausedDueToBalance
                : pendingItems > 0 || approvedItems > 0
                    ? AttributionJobStatus.Pending
                    : needsReviewItems > 0
                        ? AttributionJobStatus.AwaitingModeration
                    : cancelledItems == totalItems
                        ? AttributionJobStatus.Cancelled
                        : failedItems > 0
                            ? AttributionJobStatus.Failed
                            : completedItems + appliedItems + cancelledItems == totalItems
                                ? AttributionJobStatus.Completed
                                : AttributionJobStatus.Pending;

        var now = DateTime.UtcNow.ToString("O");
        // Any item past Pending sets a start candidate. COALESCE in the update keeps the first
        // start time ever written, and an all-Pending job passes NULL, which leaves an existing
        // value alone.
        var startedAtUtc = processingItems > 0 || completedItems > 0 || appliedItems > 0 || failedItems > 0 || needsReviewItems > 0 || approvedItems > 0 || cancelledItems > 0 || pausedItems > 0
            ? now
            : null;
        // Completion time is set for the settled statuses, AwaitingModeration included, and
        // written as NULL for the others. A job that goes back to Pending after a retry therefore
        // loses its completion time.
        var completedAtUtc = jobStatus is AttributionJobStatus.Completed
            or AttributionJobStatus.Cancelled
            or AttributionJobStatus.AwaitingModeration
            or AttributionJobStatus.Failed
            ? now
            : null;

        // The job error is the first Failed item's error in queue order, or else the first paused
        // item's error. With neither, NULL is written, so an older job error is cleared.
        var jobErrorMessage = failedItems > 0
            ? await connection.ExecuteScalarAsync<string?>(
                    new CommandDefinition(
                        """
SELECT error
FROM attribution_items
WHERE job_id = @JobId
  AND status = 'Failed'
  AND error IS NOT NULL
ORDER BY queue_order
LIMIT 1
""",
                        new { JobId = jobId.ToString() },
                        cancellationToken: ct))
                .ConfigureAwait(false)
            : pausedItems > 0
                ? await connection.ExecuteScalarAsync<string?>(
                        new CommandDefinition(
                            """
SELECT error
FROM attribution_items
WHERE job_id = @JobId
  AND status = @PausedStatus
  AND error IS NOT NULL
ORDER BY queue_order
LIMIT 1
""",
                            new
                            {
                                JobId = jobId.ToString(),
                                PausedStatus = ToStatusValue(AttributionItemStatus.PausedDueToBalance),
                            },
                            cancellationToken: ct))
                        .ConfigureAwait(false)
                    : null;

        await connection.ExecuteAsync(
                new CommandDefinition(
                    """
UPDATE attribution_jobs
SET status = @Status,
    updated_at_utc = @UpdatedAtUtc,
    started_at_utc = COALESCE(started_at_utc, @StartedAtUtc),
    completed_at_utc = @CompletedAtUtc,
    error_message = @ErrorMessage
WHERE job_id = @JobId
""",
                    new
                    {
                        JobId = jobId.ToString(),
                        Status = ToStatusValue(jobStatus),
                        UpdatedAtUtc = now,
                        StartedAtUtc = startedAtUtc,
                        CompletedAtUtc = completedAtUtc,
                        ErrorMessage = NullIfWhiteSpace(jobErrorMessage),
                    },
                    cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Compares stored status text to the enum name ignoring case, and a status with no rows counts
    /// as 0.
    /// </summary>
    private static int GetCount(IEnumerable<ItemStatusCountRow> rows, AttributionItemStatus status)
    {
        return rows.FirstOrDefault(row => string.Equals(row.Status, ToStatusValue(status), StringComparison.OrdinalIgnoreCase))?.Count ?? 0;
    }

    /// <summary>
    /// requires_moderation is stored as 0 or 1, and any non-zero value maps to true. Text columns
    /// that cannot be parsed fall back to the defaults of the Parse helpers instead of throwing,
    /// while Guid.Parse on a malformed job id does throw.
    /// </summary>
    private static AttributionJobRecord MapJob(AttributionJobRow row)
    {
        return new AttributionJobRecord
        {
            JobId = Guid.Parse(row.JobId),
            Mode = ParseJobMode(row.Mode),
            Settings = ParseSettings(row.SettingsJson),
            Status = ParseJobStatus(row.Status),
            CreatedAtUtc = ParseUtc(row.CreatedAtUtc),
            UpdatedAtUtc = ParseNullableUtc(row.UpdatedAtUtc),
            StartedAtUtc = ParseNullableUtc(row.StartedAtUtc),
            CompletedAtUtc = ParseNullableUtc(row.CompletedAtUtc),
            ErrorMessage = row.ErrorMessage,
            TargetCount = row.TargetCount,
            RequiresModeration = row.RequiresModeration != 0,
            UserHint = row.UserHint,
            StyleId = row.StyleId,
            AiMode = ParseAiMode(row.AiMode),
            ImageCount = row.ImageCount,
            TotalItems = row.TotalItems,
            CompletedItems = row.CompletedItems,
            FailedItems = row.FailedItems,
            NeedsReviewItems = row.NeedsReviewItems,
            AppliedItems = row.AppliedItems,
        };
    }

    /// <summary>
    /// Both stored JSON forms are also deserialized, so Result and AiResult are null when their
    /// text is missing or cannot be read, while ResultJson and AiResultJson keep the raw text.
    /// </summary>
    private static AttributionItemRecord MapItem(AttributionItemRow row)
    {
        return new AttributionItemRecord
        {
            ItemId = Guid.Parse(row.ItemId),
            JobId = Guid.Parse(row.JobId),
            FileId = Guid.Parse(row.FileId),
            CatalogId = Guid.Parse(row.CatalogId),
            CatalogFolderPath = row.CatalogFolderPath,
            CatalogDatabasePath = row.CatalogDatabasePath,
            FilePath = row.FilePath,
            RelativePath = row.RelativePath,
            QueueOrder = row.QueueOrder,
            Status = ParseItemStatus(row.Status),
            ResultJson = row.ResultJson,
            Result = DeserializeDraft(row.ResultJson),
            AiResultJson = row.AiResultJson,
            AiResult = DeserializeAiJobResult(row.AiResultJson),
            Error = row.Error,
            CreatedAtUtc = ParseUtc(row.CreatedAtUtc),
            UpdatedAtUtc = ParseNullableUtc(row.UpdatedAtUtc),
            StartedAtUtc = ParseNullableUtc(row.StartedAtUtc),
            CompletedAtUtc = ParseNullableUtc(row.CompletedAtUtc),
            Confidence = ParseNullableConfidenceLevel(row.Confidence),
            RequiresReview = row.RequiresReview != 0,
        };
    }

    /// <summary>
    /// Provider and model come from the job's settings JSON. A blank provider shows
    /// DefaultProviderType and a blank model becomes null. The catalog database path, draft and AI
    /// result are not copied to the list record.
    /// </summary>
    private static AttributionQueueListItemRecord MapQueueListItem(AttributionQueueListItemRow row)
    {
        var settings = ParseSettings(row.SettingsJson);
        return new AttributionQueueListItemRecord
        {
            JobId = Guid.Parse(row.JobId),
            ItemId = Guid.Parse(row.ItemId),
            FileId = Guid.Parse(row.FileId),
            CatalogId = Guid.Parse(row.CatalogId),
            CatalogFolderPath = row.CatalogFolderPath,
            FilePath = row.FilePath,
            RelativePath = row.RelativePath,
            ProviderType = string.IsNullOrWhiteSpace(settings.ProviderType)
                ? DefaultProviderType
                : settings.ProviderType,
            ModelName = string.IsNullOrWhiteSpace(settings.ModelName) ? null : settings.ModelName,
            Status = ParseItemStatus(row.Status),
            Error = row.Error,
            CreatedAtUtc = ParseUtc(row.CreatedAtUtc),
            UpdatedAtUtc = ParseNullableUtc(row.UpdatedAtUtc),
        };
    }

    /// <summary>
    /// Missing or unreadable JSON, and JSON that is the literal null, all give a default settings
    /// object, so callers never get null.
    /// </summary>
    private static AttributionJobSettings ParseSettings(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new AttributionJobSettings();
        }

        try
        {
            return JsonSerializer.Deserialize<AttributionJobSettings>(json, JsonOptions) ?? new AttributionJobSettings();
        }
        catch
        {
            return new AttributionJobSettings();
        }
    }

    /// <summary>
    /// Any exception during deserialization becomes null, so a malformed stored draft looks the
    /// same as no draft.
    /// </summary>
    private static AttributionMetadataDraft? DeserializeDraft(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<AttributionMetadataDraft>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A null draft gives null, which callers write to result_json and so clear the stored draft.
    /// </summary>
    private static string? SerializeDraft(AttributionMetadataDraft? draft)
    {
        return draft is null ? null : JsonSerializer.Serialize(draft, JsonOptions);
    }

    private static string? SerializeAiJobResult(AiJobResult? result)
    {
        return result is null ? null : JsonSerializer.Serialize(result, JsonOptions);
    }

    private static AiJobResult? DeserializeAiJobResult(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<AiJobResult>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// RoundtripKind keeps the trailing Z of the stored "O" text, so the result has
    /// DateTimeKind.Utc. Text that cannot be parsed becomes the current time instead of throwing.
    /// </summary>
    private static DateTime ParseUtc(string value)
    {
        return DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out var parsed) ? parsed : DateTime.UtcNow;
    }

    /// <summary>
    /// Blank or unparseable text becomes null instead of throwing.
    /// </summary>
    private static DateTime? ParseNullableUtc(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed
                : null;
    }

    /// <summary>
    /// Parses the stored confidence name ignoring case. Blank or unknown text gives null, which
    /// MapAiJobResult turns into Medium when it builds a result from a draft.
    /// </summary>
    private static ConfidenceLevel? ParseNullableConfidenceLevel(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : Enum.TryParse<ConfidenceLevel>(value, ignoreCase: true, out var parsed)
                ? parsed
                : null;
    }

    private static string ToModeValue(AttributionJobMode mode)
    {
        return mode.ToString();
    }

    /// <summary>
    /// The enum name is the stored form. Renaming an enum member changes the stored text and breaks
    /// the SQL literals in this class and the rows already stored.
    /// </summary>
    private static string ToStatusValue(AttributionJobStatus status)
    {
        return status.ToString();
    }

    private static string ToStatusValue(AttributionItemStatus status)
    {
        return status.ToString();
    }

    /// <summary>
    /// Enum.TryParse ignores case and also accepts numeric text. Anything else falls back to Batch,
    /// and the sibling parsers fall back to Pending or Balanced.
    /// </summary>
    private static AttributionJobMode ParseJobMode(string value)
    {
        return Enum.TryParse<AttributionJobMode>(value, ignoreCase: true, out var parsed) ? parsed : AttributionJobMode.Batch;
    }

    private static AttributionJobStatus ParseJobStatus(string value)
    {
        return Enum.TryParse<AttributionJobStatus>(value, ignoreCase: true, out var parsed) ? parsed : AttributionJobStatus.Pending;
    }

    private static AttributionItemStatus ParseItemStatus(string value)
    {
        return Enum.TryParse<AttributionItemStatus>(value, ignoreCase: true, out var parsed) ? parsed : AttributionItemStatus.Pending;
    }

    private static AiMode ParseAiMode(string? value)
    {
        return Enum.TryParse<AiMode>(value, ignoreCase: true, out var parsed) ? parsed : AiMode.Balanced;
    }

    /// <summary>
    /// Property names match the SQL column aliases, so Dapper can fill them. The five count
    /// properties come from the COUNT and SUM columns of the job queries.
    /// </summary>
    private sealed class AttributionJobRow
    {
        public string JobId { get; set; } = string.Empty;
        public string Mode { get; set; } = string.Empty;
        public string SettingsJson { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string CreatedAtUtc { get; set; } = string.Empty;
        public string? UpdatedAtUtc { get; set; }
        public string? StartedAtUtc { get; set; }
        public string? CompletedAtUtc { get; set; }
        public string? ErrorMessage { get; set; }
        public int TargetCount { get; set; }
        public int RequiresModeration { get; set; }
        public string? UserHint { get; set; }
        public string? StyleId { get; set; }
        public string? AiMode { get; set; }
        public int ImageCount { get; set; }
        public int TotalItems { get; set; }
        public int CompletedItems { get; set; }
        public int FailedItems { get; set; }
        public int NeedsReviewItems { get; set; }
        public int AppliedItems { get; set; }
    }

    /// <summary>
    /// Not sealed because the claim row and the queue list row extend it. Properties a query does
    /// not select keep their initial values.
    /// </summary>
    private class AttributionItemRow
    {
        public string ItemId { get; set; } = string.Empty;
        public string JobId { get; set; } = string.Empty;
        public string FileId { get; set; } = string.Empty;
        public string CatalogId { get; set; } = string.Empty;
        public string CatalogFolderPath { get; set; } = string.Empty;
        public string CatalogDatabasePath { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string RelativePath { get; set; } = string.Empty;
        public int QueueOrder { get; set; }
        public string Status { get; set; } = string.Empty;
        public string? ResultJson { get; set; }
        public string? AiResultJson { get; set; }
        public string? Error { get; set; }
        public string CreatedAtUtc { get; set; } = string.Empty;
        public string? UpdatedAtUtc { get; set; }
        public string? StartedAtUtc { get; set; }
        public string? CompletedAtUtc { get; set; }
        public string? Confidence { get; set; }
        public int RequiresReview { get; set; }
    }

    /// <summary>
    /// Adds the job columns of the claim query with a Job prefix. The claim query does not select
    /// ai_result_json, confidence, requires_review or the item start and completion times, so those
    /// inherited properties stay unset.
    /// </summary>
    private sealed class AttributionClaimRow : AttributionItemRow
    {
        public string JobMode { get; set; } = string.Empty;
        public string JobSettingsJson { get; set; } = string.Empty;
        public string JobStatus { get; set; } = string.Empty;
        public string JobCreatedAtUtc { get; set; } = string.Empty;
        public string? JobUpdatedAtUtc { get; set; }
        public string? JobStartedAtUtc { get; set; }
        public string? JobCompletedAtUtc { get; set; }
        public string? JobErrorMessage { get; set; }
        public int JobTargetCount { get; set; }
        public int JobRequiresModeration { get; set; }
        public string? JobUserHint { get; set; }
        public string? JobStyleId { get; set; }
        public string? JobAiMode { get; set; }
        public int JobImageCount { get; set; }
    }

    /// <summary>
    /// Adds the job's settings JSON so the queue list can show provider and model.
    /// </summary>
    private sealed class AttributionQueueListItemRow : AttributionItemRow
    {
        public string? SettingsJson { get; set; }
    }

    /// <summary>
    /// Shared by the open-location query and the folder cancel query. The folder cancel query
    /// selects no catalog_folder_path, so that property is not filled there.
    /// </summary>
    private sealed class FolderCancelCandidateRow
    {
        public string ItemId { get; set; } = string.Empty;
        public string JobId { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string CatalogFolderPath { get; set; } = string.Empty;
    }

    /// <summary>
    /// Start-up recovery: every Processing item and every Processing job goes back to Pending.
    /// Items keep their started_at_utc, which a later claim keeps through COALESCE. No job is
    /// recomputed, so a job whose items were not Processing keeps its status.
    /// </summary>
    private async Task<int> RecoverInterruptedJobsCoreAsync(CancellationToken ct)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        return await SqliteWriteCoordinator.RunSerializedAsync(
            _settingsDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator
                    .OpenConfiguredConnectionAsync(_settingsDatabasePath, writeCt)
                    .ConfigureAwait(false);

                var now = DateTime.UtcNow.ToString("O");
                var affectedItems = await connection.ExecuteAsync(
                        """
UPDATE attribution_items
SET status = @PendingStatus,
    updated_at_utc = @UpdatedAtUtc
WHERE status = @ProcessingStatus
""",
                        new
                        {
                            PendingStatus = ToStatusValue(AttributionItemStatus.Pending),
                            ProcessingStatus = ToStatusValue(AttributionItemStatus.Processing),
                            UpdatedAtUtc = now,
                        })
                    .ConfigureAwait(false);

                var affectedJobs = await connection.ExecuteAsync(
                        """
UPDATE attribution_jobs
SET status = @PendingStatus,
    updated_at_utc = @UpdatedAtUtc,
    completed_at_utc = NULL
WHERE status = @ProcessingStatus
""",
                        new
                        {
                            PendingStatus = ToStatusValue(AttributionJobStatus.Pending),
                            ProcessingStatus = ToStatusValue(AttributionJobStatus.Processing),
                            UpdatedAtUtc = now,
                        })
                    .ConfigureAwait(false);

                // The larger of the two counts, so three Processing items in one job report 3.
                return Math.Max(affectedJobs, affectedItems);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds each listed column that is missing, in order, after the tables exist. SQLite only adds
    /// a NOT NULL column when it has a non-null default, so every NOT NULL definition here carries
    /// a DEFAULT, and a new one added here needs one too.
    /// </summary>
    private static async Task EnsureSchemaUpgradesAsync(SqliteConnection connection, CancellationToken ct)
    {
        await EnsureColumnAsync(connection, "attribution_jobs", "started_at_utc", "TEXT NULL", ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "attribution_jobs", "completed_at_utc", "TEXT NULL", ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "attribution_jobs", "error_message", "TEXT NULL", ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "attribution_jobs", "target_count", "INTEGER NOT NULL DEFAULT 40", ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "attribution_jobs", "requires_moderation", "INTEGER NOT NULL DEFAULT 1 CHECK (requires_moderation IN (0, 1))", ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "attribution_jobs", "user_hint", "TEXT NULL", ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "attribution_jobs", "style_id", "TEXT NULL", ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "attribution_jobs", "ai_mode", "TEXT NOT NULL DEFAULT 'Balanced'", ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "attribution_jobs", "image_count", "INTEGER NOT NULL DEFAULT 0", ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "attribution_items", "ai_result_json", "TEXT NULL", ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "attribution_items", "started_at_utc", "TEXT NULL", ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "attribution_items", "completed_at_utc", "TEXT NULL", ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "attribution_items", "confidence", "TEXT NULL", ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "attribution_items", "requires_review", "INTEGER NOT NULL DEFAULT 0 CHECK (requires_review IN (0, 1))", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Table and column names go straight into the SQL text instead of being passed as parameters.
    /// The callers here only pass fixed literals. The lookup ignores case, as SQLite does for
    /// identifiers, so a column that differs only in case counts as present.
    /// </summary>
    private static async Task EnsureColumnAsync(
        SqliteConnection connection,
        string tableName,
        string columnName,
        string definition,
        CancellationToken ct)
    {
        var columns = await connection.QueryAsync<TableInfoRow>(
                new CommandDefinition(
                    $"PRAGMA table_info({tableName})",
                    cancellationToken: ct))
            .ConfigureAwait(false);
        var existingColumns = columns.Select(row => row.Name).ToList();
        if (existingColumns.Any(name => string.Equals(name, columnName, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        await connection.ExecuteAsync(
                new CommandDefinition(
                    $"ALTER TABLE {tableName} ADD COLUMN {columnName} {definition}",
                    cancellationToken: ct))
            .ConfigureAwait(false);
    }

    private sealed class ItemStatusCountRow
    {
        public int Count { get; set; }
        public string Status { get; set; } = string.Empty;
    }

    private sealed class TableInfoRow
    {
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Blank text becomes null. Any other text is trimmed, so stored errors and hints never carry
    /// leading or trailing spaces.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// If FolderPaths.Normalize throws, the fallback trims whitespace and then trailing separators,
    /// so "C:\Photos\ " becomes "C:\Photos".
    /// </summary>
    private static string NormalizePath(string path)
    {
        try
        {
            return FolderPaths.Normalize(path);
        }
        catch
        {
            return path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    /// <summary>
    /// A separator is appended to the root before the prefix test, so that a sibling sharing a
    /// prefix does not match. With root C:\Photos, C:\Photos\trip\a.jpg matches and
    /// C:\Photos-old\a.jpg does not. Both forward and back separators are accepted, and case is
    /// ignored.
    /// </summary>
    private static bool IsSameOrDescendantPath(string candidatePath, string rootPath)
    {
        if (string.IsNullOrWhiteSpace(candidatePath) || string.IsNullOrWhiteSpace(rootPath))
        {
            return false;
        }

        var normalizedCandidate = NormalizePath(candidatePath);
        var normalizedRoot = NormalizePath(rootPath);
        return string.Equals(normalizedCandidate, normalizedRoot, StringComparison.OrdinalIgnoreCase)
               || normalizedCandidate.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               || normalizedCandidate.StartsWith(normalizedRoot + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These statuses get a completion time in SetItemStatusAsync. NeedsReview, Approved and
    /// PausedDueToBalance do not, and they count as open in the cancel queries.
    /// </summary>
    private static bool IsTerminalStatus(AttributionItemStatus status)
    {
        return status is AttributionItemStatus.Completed or AttributionItemStatus.Failed or AttributionItemStatus.Applied or AttributionItemStatus.Cancelled;
    }

    /// <summary>
    /// Unlike IsTerminalStatus for items, Review counts as terminal here, so the interface update
    /// methods set a completion time for it.
    /// </summary>
    private static bool IsTerminalState(AiJobState state)
    {
        return state is AiJobState.Error or AiJobState.Review or AiJobState.Applied or AiJobState.Cancelled or AiJobState.Done;
    }

    /// <summary>
    /// A SingleFile job type becomes Single mode, and every other type becomes Batch. The request's
    /// images become the items directly.
    /// </summary>
    private static AttributionJobRequest BuildAttributionJobRequest(AiJobRequest request)
    {
        return new AttributionJobRequest
        {
            Mode = request.JobType == AiJobType.SingleFile ? AttributionJobMode.Single : AttributionJobMode.Batch,
            Settings = new AttributionJobSettings
            {
                Prompt = BuildPromptSettings(request),
                Execution = BuildExecutionSettings(request),
            },
            Items = request.Images,
        };
    }

    /// <summary>
    /// Explicit request values win over the raw prompt settings: a positive TargetCount replaces
    /// KeywordsCount, a non-blank UserHint, trimmed, replaces PromptHint, and a recognized StyleId
    /// replaces Style. AiMode always comes from request.Mode, and the remaining fields are copied.
    /// </summary>
    private static AttributionPromptSettings BuildPromptSettings(AiJobRequest request)
    {
        var rawPrompt = request.PromptSettings ?? new AttributionPromptSettings();
        var legacyStyle = ParseLegacyStyle(rawPrompt.Style, request.StyleId);

        return new AttributionPromptSettings
        {
            KeywordsCount = request.TargetCount > 0 ? request.TargetCount : rawPrompt.KeywordsCount,
            MaxTokens = rawPrompt.MaxTokens,
            ModelRetryRequests = rawPrompt.ModelRetryRequests,
            KeywordTopUpRequests = rawPrompt.KeywordTopUpRequests,
            SingleWordKeywordsOnly = rawPrompt.SingleWordKeywordsOnly,
            Language = rawPrompt.Language,
            AiMode = request.Mode,
            Style = legacyStyle,
            Tone = rawPrompt.Tone,
            RequiredKeywords = rawPrompt.RequiredKeywords,
            ExcludedKeywords = rawPrompt.ExcludedKeywords,
            PlaceHint = rawPrompt.PlaceHint,
            ObjectHint = rawPrompt.ObjectHint,
            PromptHint = string.IsNullOrWhiteSpace(request.UserHint)
                ? rawPrompt.PromptHint
                : request.UserHint.Trim(),
            ContextHint = rawPrompt.ContextHint,
            ContextHintIsAuthoritative = rawPrompt.ContextHintIsAuthoritative,
        };
    }

    /// <summary>
    /// The request's RequiresModeration always replaces the raw moderation setting, and the other
    /// execution options are copied as they are.
    /// </summary>
    private static AttributionExecutionSettings BuildExecutionSettings(AiJobRequest request)
    {
        var rawExecution = request.ExecutionSettings ?? new AttributionExecutionSettings();
        return new AttributionExecutionSettings
        {
            ModerateBeforeApplying = request.RequiresModeration,
            OverwriteExistingMetadata = rawExecution.OverwriteExistingMetadata,
            SkipAlreadyFilledFiles = rawExecution.SkipAlreadyFilledFiles,
            WriteToFile = rawExecution.WriteToFile,
            StoreDraftOnly = rawExecution.StoreDraftOnly,
        };
    }

    /// <summary>
    /// Matching trims and lowercases the id, so " SEO " gives Shutterstock. A blank or unknown id
    /// keeps the fallback style.
    /// </summary>
    private static AttributionPromptStyle ParseLegacyStyle(AttributionPromptStyle fallback, string? styleId)
    {
        if (string.IsNullOrWhiteSpace(styleId))
        {
            return fallback;
        }

        return styleId.Trim().ToLowerInvariant() switch
        {
            "adobe" or "neutral" => AttributionPromptStyle.AdobeStock,
            "shutterstock" or "seo" => AttributionPromptStyle.Shutterstock,
            "editorial" or "creative" => AttributionPromptStyle.Editorial,
            "minimal" => AttributionPromptStyle.Minimal,
            _ => fallback,
        };
    }

    /// <summary>
    /// Maps a style back to an id. AdobeStock and any style not listed give "adobe", so "neutral"
    /// passed through ParseLegacyStyle comes back as "adobe".
    /// </summary>
    private static string? GetStyleId(AttributionPromptStyle style)
    {
        return style switch
        {
            AttributionPromptStyle.Shutterstock => "shutterstock",
            AttributionPromptStyle.Editorial => "editorial",
            AttributionPromptStyle.Minimal => "minimal",
            _ => "adobe",
        };
    }

    /// <summary>
    /// Column values win and settings fill the gaps. A TargetCount or ImageCount of 0 falls back to
    /// the settings keyword count or to the item total, and a blank hint or style falls back to the
    /// prompt settings. Moderation is required if either the column or the settings say so.
    /// </summary>
    private static AiJobInfo MapAiJob(AttributionJobRecord job)
    {
        return new AiJobInfo
        {
            JobId = job.JobId,
            JobType = MapAiJobType(job),
            State = MapAiJobState(job),
            CreatedUtc = job.CreatedAtUtc,
            StartedUtc = job.StartedAtUtc,
            CompletedUtc = job.CompletedAtUtc,
            ErrorMessage = job.ErrorMessage,
            TargetCount = job.TargetCount > 0 ? job.TargetCount : job.Settings.Prompt.EffectiveKeywordsCount,
            RequiresModeration = job.RequiresModeration || job.Settings.Execution.ModerateBeforeApplying,
            UserHint = string.IsNullOrWhiteSpace(job.UserHint)
                ? job.Settings.Prompt.PromptHint
                : job.UserHint,
            StyleId = string.IsNullOrWhiteSpace(job.StyleId)
                ? GetStyleId(job.Settings.Prompt.Style)
                : job.StyleId,
            Mode = job.AiMode,
            ImageCount = job.ImageCount > 0 ? job.ImageCount : job.TotalItems,
        };
    }

    private static AiJobImageInfo MapAiJobImage(AttributionItemRecord item)
    {
        return new AiJobImageInfo
        {
            JobId = item.JobId,
            FileId = item.FileId,
            RelativePath = item.RelativePath,
            State = MapAiJobState(item.Status),
        };
    }

    /// <summary>
    /// A stored AI result is used first, with job and file ids taken from the item and the relative
    /// path filled in from the item when blank. Otherwise a result is built from the draft. An item
    /// with neither gives null.
    /// </summary>
    private static AiJobResult? MapAiJobResult(AttributionItemRecord item)
    {
        if (item.AiResult is not null)
        {
            return new AiJobResult
            {
                JobId = item.JobId,
                FileId = item.FileId,
                RelativePath = string.IsNullOrWhiteSpace(item.AiResult.RelativePath) ? item.RelativePath : item.AiResult.RelativePath,
                MetadataResult = item.AiResult.MetadataResult,
                FinalKeywords = item.AiResult.FinalKeywords,
                Confidence = item.AiResult.Confidence,
                QualityResult = item.AiResult.QualityResult,
                RequiresReview = item.AiResult.RequiresReview,
            };
        }

        if (item.Result is null)
        {
            return null;
        }

        // Missing confidence becomes Medium. Every draft keyword becomes an accepted KeywordScore
        // with score 0 and that confidence, and there is no quality result.
        var confidence = item.Confidence ?? ConfidenceLevel.Medium;
        var finalKeywords = item.Result.Keywords
            .Select(keyword => new KeywordScore
            {
                Keyword = keyword,
                FinalScore = 0,
                ConfidenceLevel = confidence,
                Accepted = true,
            })
            .ToArray();

        return new AiJobResult
        {
            JobId = item.JobId,
            FileId = item.FileId,
            RelativePath = item.RelativePath,
            MetadataResult = MapFinalMetadata(item.Result),
            FinalKeywords = finalKeywords,
            Confidence = confidence,
            QualityResult = null,
            RequiresReview = item.RequiresReview || item.Status == AttributionItemStatus.NeedsReview,
        };
    }

    /// <summary>
    /// Copies the draft fields into FinalMetadata. MapMetadataResult below does the same copy in
    /// the other direction.
    /// </summary>
    private static FinalMetadata MapFinalMetadata(AttributionMetadataDraft draft)
    {
        return new FinalMetadata
        {
            Title = draft.Title,
            Headline = draft.Headline,
            Description = draft.Description,
            PrimaryCategory = draft.PrimaryCategory,
            SupplementalCategories = draft.SupplementalCategories,
            Keywords = draft.Keywords,
        };
    }

    private static AttributionMetadataDraft MapMetadataResult(FinalMetadata metadata)
    {
        return new AttributionMetadataDraft
        {
            Title = metadata.Title,
            Headline = metadata.Headline,
            Description = metadata.Description,
            PrimaryCategory = metadata.PrimaryCategory,
            SupplementalCategories = metadata.SupplementalCategories,
            Keywords = metadata.Keywords,
        };
    }

    /// <summary>
    /// Single mode always gives SingleFile. A Batch job with at most one image and at most one item
    /// gives SingleImage, for example ImageCount 1 and TotalItems 1, or ImageCount 0 and TotalItems
    /// 1. Everything else is Batch.
    /// </summary>
    private static AiJobType MapAiJobType(AttributionJobRecord job)
    {
        return job.Mode == AttributionJobMode.Single
            ? AiJobType.SingleFile
            : job.ImageCount <= 1 && job.TotalItems <= 1
                ? AiJobType.SingleImage
                : AiJobType.Batch;
    }

    /// <summary>
    /// A job whose items are all Applied is stored as Completed by the recompute but reported as
    /// Applied. With 3 of 3 Applied the state is Applied, while 2 Applied and 1 Completed gives
    /// Done.
    /// </summary>
    private static AiJobState MapAiJobState(AttributionJobRecord job)
    {
        if (job.TotalItems > 0 && job.AppliedItems == job.TotalItems)
        {
            return AiJobState.Applied;
        }

        return job.Status switch
        {
            AttributionJobStatus.Pending => AiJobState.Pending,
            AttributionJobStatus.Processing => AiJobState.Processing,
            AttributionJobStatus.AwaitingModeration => AiJobState.Review,
            AttributionJobStatus.Completed => AiJobState.Done,
            AttributionJobStatus.Failed => AiJobState.Error,
            AttributionJobStatus.Cancelled => AiJobState.Cancelled,
            AttributionJobStatus.PausedDueToBalance => AiJobState.PausedDueToBalance,
            _ => AiJobState.Pending,
        };
    }

    /// <summary>
    /// Both NeedsReview and Approved are reported as Review, so interface callers cannot tell an
    /// approved item from one still waiting.
    /// </summary>
    private static AiJobState MapAiJobState(AttributionItemStatus status)
    {
        return status switch
        {
            AttributionItemStatus.Pending => AiJobState.Pending,
            AttributionItemStatus.Processing => AiJobState.Processing,
            AttributionItemStatus.NeedsReview or AttributionItemStatus.Approved => AiJobState.Review,
            AttributionItemStatus.Failed => AiJobState.Error,
            AttributionItemStatus.Completed => AiJobState.Done,
            AttributionItemStatus.Applied => AiJobState.Applied,
            AttributionItemStatus.Cancelled => AiJobState.Cancelled,
            AttributionItemStatus.PausedDueToBalance => AiJobState.PausedDueToBalance,
            _ => AiJobState.Pending,
        };
    }

    /// <summary>
    /// Done and Applied both store Completed. An Applied state written here therefore reads back as
    /// Done unless every item of the job is Applied.
    /// </summary>
    private static AttributionJobStatus MapAttributionJobStatus(AiJobState state)
    {
        return state switch
        {
            AiJobState.Pending => AttributionJobStatus.Pending,
            AiJobState.Processing => AttributionJobStatus.Processing,
            AiJobState.Review => AttributionJobStatus.AwaitingModeration,
            AiJobState.Done or AiJobState.Applied => AttributionJobStatus.Completed,
            AiJobState.Error => AttributionJobStatus.Failed,
            AiJobState.Cancelled => AttributionJobStatus.Cancelled,
            AiJobState.PausedDueToBalance => AttributionJobStatus.PausedDueToBalance,
            _ => AttributionJobStatus.Pending,
        };
    }

    /// <summary>
    /// No AI state maps to Approved, so items only reach Approved through ApproveItemAsync.
    /// </summary>
    private static AttributionItemStatus MapAttributionItemStatus(AiJobState state)
    {
        return state switch
        {
            AiJobState.Pending => AttributionItemStatus.Pending,
            AiJobState.Processing => AttributionItemStatus.Processing,
            AiJobState.Review => AttributionItemStatus.NeedsReview,
            AiJobState.Done => AttributionItemStatus.Completed,
            AiJobState.Applied => AttributionItemStatus.Applied,
            AiJobState.Error => AttributionItemStatus.Failed,
            AiJobState.Cancelled => AttributionItemStatus.Cancelled,
            AiJobState.PausedDueToBalance => AttributionItemStatus.PausedDueToBalance,
            _ => AttributionItemStatus.Pending,
        };
    }
}
