using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SytaRio.Tests.Ai;

/// <summary>
/// A one-shot HTTP server on 127.0.0.1 for provider tests: records each request and answers with
/// what the test decided.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<RecordedRequest, (int Status, string Body)> _answer;
    private readonly Task _loop;

    public LoopbackServer(Func<RecordedRequest, (int Status, string Body)> answer)
    {
        _answer = answer;
        // Port 0 lets the OS pick a free port. The probe is stopped so HttpListener can bind that
        // same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public List<RecordedRequest> Requests { get; } = [];

    private async Task ServeAsync()
    {
        // Requests are served one at a time, in order of arrival.
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                // Closing the listener makes GetContextAsync throw, and that is the normal way out
                // of the loop.
                return;
            }

            // The body is read in full before answering, so every recorded request holds it.
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var request = new RecordedRequest(
                context.Request.HttpMethod,
                context.Request.Url!.AbsolutePath,
                context.Request.Headers["Authorization"],
                await reader.ReadToEndAsync());
            // The loop adds from its own thread while the test reads the list.
            lock (Requests)
                Requests.Add(request);

            var (status, body) = _answer(request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            // A set length sends the body in one piece rather than chunked.
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        // Close alone: Stop then Close re-binds the port on Unix, which another test may hold by then.
        _listener.Close();
        // Waits at most 2 s. A faulted loop must not make Dispose throw.
        try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }
}

public sealed record RecordedRequest(string Method, string Path, string? Authorization, string Body);
