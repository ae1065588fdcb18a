/*
 * Three immutable data records describe managed local AI state: a full environment snapshot,
 * metadata about installed runtimes, and per-component update status. They hold values only, with
 * no behavior of their own. Being records, two instances compare equal when all their property
 * values match.
 */
using System;
using System.Collections.Generic;

namespace SytaRio.Core.Models;

/// <summary>
/// Every property has a default: empty strings and empty arrays. A snapshot built with only some
/// properties set never exposes null for the rest.
/// </summary>
public sealed record LocalAiEnvironmentSnapshot
{
    public string RecommendedRuntimeId { get; init; } = string.Empty;
    public string SelectedRuntimeId { get; init; } = string.Empty;
    public string RecommendedRuntimeDisplayName { get; init; } = string.Empty;
    public IReadOnlyList<LocalAiRuntimeOption> RuntimeOptions { get; init; } = Array.Empty<LocalAiRuntimeOption>();
    public string HardwareSummary { get; init; } = string.Empty;
    public string RecommendedPackId { get; init; } = string.Empty;
    public string RecommendedPackDisplayName { get; init; } = string.Empty;
    public string ActivePackId { get; init; } = string.Empty;
    public string ActivePackDisplayName { get; init; } = string.Empty;
    public string UserSelectedPackId { get; init; } = string.Empty;
    public string RecommendationExplanation { get; init; } = string.Empty;
    public IReadOnlyList<LocalAiModelPackOption> ModelPackOptions { get; init; } = Array.Empty<LocalAiModelPackOption>();
    public IReadOnlyList<InstalledModelPack> InstalledModelPacks { get; init; } = Array.Empty<InstalledModelPack>();
    public bool ClipInstalled { get; init; }
    public bool OnnxRuntimeInstalled { get; init; }
    public bool ModelInstalled { get; init; }
    public bool RuntimeInstalled { get; init; }
    public bool ServerRunning { get; init; }
    public string ServerStatus { get; init; } = string.Empty;
    public string StorageRoot { get; init; } = string.Empty;
    public string ManagedBaseUrl { get; init; } = string.Empty;
    public string ManagedModelName { get; init; } = string.Empty;
    /// <summary>
    /// This defaults to true, so a snapshot that never sets it reads as supported, with an empty
    /// UnsupportedReason.
    /// </summary>
    public bool PlatformSupported { get; init; } = true;
    public string UnsupportedReason { get; init; } = string.Empty;
}

/// <summary>
/// Unlike the other records, these properties have no initializers. Unset strings stay null, and
/// UpdatedUtc stays DateTime.MinValue.
/// </summary>
public sealed record InstalledRuntimeMetadata
{
    public string LlamaRuntimeId { get; init; }
    public string LlamaVersion { get; init; }
    public string PreviousLlamaVersion { get; init; }
    public string OnnxVersion { get; init; }
    public string OnnxBackend { get; init; }
    public DateTime UpdatedUtc { get; init; }
}

public sealed record LocalAiRuntimeComponentUpdate
{
    public string Component { get; init; } = string.Empty;
    public string InstalledVersion { get; init; } = string.Empty;
    public string CurrentVersion { get; init; } = string.Empty;
    public bool IsInstalled { get; init; }
    /// <summary>
    /// UpdateAvailable is stored as given, not computed from InstalledVersion and CurrentVersion.
    /// Whoever builds the record must keep them consistent.
    /// </summary>
    public bool UpdateAvailable { get; init; }
    /// <summary>
    /// CanRollback and RollbackVersion are likewise independent values, with nothing here linking
    /// them.
    /// </summary>
    public bool CanRollback { get; init; }
    public string RollbackVersion { get; init; } = string.Empty;
}
