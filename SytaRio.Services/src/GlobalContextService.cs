using SytaRio.Core.Interfaces;

namespace SytaRio.Services;

/// <summary>
/// Caches the global metadata context saved in the user's library settings. The first read
/// loads it; ReloadAsync refreshes the cache after the setting has been written.
/// </summary>
public sealed class GlobalContextService : IGlobalContextService
{
    private const string KeyGlobalContext = "global_context";

    private readonly ILibraryService _libraryService;
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private volatile string? _cached;

    public GlobalContextService(ILibraryService libraryService)
    {
        _libraryService = libraryService;
    }

    public string GetContext()
    {
        string? cached = _cached;
        if (cached is not null)
        {
            return cached;
        }

        // The synchronous callers run on worker threads, so waiting here cannot block the UI.
        return Task.Run(() => GetContextAsync()).GetAwaiter().GetResult();
    }

    public async Task<string> GetContextAsync(CancellationToken ct = default)
    {
        string? cached = _cached;
        if (cached is not null)
        {
            return cached;
        }

        await ReloadAsync(ct).ConfigureAwait(false);
        return _cached ?? string.Empty;
    }

    public async Task ReloadAsync(CancellationToken ct = default)
    {
        await _loadLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            string? saved = await _libraryService.GetSettingAsync(KeyGlobalContext, ct).ConfigureAwait(false);
            _cached = saved?.Trim() ?? string.Empty;
        }
        finally
        {
            _loadLock.Release();
        }
    }
}
