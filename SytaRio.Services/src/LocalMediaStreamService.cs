using System.Net;
using System.Net.Sockets;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Turns a playback token into a URI the player can open. A whole file is handed over as a
/// file:// URI; an archive slice is served over a loopback-only HTTP listener (with byte ranges)
/// at /media/{token}, resolved again on every request so a revoked or expired token stops serving.
/// </summary>
public sealed class LocalMediaStreamService : IMediaStreamService, IDisposable
{
    private readonly IMediaFileResolver _resolver;
    private readonly ILogger<LocalMediaStreamService> _logger;
    private readonly Lock _gate = new();
    private HttpListener? _listener;
    private Uri? _baseUri;

    public LocalMediaStreamService(IMediaFileResolver resolver, ILogger<LocalMediaStreamService> logger)
    {
        _resolver = resolver;
        _logger = logger;
    }

    public ValueTask<Uri?> GetStreamUriAsync(string playbackToken, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!_resolver.TryResolve(playbackToken, out ResolvedMediaFile? resolved) || resolved is null)
        {
            return ValueTask.FromResult<Uri?>(null);
        }

        if (resolved.ArchiveRange is null)
        {
            return ValueTask.FromResult<Uri?>(new Uri(Path.GetFullPath(resolved.FilePath)));
        }

        Uri baseUri = EnsureListener();
        return ValueTask.FromResult<Uri?>(new Uri(baseUri, "media/" + Uri.EscapeDataString(playbackToken)));
    }

    private Uri EnsureListener()
    {
        lock (_gate)
        {
            if (_listener is not null && _baseUri is not null)
            {
                return _baseUri;
            }

            // Pick a free loopback port, then listen on it.
            using (TcpListener probe = new(IPAddress.Loopback, 0))
            {
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                _baseUri = new Uri($"http://127.0.0.1:{port}/");
            }

            HttpListener listener = new();
            listener.Prefixes.Add(_baseUri.ToString());
            listener.Start();
            _listener = listener;
            _ = Task.Run(() => AcceptLoopAsync(listener));
            return _baseUri;
        }
    }

    private async Task AcceptLoopAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        try
        {
            string path = context.Request.Url?.AbsolutePath ?? string.Empty;
            string token = path.StartsWith("/media/", StringComparison.Ordinal) ? Uri.UnescapeDataString(path["/media/".Length..]) : string.Empty;
            if (!_resolver.TryResolve(token, out ResolvedMediaFile? resolved) || resolved is null)
            {
                response.StatusCode = 404;
                return;
            }

            long sliceOffset = resolved.ArchiveRange?.Offset ?? 0;
            long sliceLength = resolved.ArchiveRange?.Length ?? new FileInfo(resolved.FilePath).Length;
            long start = 0;
            long end = sliceLength - 1;
            string? range = context.Request.Headers["Range"];
            if (!string.IsNullOrEmpty(range) && range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = range[6..].Split('-', 2);
                if (long.TryParse(parts[0], out long from))
                {
                    start = from;
                    if (parts.Length > 1 && long.TryParse(parts[1], out long to))
                    {
                        end = Math.Min(to, sliceLength - 1);
                    }
                }
                else if (parts.Length > 1 && long.TryParse(parts[1], out long suffix))
                {
                    start = Math.Max(0, sliceLength - suffix);
                }

                if (start > end || start >= sliceLength)
                {
                    response.StatusCode = 416;
                    response.Headers["Content-Range"] = $"bytes */{sliceLength}";
                    return;
                }

                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {start}-{end}/{sliceLength}";
            }

            response.ContentType = resolved.MimeType;
            response.Headers["Accept-Ranges"] = "bytes";
            long count = end - start + 1;
            response.ContentLength64 = count;
            if (string.Equals(context.Request.HttpMethod, "HEAD", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            await using FileStream stream = new(resolved.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, useAsync: true);
            stream.Seek(sliceOffset + start, SeekOrigin.Begin);
            byte[] buffer = new byte[81920];
            while (count > 0)
            {
                int read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, count))).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                await response.OutputStream.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                count -= read;
            }
        }
        catch (Exception exception) when (exception is IOException or HttpListenerException or UnauthorizedAccessException)
        {
            // The player often drops a connection mid-range when it seeks.
            _logger.LogDebug(exception, "Media stream request ended early.");
        }
        finally
        {
            try { response.Close(); } catch (Exception) { /* connection already gone */ }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            try { _listener?.Stop(); _listener?.Close(); } catch (ObjectDisposedException) { }
            _listener = null;
            _baseUri = null;
        }
    }
}
