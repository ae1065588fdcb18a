/*
 * Times one non-streaming chat completion against an OpenAI-compatible server and turns the
 * elapsed seconds into a result with a plain-language summary. The shared client has no timeout of
 * its own, so each call's limit comes from a linked cancellation source.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Foundation-local OpenAI-compatible chat inference benchmark.
/// </summary>
internal sealed class BenchmarkEngine
{
    private readonly HttpClient _httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

    public async Task<LocalAiPackBenchmarkResult> BenchmarkAsync(string baseUrl, string modelName, int timeoutSeconds, CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The limit is clamped to 5–300 seconds, so 1 becomes 5 and 600 becomes 300, and caller
        // cancellation still flows through the link.
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 5, 300)));

        var request = new
        {
            model = modelName,
            stream = false,
            max_tokens = 32,
            temperature = 0.1,
            top_p = 0.7,
            repeat_penalty = 1.15,
            messages = new object[]
            {
                new { role = "user", content = "Return only the word READY." }
            }
        };

        var sw = Stopwatch.StartNew();
        using var response = await _httpClient.PostAsJsonAsync(new Uri(new Uri(baseUrl), "/v1/chat/completions"), request, timeoutCts.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The body is discarded but read so the timing covers the full response.
        _ = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
        sw.Stop();

        return new LocalAiPackBenchmarkResult
        {
            BenchmarkedAtUtc = DateTime.UtcNow,
            ResponseTimeSeconds = sw.Elapsed.TotalSeconds,
            Summary = sw.Elapsed.TotalSeconds <= 3
                ? "This pack feels comfortable on your system."
                : sw.Elapsed.TotalSeconds <= 8
                    ? "This pack is usable, but you may notice slower interactive responses."
                    : "This pack is functional, but it is likely heavy for everyday interactive work."
        };
    }
}
