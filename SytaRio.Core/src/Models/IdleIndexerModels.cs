/*
 * Data shapes for an idle indexer: the snapshot classes are init-only and report overall and
 * per-folder state, while the device map and folder map entry have setters so one instance can be
 * changed in place. These are classes, not records, so equality is by reference.
 */
using System;
using System.Collections.Generic;

namespace SytaRio.Core.Models;

public sealed class IdleIndexerResourceSnapshot
{
    public Guid? CatalogId { get; init; }

    public required string FolderPath { get; init; }

    public bool IsEnabled { get; init; }

    public string? DisabledReason { get; init; }

    public DateTime? DisabledAtUtc { get; init; }

    public DateTime? LastAttemptUtc { get; init; }

    public DateTime? LastIncompleteUtc { get; init; }

    public DateTime? LastSuccessUtc { get; init; }

    public DateTime? PriorityQueuedAtUtc { get; init; }

    public DateTime? NextUnavailableProbeUtc { get; init; }

    public DateTime? LastFingerprintBackfillUtc { get; init; }

    public DateTime? LastContentHashBackfillUtc { get; init; }

    public DateTime? LastMetadataBaselineUtc { get; init; }

    public string? LastError { get; init; }

    public CatalogSearchIndexState? SearchIndexState { get; init; }

    /// <summary>
    /// The percentage is a separate value and is not computed here from the processed and total
    /// counts, so 50 of 200 files shows 25 only if whoever builds the snapshot sets it.
    /// </summary>
    public int SearchIndexProgressPercent { get; init; }

    public int SearchIndexProcessedFiles { get; init; }

    public int SearchIndexTotalFiles { get; init; }
}

public sealed class IdleIndexerSnapshot
{
    public bool IsEnabled { get; init; }

    public bool IsBusy { get; init; }

    public IdleIndexerWorkKind CurrentWorkKind { get; init; }

    public string? CurrentFolderPath { get; init; }

    public string? CurrentSearchRebuildCatalogPath { get; init; }

    public DateTime? LastCycleUtc { get; init; }

    public bool RebuildAllActive { get; init; }

    public DateTime? RebuildAllStartedUtc { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a snapshot with no resources never exposes null.
    /// </summary>
    public IReadOnlyList<IdleIndexerResourceSnapshot> Resources { get; init; } = [];
}

public sealed class IdleIndexerDeviceMap
{
    public required string DeviceKey { get; init; }

    public required string RootPath { get; init; }

    public required string DriveType { get; init; }

    /// <summary>
    /// From here on the members have setters, while DeviceKey, RootPath and DriveType stay fixed
    /// once the object is built.
    /// </summary>
    public IdleIndexerDeviceMapState State { get; set; }

    public DateTime? LastSeenUtc { get; set; }

    public DateTime? LastMapStartedUtc { get; set; }

    public DateTime? LastMapCompletedUtc { get; set; }

    public DateTime? MapExpiryUtc { get; set; }

    public string? LastCompletedPath { get; set; }

    public string? CurrentGenerationId { get; set; }

    /// <summary>
    /// Settable as a whole list, so changing the frontier means assigning a new list.
    /// </summary>
    public IReadOnlyList<string> FrontierPaths { get; set; } = [];

    public string? LastError { get; set; }
}

public sealed class IdleIndexerFolderMapEntry
{
    public required string FolderPath { get; init; }

    public required string DeviceKey { get; init; }

    public string? ParentPath { get; init; }

    /// <summary>
    /// A free-form string defaulting to "Mapped", unlike the enum used for the device map state, so
    /// the compiler does not check its values.
    /// </summary>
    public string State { get; set; } = "Mapped";

    public DateTime? LastSeenUtc { get; set; }

    public DateTime? LastIndexCheckUtc { get; set; }

    public DateTime? NextProbeUtc { get; set; }

    public int ImageFileCount { get; set; }

    public int OtherFileCount { get; set; }

    public int SubfolderCount { get; set; }

    public bool HasCatalog { get; set; }

    public string? GenerationId { get; set; }

    public string? LastError { get; set; }
}
