using SytaRio.Core.Interfaces;

namespace SytaRio.Services;

/// <summary>
/// Persisted acknowledgement that changes to copied originals do not affect
/// the managed unpacked library. The acknowledgement is read lazily and, once
/// set, cached for the remaining lifetime of the process.
/// </summary>
public sealed class OriginalsChangeNoticeState
{
    public const string SettingKey = "originals_change_notice_acknowledged";

    private readonly ILibraryService settings;
    private volatile bool _acknowledged;

    public OriginalsChangeNoticeState(ILibraryService settings)
    {
        this.settings = settings;
    }

    public async Task<bool> IsAcknowledgedAsync(CancellationToken ct = default)
    {
        // Only a true result is cached. A false result goes back to the settings store every time,
        // so a later change is seen.
        if (_acknowledged)
            return true;

        var value = await settings.GetSettingAsync(SettingKey, ct)
            .ConfigureAwait(false);
        // Only the exact ordinal string "1" counts as acknowledged. Null, empty or any other
        // stored value returns false and is queried again on the next call.
        if (!string.Equals(value, "1", StringComparison.Ordinal))
            return false;

        _acknowledged = true;
        return true;
    }

    public Task AcknowledgeAsync(CancellationToken ct = default)
    {
        // The cache is set before the write, so this process reports acknowledged even if storing
        // the setting fails or is cancelled.
        _acknowledged = true;
        return settings.SetSettingAsync(SettingKey, "1", ct);
    }
}
