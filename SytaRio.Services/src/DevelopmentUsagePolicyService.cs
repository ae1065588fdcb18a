/*
 * Decides whether a time-limited development trial is still in force by keeping one trial record
 * in up to four stores: two files, plus two registry values on Windows. It reconciles those copies
 * on each evaluation. EvaluateAsync resolves the running version and the machine fingerprint,
 * reads every store through TryReadState and merges the readable copies with BuildCanonicalState.
 * It then creates a fresh record, restarts the window for a higher version, or only stamps the
 * launch, and writes the result back to every store before working out the remaining days.
 * Versions are compared as parsed Version values, never as text.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace SytaRio.Services
{
    /// <summary>
    /// Implements a 60-day development-trial stamp for early releases.
    /// Installing a newer version and running it once resets the 60-day window
    /// without requiring the user to uninstall anything.
    /// </summary>
    public sealed class DevelopmentUsagePolicyService
    {
        private const string RegistrySubKey = @"Software\Northwind Studio\SytaRio\UsagePolicy";
        private const string RegistryValueUser = "TrialStateUser";
        private const string RegistryValueMachine = "TrialStateMachine";
        private const string StateFileName = "development-trial-state.dat";

        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; changing it makes every previously
        /// written Windows payload unreadable, so all stores would read as empty and a fresh trial
        /// would start.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SytaRio.DevelopmentUsagePolicy.v1");
        private static readonly TimeSpan TrialDuration = TimeSpan.FromDays(60);
        /// <summary>
        /// If the stored LastSeenUtc is ahead of the system clock by more than this, the stored
        /// time is used as now, so moving the clock backwards does not lengthen the remaining time.
        /// </summary>
        private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);
        /// <summary>
        /// The same options are used to serialize in WriteState and to deserialize in TryReadState.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Base directories; each gets a .runtime subfolder holding the state file, as assembled in
        /// BuildStores.
        /// </summary>
        private readonly string _sharedDataPath;
        private readonly string _userDataPath;
        private readonly ISystemMachineContextService _systemMachineContextService;
        private readonly ILogger<DevelopmentUsagePolicyService> _logger;

        public DevelopmentUsagePolicyService(
            string sharedDataPath,
            string userDataPath,
            ISystemMachineContextService systemMachineContextService,
            ILogger<DevelopmentUsagePolicyService> logger)
        {
            _sharedDataPath = sharedDataPath;
            _userDataPath = userDataPath;
            _systemMachineContextService = systemMachineContextService;
            _logger = logger;
        }

        /// <summary>
        /// Order matters: every store is read before any is written, the effective clock is settled
        /// before the record is updated, and the record is persisted before the remaining time is
        /// computed from the same effective now.
        /// </summary>
        public async Task<DevelopmentUsagePolicyEvaluation> EvaluateAsync(CancellationToken ct = default)
        {
            var currentVersionText = ResolveCurrentVersionText();
            var currentVersion = ParseVersion(currentVersionText);
            // Uses the cached machine context when present and only awaits initialization
            // otherwise.
            var machineContext = _systemMachineContextService.Current ?? await _systemMachineContextService.EnsureInitializedAsync(ct).ConfigureAwait(false);
            var fingerprintHash = machineContext.Fingerprint.FingerprintHash;
            var stores = BuildStores();
            var snapshots = new List<LoadedPolicySnapshot>();

            // Stores that are empty or fail to decode are skipped here; TryReadState has already
            // logged any failure.
            foreach (var store in stores)
            {
                if (TryReadState(store, out var state))
                {
                    snapshots.Add(new LoadedPolicySnapshot(store, state));
                }
            }

            var currentState = BuildCanonicalState(snapshots, fingerprintHash);
            var now = DateTimeOffset.UtcNow;
            // When no record exists the null-conditional comparison is false and the clock is used
            // as is. Example: stored LastSeenUtc 10:00 and clock 09:50 gives 10 minutes ahead,
            // more than 5, so now becomes 10:00. A clock of 09:57 stays within tolerance and is
            // kept.
            if (currentState?.LastSeenUtc > now + ClockRollbackTolerance)
            {
                now = currentState.LastSeenUtc;
            }

            if (currentState is null)
            {
                currentState = CreateFreshState(currentVersionText, currentVersion, fingerprintHash, now);
                _logger.LogInformation(
                    "Initialized development trial state for version {Version}. ExpiresUtc={ExpiresUtc:o}",
                    currentVersionText,
                    currentState.ExpiresUtc);
            }
            else
            {
                var highestVersion = ParseVersion(currentState.HighestLaunchedVersion);
                if (currentVersion > highestVersion)
                {
                    currentState = currentState with
                    {
                        HighestLaunchedVersion = currentVersionText,
                        CurrentTrialVersion = currentVersionText,
                        TrialStartedUtc = now,
                        ExpiresUtc = now.Add(TrialDuration),
                        LastLaunchedVersion = currentVersionText,
                        LastSeenUtc = now,
                        UpdatedAtUtc = now,
                        MachineFingerprintHash = fingerprintHash
                    };

                    _logger.LogInformation(
                        "Reset development trial window because a newer version was launched. PreviousHighest={PreviousHighest}; CurrentVersion={CurrentVersion}; ExpiresUtc={ExpiresUtc:o}",
                        highestVersion.ToString(),
                        currentVersionText,
                        currentState.ExpiresUtc);
                }
                else
                {
                    // Only launch bookkeeping changes; TrialStartedUtc and ExpiresUtc are carried
                    // over, so repeated launches of the same or an older version never extend the
                    // window.
                    currentState = currentState with
                    {
                        LastLaunchedVersion = currentVersionText,
                        LastSeenUtc = now,
                        UpdatedAtUtc = now,
                        MachineFingerprintHash = fingerprintHash
                    };
                }
            }

            // Runs even when the trial has expired, so every store, including ones that were
            // missing or unreadable, receives the merged record; a store that fails to write is
            // logged and skipped.
            PersistState(stores, currentState);

            var remaining = currentState.ExpiresUtc - now;
            var expired = remaining <= TimeSpan.Zero;
            // Partial days round up: 2.3 days left reports 3, while zero or negative time reports
            // 0 and marks the evaluation as not allowed.
            var remainingDays = remaining <= TimeSpan.Zero
                ? 0
                : (int)Math.Ceiling(remaining.TotalDays);

            _logger.LogInformation(
                "Development usage policy evaluated. Allowed={Allowed}; CurrentVersion={CurrentVersion}; HighestSeen={HighestSeen}; TrialVersion={TrialVersion}; ExpiresUtc={ExpiresUtc:o}; RemainingDays={RemainingDays}; EffectiveNowUtc={EffectiveNowUtc:o}",
                !expired,
                currentVersionText,
                currentState.HighestLaunchedVersion,
                currentState.CurrentTrialVersion,
                currentState.ExpiresUtc,
                remainingDays,
                now);

            return new DevelopmentUsagePolicyEvaluation(
                IsAllowed: !expired,
                CurrentVersion: currentVersionText,
                HighestLaunchedVersion: currentState.HighestLaunchedVersion,
                CurrentTrialVersion: currentState.CurrentTrialVersion,
                TrialStartedUtc: currentState.TrialStartedUtc,
                ExpiresUtc: currentState.ExpiresUtc,
                RemainingDays: remainingDays,
                MachineFingerprintHash: currentState.MachineFingerprintHash,
                Message: expired
                    ? $"The beta usage period for SytaRio expired on {currentState.ExpiresUtc.LocalDateTime:yyyy-MM-dd HH:mm}. Install and run a newer version to start a new 60-day period."
                    : $"Beta usage remains active until {currentState.ExpiresUtc.LocalDateTime:yyyy-MM-dd HH:mm}.");
        }

        /// <summary>
        /// Order is shared file, user file, then on Windows the current-user and local-machine
        /// registry values; non-Windows platforms get only the two file stores.
        /// </summary>
        private IReadOnlyList<PolicyStore> BuildStores()
        {
            var stores = new List<PolicyStore>();
            AddFileStore(stores, "shared-file", Path.Combine(_sharedDataPath, ".runtime", StateFileName));
            // When both data paths resolve to the same file, AddFileStore drops this second entry
            // so the file is not read and written twice.
            AddFileStore(stores, "user-file", Path.Combine(_userDataPath, ".runtime", StateFileName));

            if (OperatingSystem.IsWindows())
            {
                stores.Add(new PolicyStore(
                    Id: "registry-hkcu",
                    RegistryHive: RegistryHive.CurrentUser,
                    RegistryValueName: RegistryValueUser));
                stores.Add(new PolicyStore(
                    Id: "registry-hklm",
                    RegistryHive: RegistryHive.LocalMachine,
                    RegistryValueName: RegistryValueMachine));
            }

            return stores;
        }

        private static void AddFileStore(ICollection<PolicyStore> stores, string id, string path)
        {
            // The comparison ignores case, so paths differing only in letter case count as one
            // store.
            if (stores.Any(existing => string.Equals(existing.FilePath, path, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            stores.Add(new PolicyStore(id, FilePath: path));
        }

        /// <summary>
        /// Every timestamp is the effective now, which may have been moved forward by the rollback
        /// check, and expiry is exactly one TrialDuration later; blank version text is replaced by
        /// the parsed version's string.
        /// </summary>
        private static DevelopmentUsageState CreateFreshState(
            string versionText,
            Version currentVersion,
            string fingerprintHash,
            DateTimeOffset effectiveNow)
        {
            var normalizedVersion = NormalizeVersionText(versionText, currentVersion);
            return new DevelopmentUsageState
            {
                SchemaVersion = 1,
                HighestLaunchedVersion = normalizedVersion,
                CurrentTrialVersion = normalizedVersion,
                LastLaunchedVersion = normalizedVersion,
                TrialStartedUtc = effectiveNow,
                ExpiresUtc = effectiveNow.Add(TrialDuration),
                LastSeenUtc = effectiveNow,
                UpdatedAtUtc = effectiveNow,
                MachineFingerprintHash = fingerprintHash
            };
        }

        /// <summary>
        /// Returns null only when no store yielded a record; otherwise it merges all readable
        /// copies into one record stamped with the current fingerprint.
        /// </summary>
        private static DevelopmentUsageState? BuildCanonicalState(
            IReadOnlyList<LoadedPolicySnapshot> snapshots,
            string currentFingerprintHash)
        {
            if (snapshots.Count == 0)
            {
                return null;
            }

            // Records with no fingerprint or the current one, compared ignoring case, are
            // preferred; if none match, every snapshot is used, so a record carried over from
            // another machine still counts.
            var machineMatched = snapshots
                .Where(snapshot => string.IsNullOrWhiteSpace(snapshot.State.MachineFingerprintHash)
                    || string.Equals(snapshot.State.MachineFingerprintHash, currentFingerprintHash, StringComparison.OrdinalIgnoreCase))
                .ToList();

            var candidates = machineMatched.Count > 0
                ? machineMatched
                : snapshots.ToList();

            // Compares parsed versions, so "1.10" ranks above "1.9"; unparseable text ranks as
            // 0.0.
            var highestVersion = candidates
                .Select(snapshot => ParseVersion(snapshot.State.HighestLaunchedVersion))
                .DefaultIfEmpty(new Version(0, 0))
                .Max() ?? new Version(0, 0);

            // Only records at the highest version feed the merged timing, so copies left by an
            // older version cannot shorten or lengthen the current window.
            var highestMatched = candidates
                .Where(snapshot => ParseVersion(snapshot.State.HighestLaunchedVersion) == highestVersion)
                .ToList();

            // The most recently seen record, with ties broken by UpdatedAtUtc, is the base of the
            // result and supplies every field not overridden below, such as SchemaVersion.
            var latestWriter = highestMatched
                .OrderByDescending(snapshot => snapshot.State.LastSeenUtc)
                .ThenByDescending(snapshot => snapshot.State.UpdatedAtUtc)
                .First()
                .State;

            // Earliest start and earliest expiry are taken, so one store holding a later expiry
            // cannot extend the window. Example: copies expiring on day 10 and day 12 merge to day
            // 10. The last-seen and updated times take the latest.
            var startedUtc = highestMatched.Min(snapshot => snapshot.State.TrialStartedUtc);
            var expiresUtc = highestMatched.Min(snapshot => snapshot.State.ExpiresUtc);
            var lastSeenUtc = highestMatched.Max(snapshot => snapshot.State.LastSeenUtc);
            var updatedUtc = highestMatched.Max(snapshot => snapshot.State.UpdatedAtUtc);
            // Picks the highest parsed non-blank last-launched version among the top records,
            // falling back to the base record's own last-launched or highest version.
            var lastLaunchedVersion = highestMatched
                .Select(snapshot => snapshot.State.LastLaunchedVersion)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value!)
                .OrderByDescending(value => ParseVersion(value))
                .FirstOrDefault() ?? latestWriter.LastLaunchedVersion ?? latestWriter.HighestLaunchedVersion;

            return latestWriter with
            {
                HighestLaunchedVersion = NormalizeVersionText(latestWriter.HighestLaunchedVersion, highestVersion),
                CurrentTrialVersion = string.IsNullOrWhiteSpace(latestWriter.CurrentTrialVersion)
                    ? NormalizeVersionText(latestWriter.HighestLaunchedVersion, highestVersion)
                    : latestWriter.CurrentTrialVersion,
                LastLaunchedVersion = lastLaunchedVersion,
                TrialStartedUtc = startedUtc,
                ExpiresUtc = expiresUtc,
                LastSeenUtc = lastSeenUtc,
                UpdatedAtUtc = updatedUtc,
                MachineFingerprintHash = currentFingerprintHash
            };
        }

        /// <summary>
        /// Returns false, with state set to null, when the store is empty, when decoding,
        /// decryption or JSON parsing throws (logged as a warning), or when the record lacks
        /// HighestLaunchedVersion; a successful read is passed through NormalizeState.
        /// </summary>
        private bool TryReadState(PolicyStore store, out DevelopmentUsageState state)
        {
            try
            {
                var payload = ReadProtectedPayload(store);
                if (string.IsNullOrWhiteSpace(payload))
                {
                    state = null!;
                    return false;
                }

                string? json;
                if (OperatingSystem.IsWindows())
                {
                    var encrypted = Convert.FromBase64String(payload);
                    // Uses current-user scope, so a payload protected under another Windows
                    // account fails here and is logged rather than used.
                    var clear = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                    json = Encoding.UTF8.GetString(clear);
                }
                else
                {
                    // Outside Windows the payload is only Base64 of the UTF-8 JSON, mirroring
                    // WriteState.
                    json = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
                }

                var deserialized = JsonSerializer.Deserialize<DevelopmentUsageState>(json, JsonOptions);
                if (deserialized is null || string.IsNullOrWhiteSpace(deserialized.HighestLaunchedVersion))
                {
                    state = null!;
                    return false;
                }

                state = NormalizeState(deserialized);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not read development usage state from {StoreId}", store.Id);
                state = null!;
                return false;
            }
        }

        /// <summary>
        /// Each store is written independently; an exception from one is logged and the remaining
        /// stores are still written.
        /// </summary>
        private void PersistState(IReadOnlyList<PolicyStore> stores, DevelopmentUsageState state)
        {
            foreach (var store in stores)
            {
                try
                {
                    WriteState(store, state);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not persist development usage state to {StoreId}", store.Id);
                }
            }
        }

        /// <summary>
        /// Normalizes the record again before serializing and encodes it exactly as TryReadState
        /// expects to decode it. A store with a FilePath is treated as a file store, and its
        /// registry fields are ignored.
        /// </summary>
        private void WriteState(PolicyStore store, DevelopmentUsageState state)
        {
            var json = JsonSerializer.Serialize(NormalizeState(state), JsonOptions);
            string payload;
            if (OperatingSystem.IsWindows())
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                var encrypted = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
                payload = Convert.ToBase64String(encrypted);
            }
            else
            {
                payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            }

            if (!string.IsNullOrWhiteSpace(store.FilePath))
            {
                // Creates the .runtime folder if it is missing; the file is overwritten as a
                // whole.
                Directory.CreateDirectory(Path.GetDirectoryName(store.FilePath)!);
                File.WriteAllText(store.FilePath, payload, Encoding.UTF8);
                return;
            }

            if (!OperatingSystem.IsWindows() || store.RegistryHive is null || string.IsNullOrWhiteSpace(store.RegistryValueName))
            {
                return;
            }

            using var baseKey = RegistryKey.OpenBaseKey(store.RegistryHive.Value, RegistryView.Default);
            // Opens the subkey or creates its whole path; the value is written as a plain string.
            using var key = baseKey.CreateSubKey(RegistrySubKey, writable: true);
            key?.SetValue(store.RegistryValueName, payload, RegistryValueKind.String);
        }

        /// <summary>
        /// File content is trimmed, and a missing file, missing key or non-string registry value
        /// yields null, which TryReadState treats as no record.
        /// </summary>
        private string? ReadProtectedPayload(PolicyStore store)
        {
            if (!string.IsNullOrWhiteSpace(store.FilePath))
            {
                return File.Exists(store.FilePath)
                    ? File.ReadAllText(store.FilePath, Encoding.UTF8).Trim()
                    : null;
            }

            if (!OperatingSystem.IsWindows() || store.RegistryHive is null || string.IsNullOrWhiteSpace(store.RegistryValueName))
            {
                return null;
            }

            using var baseKey = RegistryKey.OpenBaseKey(store.RegistryHive.Value, RegistryView.Default);
            using var key = baseKey.OpenSubKey(RegistrySubKey, writable: false);
            return key?.GetValue(store.RegistryValueName) as string;
        }

        /// <summary>
        /// Trims version text and fills blank trial and last-launched versions from the highest
        /// one. A default start or last-seen time becomes the current time, and a default expiry
        /// becomes now plus TrialDuration. A default UpdatedAtUtc takes the record's stored
        /// LastSeenUtc.
        /// </summary>
        private static DevelopmentUsageState NormalizeState(DevelopmentUsageState state)
        {
            var highestVersion = ParseVersion(state.HighestLaunchedVersion);
            var highestText = NormalizeVersionText(state.HighestLaunchedVersion, highestVersion);
            var trialVersionText = string.IsNullOrWhiteSpace(state.CurrentTrialVersion)
                ? highestText
                : NormalizeVersionText(state.CurrentTrialVersion, ParseVersion(state.CurrentTrialVersion));
            var lastLaunchedVersionText = string.IsNullOrWhiteSpace(state.LastLaunchedVersion)
                ? highestText
                : NormalizeVersionText(state.LastLaunchedVersion, ParseVersion(state.LastLaunchedVersion));

            return state with
            {
                HighestLaunchedVersion = highestText,
                CurrentTrialVersion = trialVersionText,
                LastLaunchedVersion = lastLaunchedVersionText,
                TrialStartedUtc = state.TrialStartedUtc == default ? DateTimeOffset.UtcNow : state.TrialStartedUtc,
                ExpiresUtc = state.ExpiresUtc == default ? DateTimeOffset.UtcNow.Add(TrialDuration) : state.ExpiresUtc,
                LastSeenUtc = state.LastSeenUtc == default ? DateTimeOffset.UtcNow : state.LastSeenUtc,
                UpdatedAtUtc = state.UpdatedAtUtc == default ? state.LastSeenUtc : state.UpdatedAtUtc
            };
        }

        private static string ResolveCurrentVersionText()
        {
            var assembly = Assembly.GetEntryAssembly() ?? typeof(DevelopmentUsagePolicyService).Assembly;
            var informational = assembly
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), inherit: false)
                .OfType<AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?
                .InformationalVersion;

            var baseVersion = string.IsNullOrWhiteSpace(informational)
                ? assembly.GetName().Version?.ToString() ?? "0.0.0.0"
                : informational.Split('+', 2)[0].Trim();

            var updateVersionNumber = ResolveCurrentUpdateVersionNumber(assembly);
            if (updateVersionNumber <= 0)
            {
                return baseVersion;
            }

            var parsed = ParseVersion(baseVersion);
            var revision = Math.Max(parsed.Build, 0);
            return $"{parsed.Major}.{parsed.Minor}.{revision}.{updateVersionNumber}";
        }

        /// <summary>
        /// Missing, non-numeric, zero or negative metadata all return 0, meaning the base version
        /// is used unchanged.
        /// </summary>
        private static int ResolveCurrentUpdateVersionNumber(Assembly assembly)
        {
            var raw = assembly
                .GetCustomAttributes(typeof(AssemblyMetadataAttribute), inherit: false)
                .OfType<AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => string.Equals(attribute.Key, "SytaRioUpdateVersionNumber", StringComparison.OrdinalIgnoreCase))?
                .Value;

            return int.TryParse(raw, out var value) && value > 0
                ? value
                : 0;
        }

        /// <summary>
        /// Falls back to the leading run of digits and dots. For example, "2.1.0-beta" stops at '-'
        /// and parses as 2.1.0, while "beta" leaves an empty string. That empty string and anything
        /// else unparseable return 0.0, which loses every version comparison.
        /// </summary>
        private static Version ParseVersion(string? raw)
        {
            if (Version.TryParse(raw, out var parsed))
            {
                return parsed;
            }

            if (!string.IsNullOrWhiteSpace(raw))
            {
                var digitsOnly = new string(raw.TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray());
                if (Version.TryParse(digitsOnly, out parsed))
                {
                    return parsed;
                }
            }

            return new Version(0, 0);
        }

        /// <summary>
        /// The original text is kept when present, so stored text can differ from what is compared:
        /// "2.1.0-beta" is saved as written but ranked as 2.1.0.
        /// </summary>
        private static string NormalizeVersionText(string? raw, Version version)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return version.ToString();
            }

            return raw.Trim();
        }

        /// <summary>
        /// Describes either a file store through FilePath or a registry store through hive and
        /// value name; Id only labels the store in log messages.
        /// </summary>
        private sealed record PolicyStore(
            string Id,
            string? FilePath = null,
            RegistryHive? RegistryHive = null,
            string? RegistryValueName = null);

        /// <summary>
        /// Pairs a store with the normalized record read from it, so BuildCanonicalState can merge
        /// records from all stores.
        /// </summary>
        private sealed record LoadedPolicySnapshot(
            PolicyStore Store,
            DevelopmentUsageState State);
    }
}
