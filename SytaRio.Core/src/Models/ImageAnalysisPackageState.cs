/*
 * Immutable record of an analysis package's install status, where the file lists default to empty
 * arrays and InstallPath to an empty string, so none of them is null unless it is set that way.
 */
using System;
using System.Collections.Generic;

namespace SytaRio.Core.Models;

public sealed record ImageAnalysisPackageState
{
    public bool IsInstalled { get; init; }

    public bool IsValid { get; init; }

    public IReadOnlyList<string> MissingFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> InstalledFiles { get; init; } = Array.Empty<string>();

    public DateTime? LastValidationUtc { get; init; }

    public string InstallPath { get; init; } = string.Empty;

    public bool IsInstalling { get; init; }
}
