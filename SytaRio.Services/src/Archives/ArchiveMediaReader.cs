using System.Formats.Tar;
using System.IO.Compression;
using SytaRio.Core.Models;

namespace SytaRio.Services.Archives;

/// <summary>
/// Lists and extracts the media entries of an archive: zip (random access) and tar, plain or
/// gzip-compressed (read front to back, so <see cref="ArchiveMediaListing.IsSequential"/>).
/// </summary>
public static class ArchiveMediaReader
{
    private const int ObserverChunk = 128;

    /// <summary>Whether the path names an archive this reader opens, judged by its extension.</summary>
    public static bool IsArchivePath(string? path) => KindOf(path) is not ArchiveKind.None;

    /// <summary>
    /// Reads the archive's directory and lists its media entries (images and videos), handing them
    /// to <paramref name="onEntries"/> in chunks as they are found.
    /// </summary>
    /// <exception cref="ArchiveNotSupportedException">The file is no archive this reader opens, is encrypted or damaged, or holds no media.</exception>
    public static Task<ArchiveMediaListing> ListAsync(
        string path, CancellationToken ct, Action<IReadOnlyList<ArchiveMediaEntry>>? onEntries = null)
    {
        return Task.Run(() =>
        {
            var file = new FileInfo(path);
            var length = file.Length;
            var modified = file.LastWriteTimeUtc.Ticks;
            var kind = KindOf(path);
            var entries = new List<ArchiveMediaEntry>();
            var pending = new List<ArchiveMediaEntry>();

            void Add(string name, long? size, DateTime? time)
            {
                if (!MediaFileSupport.IsTrackedMediaPath(name))
                    return;
                var entry = new ArchiveMediaEntry(entries.Count, name, size, time);
                entries.Add(entry);
                pending.Add(entry);
                if (pending.Count >= ObserverChunk)
                    Flush();
            }

            void Flush()
            {
                if (pending.Count == 0)
                    return;
                var chunk = pending.ToArray();
                pending.Clear();
                onEntries?.Invoke(chunk);
            }

            try
            {
                switch (kind)
                {
                    case ArchiveKind.Zip:
                        using (var zip = OpenZip(file.FullName))
                        {
                            foreach (var zipEntry in zip.Entries)
                            {
                                ct.ThrowIfCancellationRequested();
                                if (zipEntry.FullName.EndsWith('/'))
                                    continue;
                                if (zipEntry.IsEncrypted)
                                    throw new ArchiveNotSupportedException(ArchiveUnsupportedReason.Password, null);
                                Add(zipEntry.FullName, zipEntry.Length, zipEntry.LastWriteTime.UtcDateTime);
                            }
                        }
                        break;
                    case ArchiveKind.Tar:
                    case ArchiveKind.TarGz:
                        using (var stream = OpenTarStream(file.FullName, kind))
                        using (var tar = new TarReader(stream))
                        {
                            while (tar.GetNextEntry() is { } tarEntry)
                            {
                                ct.ThrowIfCancellationRequested();
                                if (tarEntry.EntryType is TarEntryType.RegularFile or TarEntryType.V7RegularFile)
                                    Add(tarEntry.Name, tarEntry.Length, tarEntry.ModificationTime.UtcDateTime);
                            }
                        }
                        break;
                    default:
                        throw new ArchiveNotSupportedException(ArchiveUnsupportedReason.NotArchive, null);
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or FormatException)
            {
                throw new ArchiveNotSupportedException(ArchiveUnsupportedReason.SharpCompressRejected, ex);
            }

            Flush();
            if (entries.Count == 0)
                throw new ArchiveNotSupportedException(ArchiveUnsupportedReason.NoMediaFound, null);
            return new ArchiveMediaListing(file.FullName, length, modified, kind is not ArchiveKind.Zip, entries);
        }, ct);
    }

    /// <summary>
    /// Where an entry's bytes lie in the archive file, when they lie there uncompressed and whole;
    /// otherwise <c>null</c> and the entry is extracted.
    /// </summary>
    public static Task<long?> GetDataOffsetAsync(ArchiveMediaListing listing, ArchiveMediaEntry entry, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ArchiveBrowserService.EnsureCurrent(listing);
        return Task.FromResult(entry.DataOffset);
    }

    /// <summary>
    /// Extracts the entries with the given ordinals into <paramref name="directory"/>, each into a
    /// file of its own, and hands every one to <paramref name="consume"/> as soon as it is written.
    /// An entry that grows past <paramref name="limit"/> bytes is refused.
    /// </summary>
    public static Task ExtractAsync(
        ArchiveMediaListing listing,
        IReadOnlyCollection<int> ordinals,
        string directory,
        Func<ArchiveMediaEntry, string, CancellationToken, Task> consume,
        CancellationToken ct,
        long limit)
    {
        return Task.Run(async () =>
        {
            ArchiveBrowserService.EnsureCurrent(listing);
            var wanted = listing.Entries.Where(entry => ordinals.Contains(entry.Ordinal))
                .ToDictionary(entry => entry.Path, StringComparer.Ordinal);
            if (wanted.Count == 0)
                return;
            Directory.CreateDirectory(directory);
            var kind = KindOf(listing.ArchivePath);
            if (kind is ArchiveKind.Zip)
            {
                using var zip = OpenZip(listing.ArchivePath);
                foreach (var zipEntry in zip.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    if (!wanted.TryGetValue(zipEntry.FullName, out var entry))
                        continue;
                    await using (var source = zipEntry.Open())
                        await ExtractOneAsync(source, entry, directory, consume, ct, limit).ConfigureAwait(false);
                }

                return;
            }

            await using var stream = OpenTarStream(listing.ArchivePath, kind);
            using var tar = new TarReader(stream);
            while (await tar.GetNextEntryAsync(cancellationToken: ct).ConfigureAwait(false) is { } tarEntry)
            {
                if (tarEntry.DataStream is null || !wanted.TryGetValue(tarEntry.Name, out var entry))
                    continue;
                await ExtractOneAsync(tarEntry.DataStream, entry, directory, consume, ct, limit).ConfigureAwait(false);
            }
        }, ct);
    }

    /// <summary>Whether the failure says the archive's data is damaged (as opposed to unsupported or cancelled).</summary>
    public static bool IsDamagedDataException(Exception ex) =>
        ex is InvalidDataException or EndOfStreamException;

    private static async Task ExtractOneAsync(
        Stream source, ArchiveMediaEntry entry, string directory,
        Func<ArchiveMediaEntry, string, CancellationToken, Task> consume, CancellationToken ct, long limit)
    {
        // The entry's own name is used only for its extension, so no path inside the archive can
        // reach outside the directory.
        var target = Path.Combine(directory, entry.Ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + Path.GetExtension(entry.Path));
        await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
        {
            var buffer = new byte[81920];
            long written = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                written += read;
                if (written > limit)
                    throw new IOException($"'{entry.Path}' is larger than the {limit} bytes allowed for it.");
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }
        }

        await consume(entry, target, ct).ConfigureAwait(false);
    }

    private static ZipArchive OpenZip(string path)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920);
        try
        {
            return new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private static Stream OpenTarStream(string path, ArchiveKind kind)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920);
        return kind is ArchiveKind.TarGz ? new GZipStream(stream, CompressionMode.Decompress) : stream;
    }

    private enum ArchiveKind { None, Zip, Tar, TarGz }

    private static ArchiveKind KindOf(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return ArchiveKind.None;
        if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            return ArchiveKind.Zip;
        if (path.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
            return ArchiveKind.Tar;
        if (path.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
            return ArchiveKind.TarGz;
        return ArchiveKind.None;
    }
}
