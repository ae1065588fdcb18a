using System.Text.Json;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Reads back a transfer written by CreateTransferDataAsync (path list, drop effect, source, origin
/// and grant), or the plain file list another application put on the clipboard or in a drag.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// With null data the path list is empty and the caller's default effect is kept.
    /// </summary>
    private TransferPayload ReadTransferPayload(IDataTransfer? data, bool defaultMove)
    {
        if (data is null)
            return new TransferPayload([], defaultMove, string.Empty);

        // The app's own JSON list wins. Platform files are used only when it is missing, blank,
        // malformed or the JSON literal null. An empty JSON array gives no paths and no fallback.
        var paths = ParsePathList(data.TryGetValue(SytaRioPathListFormat))
            ?? LocalPaths(data.TryGetFiles());
        return new TransferPayload(
            paths,
            ParseDropEffect(data.TryGetValue(SytaRioDropEffectFormat), defaultMove),
            data.TryGetValue(SytaRioSourceFormat) ?? string.Empty,
            data.TryGetValue(SytaRioOriginFormat),
            ParseGrantId(data.TryGetValue(SytaRioTransferGrantFormat)));
    }

    /// <summary>
    /// Same rules as the synchronous reader, with each format awaited in turn.
    /// </summary>
    private async Task<TransferPayload> ReadTransferPayloadAsync(IAsyncDataTransfer? data, bool defaultMove)
    {
        if (data is null)
            return new TransferPayload([], defaultMove, string.Empty);

        var paths = ParsePathList(await data.TryGetValueAsync(SytaRioPathListFormat))
            ?? LocalPaths(await data.TryGetFilesAsync());
        return new TransferPayload(
            paths,
            ParseDropEffect(await data.TryGetValueAsync(SytaRioDropEffectFormat), defaultMove),
            await data.TryGetValueAsync(SytaRioSourceFormat) ?? string.Empty,
            await data.TryGetValueAsync(SytaRioOriginFormat),
            ParseGrantId(await data.TryGetValueAsync(SytaRioTransferGrantFormat)));
    }

    /// <summary>
    /// Null rather than an empty list tells the caller to fall back to the platform file list.
    /// </summary>
    private static IReadOnlyList<string>? ParsePathList(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<string[]>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Items without a local file path are dropped instead of failing the read.
    /// </summary>
    private static IReadOnlyList<string> LocalPaths(IEnumerable<IStorageItem>? items)
        => items?.Select(item => item.TryGetLocalPath()).OfType<string>().ToArray() ?? [];

    /// <summary>"move" or "copy" as written; anything else keeps the caller's default.</summary>
    private static bool ParseDropEffect(string? effect, bool defaultMove) => effect switch
    {
        "move" => true,
        "copy" => false,
        _ => defaultMove,
    };

    /// <summary>
    /// Only the grant id is kept. Blank or malformed grant JSON means no grant.
    /// </summary>
    private static Guid? ParseGrantId(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<EngineTransferGrant>(json)?.GrantId;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
