/*
 * Describes one downloadable runtime build: its identity, family, version, target OS,
 * architecture, backend, archive name, URL and format, plus companion archives and required files.
 * MatchesHost decides whether the entry fits a given host.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaRio.Core.Models;

public sealed record RuntimeManifestEntry
{
    public required string RuntimeId
    {
        get;
        init;
    }

    public required RuntimeFamily Family
    {
        get;
        init;
    }

    public required string Version
    {
        get;
        init;
    }

    public required string Os
    {
        get;
        init;
    }

    public required string Architecture
    {
        get;
        init;
    }

    public required string Backend
    {
        get;
        init;
    }

    public required string ArchiveFileName
    {
        get;
        init;
    }

    public required string Url
    {
        get;
        init;
    }

    public required RuntimeArchiveFormat Format
    {
        get;
        init;
    }

    public bool IsLegacy
    {
        get;
        init;
    }

    /// <summary>
    /// Both lists default to empty, so an entry that never sets them can still be enumerated
    /// without null checks.
    /// </summary>
    public IReadOnlyList<RuntimeCompanionArchive> Companions
    {
        get;
        init;
    } = [];

    public IReadOnlyList<string> RequiredFiles
    {
        get;
        init;
    } = [];

    /// <summary>
    /// The OS must match ignoring case. The architecture must either match or be "universal2",
    /// which fits any architecture, so an entry with Os "MacOS" and Architecture "universal2"
    /// matches ("macos", "arm64").
    /// </summary>
    public bool MatchesHost(string os, string architecture)
        => string.Equals(Os, os, System.StringComparison.OrdinalIgnoreCase) &&
           (string.Equals(Architecture, architecture, System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Architecture, "universal2", System.StringComparison.OrdinalIgnoreCase));
}
