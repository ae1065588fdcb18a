using System.IO;
using System.Text.Json;

namespace SytaRio.Services.Engine;

/// <summary>
/// Persists the engine's catalog leases, so a restarted engine still knows which folders live
/// clients hold. The desktop window registrations are kept in a sibling file.
/// </summary>
internal sealed class EngineLeaseStore(string leasePath)
{
    private const int MaximumStateBytes = 16 * 1024 * 1024;

    internal string WindowStatePath { get; } = Path.Combine(
        Path.GetDirectoryName(Path.GetFullPath(leasePath))!, "desktop-windows.json");

    /// <summary>
    /// Returns no leases when nothing was saved yet; an empty, oversized or malformed file throws
    /// InvalidDataException so the engine does not start on state it cannot trust.
    /// </summary>
    internal async Task<IReadOnlyList<EngineCatalogLease>> LoadAsync(CancellationToken ct)
    {
        FileStream stream;
        try
        {
            stream = new FileStream(leasePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096,
                FileOptions.Asynchronous);
        }
        catch (FileNotFoundException)
        {
            return [];
        }

        await using (stream)
        {
            if (stream.Length <= 0 || stream.Length > MaximumStateBytes)
                throw new InvalidDataException("The saved engine leases are invalid.");
            EngineLeaseState? state;
            try
            {
                state = await JsonSerializer.DeserializeAsync<EngineLeaseState>(stream, cancellationToken: ct)
                    .ConfigureAwait(false);
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("The saved engine leases cannot be read safely.", exception);
            }
            if (state is null || state.Version != 1 || state.Leases is null)
                throw new InvalidDataException("The saved engine lease version is unsupported.");
            return state.Leases;
        }
    }

    internal async Task SaveAsync(IReadOnlyList<EngineCatalogLease> leases, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new EngineLeaseState(1, leases));
        if (bytes.Length > MaximumStateBytes)
            throw new IOException("The engine leases exceed their size limit.");

        // Written beside the target and moved over it, so a crash leaves the old or the new file.
        var temporary = leasePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, leasePath, overwrite: true);
        }
        finally
        {
            try { File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private sealed record EngineLeaseState(int Version, IReadOnlyList<EngineCatalogLease> Leases);
}
