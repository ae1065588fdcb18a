using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;

namespace SytaRio.Services;

/// <summary>
/// Holds the safe-write rules in memory and consults a removable device only
/// when the folder a write is about to touch has no rule of its own.
/// </summary>
/// <remarks>
/// The first <c>InitializeAsync</c> is the one that matters — it fills the
/// table. Later calls return without touching the store; every write reloads
/// the table itself.
/// </remarks>
public sealed class SafeWritePolicy : ISafeWritePolicy
{
    private readonly IStorageVolumeResolver _volumeResolver;
    private readonly ISafeWritePromptService _promptService;
    private readonly SafeWriteRuleStore? _store;

    /// <summary>Whether <see cref="_rules"/> holds the stored rules or is still the empty initial value.</summary>
    private bool _rulesLoaded;

    /// <summary>
    /// Held while the rules are being read and around every remember-then-ask
    /// decision.
    /// </summary>
    private readonly SemaphoreSlim _decisionGate = new(1, 1);

    /// <summary>
    /// Devices the prompt has already been put up for, so a prompt that was
    /// dismissed is not put up again by the load every other open file runs.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _askedDevices =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Normalized path → rule. Replaced wholesale, never mutated in place.</summary>
    private Dictionary<string, SafeWriteRule> _rules =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Locates the user's configuration database from the application's
    /// storage paths.
    ///
    /// A null <paramref name="storagePaths"/> leaves the <see cref="_store"/>
    /// absent and the policy inert: every resolution comes back undecided, so
    /// no rule application behaves differently. The application's service
    /// registration is what supplies it.
    /// </summary>
    public SafeWritePolicy(
        IStorageVolumeResolver volumeResolver,
        ISafeWritePromptService promptService,
        IApplicationStoragePathResolver? storagePaths = null)
    {
        _volumeResolver = volumeResolver;
        _promptService = promptService;

        // Without storage paths the store stays null and every public method below becomes a no-op
        // or answers undecided/false.
        if (storagePaths is null)
            return;

        try
        {
            ApplicationStoragePaths paths = storagePaths.ResolvePaths();
            string sqliteConfigPath = Path.Combine(paths.UserDataPath, "config.db");
            _store = new SafeWriteRuleStore(sqliteConfigPath);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open the safe-write rule store. Safe writes stay off for this session.");
        }
    }

    public event EventHandler? RulesChanged;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        if (_store is null)
            return;

