/*
 * Event data listing affected file paths, per-path flags for a stored AI draft and a stored AI
 * error, and whether metadata changes are pending.
 */
using System;
using System.Collections.Generic;

namespace SytaRio.App.Avalonia.Views;

public sealed class MetadataPreviewBadgeStateChangedEventArgs : EventArgs
{
    public required IReadOnlyList<string> FilePaths { get; init; }

    public required IReadOnlyDictionary<string, bool> StoredAiDraftPresenceByPath { get; init; }

    public required IReadOnlyDictionary<string, bool> StoredAiErrorPresenceByPath { get; init; }

    public required bool HasPendingMetadataChanges { get; init; }
}
