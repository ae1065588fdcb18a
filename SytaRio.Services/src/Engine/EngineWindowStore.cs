/*
 * Loads and saves the session window list as versioned JSON at one path. Loading returns null when
 * the file is absent, and throws InvalidDataException for empty, oversized, malformed or
 * wrong-version content, or for more than 512 entries. Saving writes a uniquely named temporary
 * file, flushes it to disk, and then moves it over the target in one step.
 */
using System.IO;
using System.Text.Json;

namespace SytaRio.Services.Engine;

/// <summary>Persists visible downstream identities outside the HTTP response-lease registry.</summary>
internal sealed class EngineWindowStore(string statePath)
{
    /// <summary>
    /// The 1 MiB cap applies both to the file read and to the serialized bytes before a write.
    /// </summary>
    private const int MaximumStateBytes = 1024 * 1024;

    internal async Task<IReadOnlyList<EngineUiWindow>?> LoadAsync(CancellationToken ct)
    {
        FileStream stream;
        try
        {
            stream = new FileStream(
                statePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                4096,
                FileOptions.Asynchronous);
        }
        catch (FileNotFoundException)
        {
            // A missing file means no saved state, which callers can tell apart from an empty
            // list.
            return null;
        }

        await using (stream)
        {
            var length = stream.Length;
            // Length is checked before parsing, so a zero-byte or over-limit file fails without
            // being deserialized.
            if (length <= 0 || length > MaximumStateBytes)
            {
                throw new InvalidDataException("The saved desktop window state is invalid.");
            }

            EngineWindowState? state;
            try
            {
                state = await JsonSerializer.DeserializeAsync<EngineWindowState>(
                    stream,
                    cancellationToken: ct).ConfigureAwait(false);
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("The desktop window state cannot be read safely.", exception);
            }

            if (state is null
                || state.Version != 1
                || state.Windows is null
                || state.Windows.Count > 512)
            {
                throw new InvalidDataException("The desktop window state version is unsupported.");
            }
            return state.Windows;
        }
    }

    internal async Task SaveAsync(
        IReadOnlyList<EngineUiWindow> windows,
        CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new EngineWindowState(1, windows));
        if (bytes.Length > MaximumStateBytes)
        {
            throw new IOException("The desktop window state exceeds its size limit.");
        }

        // The random suffix keeps concurrent saves from colliding, and CreateNew fails rather than
        // reuse an existing file.
        var temporary = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }

            // Cancellation checked here leaves the previous state file untouched.
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, statePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path is gone; this only cleans up after a
            // failed or cancelled save, and it ignores delete errors.
            try { File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