        await EnsureRulesLoadedAsync(ct).ConfigureAwait(false);
    }

    public SafeWriteResolution Resolve(string path)
    {
        // Snapshot: the field is replaced, never mutated, so one read cannot
        // disagree with itself within a call.
        Dictionary<string, SafeWriteRule> rules = _rules;

        if (rules.Count == 0)
            return SafeWriteResolution.Undecided;

        string normalized = SafeWritePaths.Normalize(path);
        if (normalized.Length == 0)
            return SafeWriteResolution.Undecided;

        bool onSelf = true;
        // Walks from the folder itself upward; the nearest rule wins, and onSelf is true only when
        // that rule sits on the path itself.
        foreach (string ancestor in SafeWritePaths.EnumerateSelfAndAncestors(normalized))
        {
            if (rules.TryGetValue(ancestor, out SafeWriteRule? rule))
                return new SafeWriteResolution(rule.Enabled, onSelf, ancestor);

            onSelf = false;
        }

        return SafeWriteResolution.Undecided;
    }

    public async Task<bool> EnsureDecidedAsync(string path, CancellationToken ct = default)
    {
        if (_store is null)
            return false;

        await EnsureRulesLoadedAsync(ct).ConfigureAwait(false);

        // Serialised: the prompt is shown one at a time, and a second write
        // that arrives while it is open waits for the answer rather than
        // putting a second one up.
        SafeWriteResolution resolution = Resolve(path);
        // A rule on the folder or any ancestor settles it without asking.
        if (resolution.RuleSourcePath is not null)
            return resolution.Enabled;

        string folderPath = SafeWritePaths.Normalize(path);
        if (folderPath.Length == 0)
            return false;

        StorageVolumeInfo volume = _volumeResolver.Resolve(folderPath);
        // Fixed drives are never prompted for and default to no safe write.
        if (!volume.IsDetachable)
            return false;

        // Claimed once per device per app lifetime, whether the user answers
        // or dismisses. A dismissed prompt is not a permanent None written to
        // disk — otherwise adding the very first rule later could never reach
        // the camera the user already said "no" to once.
        if (!_askedDevices.TryAdd(volume.DeviceKey, 0))
            return Resolve(path).Enabled;

        await _decisionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again inside the gate, since another call may have stored a rule while this
            // one waited.
            resolution = Resolve(path);
            if (resolution.RuleSourcePath is not null)
                return resolution.Enabled;

            bool? decision;
            try
            {
                decision = await _promptService.AskAsync(new SafeWritePromptRequest
                {
                    DeviceRoot = volume.VolumeRoot,
                    DeviceKind = volume.Kind,
                    FolderPath = folderPath
                }, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "The safe-write prompt failed for '{FolderPath}'. The write proceeds unchanged.", folderPath);
                // A failing prompt counts as "no" but writes nothing, so the device is not asked
                // again in this run yet nothing is persisted.
                return false;
            }

            // A null answer means dismissed: nothing is stored.
            if (decision is not { } enabled)
                return false;

            // The answer is stored on the volume root, so it covers every folder on the device
            // through the ancestor walk.
            await SetAsync(volume.VolumeRoot, enabled, applyToNested: false, ct).ConfigureAwait(false);
            return enabled;
        }
        finally
        {
            _decisionGate.Release();
        }
    }

    public async Task SetAsync(string path, bool enabled, bool applyToNested, CancellationToken ct = default)
    {
        if (_store is null)
            return;

        string normalized = SafeWritePaths.Normalize(path);
        if (normalized.Length == 0)
            return;

        StorageVolumeInfo volume = _volumeResolver.Resolve(normalized);

        // Row first: if an apply-to-nested purge ran before the row landed,
        // the new rule can never wipe out a decision it had no part in.
        await _store.SetAsync(normalized, enabled, volume.StableId, ct).ConfigureAwait(false);

        if (applyToNested)
            await _store.DeleteSubtreeAsync(normalized, ct).ConfigureAwait(false);

        // Replaces the in-memory table and raises RulesChanged only after the store write
        // succeeded; a failing write throws before this.
        await ReloadAsync(ct).ConfigureAwait(false);
    }

    public async Task ClearAsync(string path, CancellationToken ct = default)
    {
        if (_store is null)
            return;

        string normalized = SafeWritePaths.Normalize(path);
        if (normalized.Length == 0)
            return;

        await _store.DeleteAsync(normalized, ct).ConfigureAwait(false);
        await ReloadAsync(ct).ConfigureAwait(false);
    }

    public async Task<int> CountNestedRulesAsync(string path, CancellationToken ct = default)
    {
        // The count is read straight from the store, so it can differ from the in-memory table
        // while a reload is pending.
        return _store is null ? 0 : await _store.CountSubtreeAsync(path, ct).ConfigureAwait(false);
    }

    public async Task MoveRulesAsync(string oldPath, string newPath, CancellationToken ct = default)
    {
        if (_store is null)
            return;

        await _store.RenameSubtreeAsync(oldPath, newPath, ct).ConfigureAwait(false);
        await ReloadAsync(ct).ConfigureAwait(false);
    }

    // ── Loading ───────────────────────────────────────────────────────────

    private async Task EnsureRulesLoadedAsync(CancellationToken ct)
    {
        // A writer ignores a stale read: LoadAsync is never consulted once
        // this is true, and every writer reloads before returning.
        if (_rulesLoaded)
            return;

        await _decisionGate.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            // Checked again after taking the gate so concurrent first callers load only once.
            if (_rulesLoaded)
                return;

            _rules = await LoadAsync(ct).ConfigureAwait(false);
            _rulesLoaded = true;
        }
        finally
        {
            _decisionGate.Release();
        }
    }

    // The reload only happens after a write has finished.
    private async Task ReloadAsync(CancellationToken ct)
    {
        // Not under the gate: the last reload to finish wins, and each reads the full table after
        // its own write.
        _rules = await LoadAsync(ct).ConfigureAwait(false);
        _rulesLoaded = true;
        RulesChanged?.Invoke(this, EventArgs.Empty);
    }

    // An unreadable store resolves as "no rules", so every path comes back
    // undecided.
    private async Task<Dictionary<string, SafeWriteRule>> LoadAsync(CancellationToken ct)
    {
        try
        {
            IReadOnlyList<SafeWriteRule> rows = await _store!.GetAllAsync(ct).ConfigureAwait(false);
            Dictionary<string, SafeWriteRule> rules = new(rows.Count, StringComparer.OrdinalIgnoreCase);

            foreach (SafeWriteRule row in rows)
                rules[SafeWritePaths.Normalize(row.Path)] = row;

            return rules;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not read the safe-write rules. Safe writes stay off until they can be read.");
            return new Dictionary<string, SafeWriteRule>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
