using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Reads a release manifest from a configured or default URL, downloads and launches update installers.
/// </summary>
public sealed class ApplicationUpdateService : IApplicationUpdateService, IDisposable
{
    private const string DefaultInstallerUrl = "https://updates.example/f/installer";
    private const string DefaultInstallerChecksumUrl = "https://updates.example/f/installer/checksum";
    private const string ConfigFileName = "sytario.updates.json";
    private const string StateFileName = "update-state.json";
    private const string EnvUpdatesEnabled = "SYTARIO_UPDATES_ENABLED";
    private const string EnvManifestUrl = "SYTARIO_UPDATE_MANIFEST_URL";
    private const string EnvVersionUrl = "SYTARIO_UPDATE_VERSION_URL";
    private const string EnvInstallerUrl = "SYTARIO_UPDATE_INSTALLER_URL";
    private const string EnvInstallerChecksumUrl = "SYTARIO_UPDATE_INSTALLER_CHECKSUM_URL";
    private const string EnvChannel = "SYTARIO_UPDATE_CHANNEL";
    private const string EnvCheckIntervalHours = "SYTARIO_UPDATE_CHECK_INTERVAL_HOURS";

    private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(30);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _userDataPath;
    private readonly string? _installerBaseUrl;
    private readonly ILogger<ApplicationUpdateService> _logger;
    private readonly HttpClient _httpClient;
    private readonly SemaphoreSlim _stateLock = new(1, 1);

    public ApplicationUpdateService(
        string userDataPath,
        ILogger<ApplicationUpdateService> logger,
        string? installerBaseUrl = null)
        : this(userDataPath, logger, installerBaseUrl, null)
    {
    }

    internal ApplicationUpdateService(
        string userDataPath,
        ILogger<ApplicationUpdateService> logger,
        string? installerBaseUrl,
        HttpMessageHandler? handler)
    {
        _httpClient = handler is null ? new HttpClient() : new HttpClient(handler);
        _httpClient.Timeout = Timeout.InfiniteTimeSpan;
        _userDataPath = userDataPath;
        _logger = logger;
        _installerBaseUrl = string.IsNullOrWhiteSpace(installerBaseUrl)
            ? null
            : installerBaseUrl.Trim();
    }

    public async Task<ApplicationUpdateCheckResult?> CheckForUpdatesIfDueAsync(CancellationToken ct = default)
    {
        var options = LoadOptions();
        if (!options.Enabled)
        {
            return null;
        }

        var state = await ReadStateAsync(ct).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        var interval = TimeSpan.FromHours(Math.Max(24, options.CheckIntervalHours));
        if (state.LastCheckedUtc is { } lastChecked && now - lastChecked < interval)
        {
            return null;
        }

        return await CheckForUpdatesCoreAsync(options, force: false, ct).ConfigureAwait(false);
    }

    public async Task<ApplicationUpdateCheckResult?> CheckForUpdatesAsync(bool force, CancellationToken ct = default)
    {
        var options = LoadOptions();
        return await CheckForUpdatesCoreAsync(options, force, ct).ConfigureAwait(false);
    }

    private async Task<ApplicationUpdateCheckResult> CheckForUpdatesCoreAsync(
        UpdateRuntimeOptions options,
        bool force,
        CancellationToken ct)
    {
        if (!options.Enabled)
        {
            return ApplicationUpdateCheckResult.Disabled(
                ResolveCurrentVersionText(),
                ResolveCurrentUpdateVersionNumber(),
                ResolveCurrentBuildStamp());
        }

        var currentVersion = ResolveCurrentVersionText();
        var currentVersionNumber = ResolveCurrentUpdateVersionNumber();
        var currentBuildStamp = ResolveCurrentBuildStamp();
        if (string.IsNullOrWhiteSpace(options.ManifestUrl))
        {
            var unconfigured = new ApplicationUpdateCheckResult
            {
                Status = ApplicationUpdateCheckStatus.NotConfigured,
                CurrentVersion = currentVersion,
                CurrentVersionNumber = currentVersionNumber,
                CurrentBuildStamp = currentBuildStamp,
                LatestVersion = currentVersion,
                LatestVersionNumber = currentVersionNumber,
                Message = "Update manifest URL is not configured."
            };
            await WriteStateAsync(new UpdateState
            {
                LastCheckedUtc = DateTimeOffset.UtcNow,
                LastStatus = unconfigured.Status.ToString(),
                LastSeenVersion = currentVersion
            }, ct).ConfigureAwait(false);
            return unconfigured;
        }

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(ManifestTimeout);

        try
        {
            var json = await _httpClient.GetStringAsync(options.ManifestUrl, timeoutCts.Token).ConfigureAwait(false);

            var manifest = JsonSerializer.Deserialize<ApplicationUpdateManifest>(json, JsonOptions);
            if (manifest == null)
            {
                throw new InvalidOperationException("Update manifest response was empty or invalid.");
            }

            var result = BuildResult(currentVersion, currentVersionNumber, currentBuildStamp, options, manifest);
            await WriteStateAsync(new UpdateState
            {
                LastCheckedUtc = DateTimeOffset.UtcNow,
                LastStatus = result.Status.ToString(),
                LastSeenVersion = result.Update?.LatestVersion ?? currentVersion
            }, ct).ConfigureAwait(false);

            _logger.LogDebug("[UPDATE] Manifest fetched: {Status} current={CurrentVersion} latest={LatestVersion}",
                result.Status,
                result.CurrentVersion,
                result.Update?.LatestVersion ?? result.LatestVersion);

            return result;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning("[UPDATE] Manifest check timed out: {ManifestUrl}", options.ManifestUrl);
            return ApplicationUpdateCheckResult.Failed(
                currentVersion,
                "Update manifest check timed out.",
                bestEffortUnsupportedInDebug:
#if DEBUG
                true
#else
                false
#endif
                ,
                currentVersionNumber: currentVersionNumber,
                currentBuildStamp: currentBuildStamp);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "[UPDATE] Manifest check failed: {ManifestUrl}", options.ManifestUrl);
            return ApplicationUpdateCheckResult.Failed(
                currentVersion,
                ex.Message,
                bestEffortUnsupportedInDebug:
#if DEBUG
                true
#else
                false
#endif
                ,
                currentVersionNumber: currentVersionNumber,
                currentBuildStamp: currentBuildStamp);
        }
    }

    private static ApplicationUpdateCheckResult BuildResult(
        string currentVersion,
        int currentVersionNumber,
        long currentBuildStamp,
        UpdateRuntimeOptions options,
        ApplicationUpdateManifest manifest)
    {
        var latestVersion = ResolveLatestVersionText(manifest);
        var latestVersionNumber = ResolveLatestVersionNumber(manifest);
        var latestBuildStamp = ResolveLatestBuildStamp(manifest);
        var comparison = CompareVersionAndBuild(latestVersion, latestBuildStamp, currentVersion, currentBuildStamp);
        if (comparison <= 0)
        {
            return new ApplicationUpdateCheckResult
            {
                Status = ApplicationUpdateCheckStatus.UpToDate,
                CurrentVersion = currentVersion,
                CurrentVersionNumber = currentVersionNumber,
                CurrentBuildStamp = currentBuildStamp,
                Message = "Application is up to date."
            };
        }

        var checksum = string.IsNullOrWhiteSpace(manifest.InstallerSha256) ? manifest.Sha256 : manifest.InstallerSha256;
        var installerUrl = string.IsNullOrWhiteSpace(manifest.InstallerUrl)
            ? options.InstallerUrl
            : manifest.InstallerUrl;
        var installerChecksumUrl = string.IsNullOrWhiteSpace(manifest.InstallerChecksumUrl)
            ? options.InstallerChecksumUrl
            : manifest.InstallerChecksumUrl;

        // Manifests may provide relative installer/checksum paths.
        if (Uri.TryCreate(options.ManifestUrl, UriKind.Absolute, out var manifestUri))
        {
            if (!string.IsNullOrWhiteSpace(installerUrl))
            {
                installerUrl = new Uri(manifestUri, installerUrl).AbsoluteUri;
            }

            if (!string.IsNullOrWhiteSpace(installerChecksumUrl))
            {
                installerChecksumUrl = new Uri(manifestUri, installerChecksumUrl).AbsoluteUri;
            }
        }

        return new ApplicationUpdateCheckResult
        {
            Status = ApplicationUpdateCheckStatus.UpdateAvailable,
            CurrentVersion = currentVersion,
            CurrentVersionNumber = currentVersionNumber,
            CurrentBuildStamp = currentBuildStamp,
            Update = new ApplicationUpdateInfo
            {
                CurrentVersion = currentVersion,
                CurrentVersionNumber = currentVersionNumber,
                CurrentBuildStamp = currentBuildStamp,
                LatestVersion = latestVersion,
                LatestVersionNumber = latestVersionNumber,
                LatestBuildStamp = latestBuildStamp,
                Channel = string.IsNullOrWhiteSpace(manifest.Channel) ? options.Channel : manifest.Channel,
                PublishedUtc = manifest.PublishedUtc ?? manifest.BuildDateUtc ?? manifest.GeneratedUtc,
                InstallerUrl = installerUrl,
                InstallerChecksumUrl = installerChecksumUrl,
                InstallerSha256 = checksum,
                InstallerFileName = manifest.OriginalName,
                MainExecutableFileName = manifest.MainExecutable?.FileName,
                MainExecutableMd5 = manifest.MainExecutable?.Md5,
                ReleaseNotes = manifest.ReleaseNotes,
                ReleaseNotesUrl = manifest.ReleaseNotesUrl,
                IsCritical = manifest.IsCritical
            }
        };
    }

    /// <summary>
    /// Downloads an update installer and verifies its SHA-256 checksum.
    /// </summary>
    public async Task<string> DownloadInstallerAsync(
        ApplicationUpdateInfo? update,
        IProgress<ApplicationUpdateDownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(update);
        if (string.IsNullOrWhiteSpace(update.InstallerUrl))
        {
            throw new InvalidOperationException("Update installer URL is not configured.");
        }

        var checksum = string.IsNullOrWhiteSpace(update.InstallerSha256) || string.IsNullOrWhiteSpace(update.InstallerFileName)
            ? await FetchInstallerChecksumAsync(update.InstallerChecksumUrl, ct).ConfigureAwait(false)
            : null;
        var expectedSha256 = string.IsNullOrWhiteSpace(update.InstallerSha256)
            ? checksum?.Sha256?.Trim()
            : update.InstallerSha256.Trim();
        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            throw new InvalidOperationException("Update installer checksum is not configured.");
        }

        var updateDir = Path.Combine(_userDataPath, "Updates");
        Directory.CreateDirectory(updateDir);
        var fileName = ResolveInstallerFileName(update, checksum?.OriginalName);
        var installerPath = Path.Combine(updateDir, fileName);
        var tempPath = installerPath + ".download";

        TryDeleteFile(tempPath);

        if (File.Exists(installerPath))
        {
            var existingHash = await ComputeSha256Async(installerPath, ct).ConfigureAwait(false);
            if (string.Equals(existingHash, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                progress?.Report(new ApplicationUpdateDownloadProgress
                {
                    Stage = "completed",
                    Percent = 100
                });
                _logger.LogInformation("[UPDATE] Reusing already downloaded installer: {InstallerPath}", installerPath);
                return installerPath;
            }
        }

        progress?.Report(new ApplicationUpdateDownloadProgress { Stage = "downloading" });

        using (var response = await _httpClient.GetAsync(
            update.InstallerUrl,
            HttpCompletionOption.ResponseHeadersRead,
            ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();

            await using var sourceStream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using (var destinationStream = File.Create(tempPath))
            {
                var buffer = new byte[128 * 1024];
                long persisted = 0;
                var expectedBytes = response.Content.Headers.ContentLength;
                int read;
                while ((read = await sourceStream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await destinationStream.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    persisted += read;
                    progress?.Report(new ApplicationUpdateDownloadProgress
                    {
                        Stage = "downloading",
                        BytesReceived = persisted,
                        TotalBytes = expectedBytes,
                        Percent = expectedBytes is > 0
                            ? persisted * 100d / expectedBytes.Value
                            : null
                    });
                }
            }
        }

        progress?.Report(new ApplicationUpdateDownloadProgress
        {
            Stage = "verifying",
            Percent = 100
        });

        var actualHash = await ComputeSha256Async(tempPath, ct).ConfigureAwait(false);
        if (!string.Equals(actualHash, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDeleteFile(tempPath);
            throw new InvalidOperationException("Downloaded update installer checksum does not match the manifest.");
        }

        File.Move(tempPath, installerPath, overwrite: true);
        progress?.Report(new ApplicationUpdateDownloadProgress
        {
            Stage = "completed",
            Percent = 100
        });

        return installerPath;
    }

    /// <summary>
    /// Launches a downloaded update installer.
    /// </summary>
    public async Task LaunchInstallerAsync(string? installerPath, CancellationToken ct = default)
    {
        var launch = await PrepareInstallerLaunchAsync(installerPath, ct).ConfigureAwait(false);
        launch();
    }

    /// <summary>
    /// Prepares an installer handoff while cancellation is still allowed. The returned action performs the process start.
    /// </summary>
    public async Task<Action> PrepareInstallerLaunchAsync(string? installerPath, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
        {
            throw new FileNotFoundException("Update installer was not found.", installerPath);
        }

        await CatalogMaintenanceProcess.StopForUpdateAsync(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        var startInfo = new ProcessStartInfo
        {
            FileName = installerPath,
            WorkingDirectory = Path.GetDirectoryName(installerPath) ?? AppContext.BaseDirectory,
            UseShellExecute = true
        };
        return () =>
        {
            using var _ = Process.Start(startInfo);
        };
    }

    private UpdateRuntimeOptions LoadOptions()
    {
        var installerBaseUrl = _installerBaseUrl ?? DefaultInstallerUrl;
        var options = new UpdateRuntimeOptions
        {
            Enabled = true,
            ManifestUrl = installerBaseUrl.TrimEnd('/') + "/version",
            InstallerUrl = installerBaseUrl,
            InstallerChecksumUrl = installerBaseUrl + "/checksum",
            Channel = "stable",
            CheckIntervalHours = 24
        };

        // 先读配置文件，再由环境变量覆盖，方便测试和发布时快速切换源。
        ApplyFileOptions(options);
        ApplyEnvironmentOptions(options);
        return options;
    }

    private static void ApplyEnvironmentOptions(UpdateRuntimeOptions options)
    {
        if (TryParseBoolean(Environment.GetEnvironmentVariable(EnvUpdatesEnabled), out var enabled))
        {
            options.Enabled = enabled;
        }

        var manifestUrl = Environment.GetEnvironmentVariable(EnvManifestUrl);
        if (!string.IsNullOrWhiteSpace(manifestUrl))
        {
            options.ManifestUrl = manifestUrl.Trim();
        }

        var versionUrl = Environment.GetEnvironmentVariable(EnvVersionUrl);
        if (!string.IsNullOrWhiteSpace(versionUrl))
        {
            options.ManifestUrl = versionUrl.Trim();
        }

        var installerUrl = Environment.GetEnvironmentVariable(EnvInstallerUrl);
        if (!string.IsNullOrWhiteSpace(installerUrl))
        {
            options.InstallerUrl = installerUrl.Trim();
        }

        var installerChecksumUrl = Environment.GetEnvironmentVariable(EnvInstallerChecksumUrl);
        if (!string.IsNullOrWhiteSpace(installerChecksumUrl))
        {
            options.InstallerChecksumUrl = installerChecksumUrl.Trim();
        }

        var channel = Environment.GetEnvironmentVariable(EnvChannel);
        if (!string.IsNullOrWhiteSpace(channel))
        {
            options.Channel = channel.Trim();
        }

        if (int.TryParse(Environment.GetEnvironmentVariable(EnvCheckIntervalHours), out var interval) && interval > 0)
        {
            options.CheckIntervalHours = Math.Min(interval, 24 * 30);
        }
    }

    private static void ApplyFileOptions(UpdateRuntimeOptions options)
    {
        var path = Path.Combine(AppContext.BaseDirectory, ConfigFileName);
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            using var stream = File.OpenRead(path);
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;
            var configRoot = TryGetProperty(root, "updates", out var updates) && updates.ValueKind == JsonValueKind.Object
                ? updates
                : root;

            if (TryGetProperty(configRoot, "enabled", out var enabled) && TryParseJsonBoolean(enabled, out var enabledValue))
            {
                options.Enabled = enabledValue;
            }

            if (TryGetProperty(configRoot, "manifestUrl", out var manifest) && manifest.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(manifest.GetString()))
            {
                options.ManifestUrl = manifest.GetString()!.Trim();
            }

            if (TryGetProperty(configRoot, "checksumUrl", out var versionManifest) &&
                versionManifest.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(versionManifest.GetString()))
            {
                options.ManifestUrl = versionManifest.GetString()!.Trim();
            }

            if (TryGetProperty(configRoot, "versionUrl", out var renamedVersionManifest) &&
                renamedVersionManifest.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(renamedVersionManifest.GetString()))
            {
                options.ManifestUrl = renamedVersionManifest.GetString()!.Trim();
            }

            if (TryGetProperty(configRoot, "installerChecksumUrl", out var versionManifestInstallerChecksums) &&
                versionManifestInstallerChecksums.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(versionManifestInstallerChecksums.GetString()))
            {
                options.InstallerChecksumUrl = versionManifestInstallerChecksums.GetString()!.Trim();
            }

            if (TryGetProperty(configRoot, "installerUrl", out var installer) && installer.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(installer.GetString()))
            {
                options.InstallerUrl = installer.GetString()!.Trim();
            }

            if (TryGetProperty(configRoot, "channel", out var channel) && channel.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(channel.GetString()))
            {
                options.Channel = channel.GetString()!.Trim();
            }

            if (TryGetProperty(configRoot, "checkIntervalHours", out var interval) &&
                interval.TryGetInt32(out var hours))
            {
                if (hours > 0)
                {
                    options.CheckIntervalHours = Math.Min(hours, 24 * 30);
                }
            }
        }
        catch
        {
            // 配置文件是可选能力，损坏时保持默认配置。
        }
    }

    private async Task<UpdateState> ReadStateAsync(CancellationToken ct)
    {
        var path = GetStatePath();
        if (!File.Exists(path))
        {
            return new UpdateState();
        }

        await _stateLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var stream = File.OpenRead(path);
            var state = await JsonSerializer.DeserializeAsync<UpdateState>(stream, JsonOptions, ct).ConfigureAwait(false);
            return state ?? new UpdateState();
        }
        catch
        {
            return new UpdateState();
        }
        finally
        {
            _stateLock.Release();
        }
    }

    private async Task WriteStateAsync(UpdateState state, CancellationToken ct)
    {
        var path = GetStatePath();
        var dir = Path.GetDirectoryName(path);
        Directory.CreateDirectory(dir!);

        await _stateLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var stream = File.Create(path);
            await JsonSerializer.SerializeAsync(stream, state, JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "[UPDATE] Failed to write update state.");
        }
        finally
        {
            _stateLock.Release();
        }
    }

    private string GetStatePath()
    {
        return Path.Combine(_userDataPath, StateFileName);
    }

    private static string ResolveCurrentVersionText()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(ApplicationUpdateService).Assembly;
        var informationalVersion = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            return NormalizeVersionText(informationalVersion);
        }

        return NormalizeVersionText(assembly.GetName().Version?.ToString() ?? "0.0.0");
    }

    private static int ResolveCurrentUpdateVersionNumber()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(ApplicationUpdateService).Assembly;
        var metadata = assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .OfType<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, "SytaRioUpdateVersionNumber", StringComparison.OrdinalIgnoreCase));

        return int.TryParse(metadata?.Value, out var versionNumber) && versionNumber > 0
            ? versionNumber
            : 0;
    }

    private static int ResolveLatestVersionNumber(ApplicationUpdateManifest manifest)
    {
        if (manifest.UpdateVersionNumber > 0)
        {
            return manifest.UpdateVersionNumber;
        }

        if (manifest.VersionNumber > 0)
        {
            return manifest.VersionNumber;
        }

        return 0;
    }

    private static bool HasVersionText(ApplicationUpdateManifest manifest)
    {
        return !string.IsNullOrWhiteSpace(manifest.Version) ||
               !string.IsNullOrWhiteSpace(manifest.LatestVersion) ||
               !string.IsNullOrWhiteSpace(manifest.InformationalVersion);
    }

    private static string ResolveLatestVersionText(ApplicationUpdateManifest manifest)
    {
        if (!string.IsNullOrWhiteSpace(manifest.Version))
        {
            return NormalizeVersionText(manifest.Version);
        }

        if (!string.IsNullOrWhiteSpace(manifest.LatestVersion))
        {
            return NormalizeVersionText(manifest.LatestVersion);
        }

        if (!string.IsNullOrWhiteSpace(manifest.InformationalVersion))
        {
            return NormalizeVersionText(manifest.InformationalVersion);
        }

        var updateVersionNumber = ResolveLatestVersionNumber(manifest);
        return updateVersionNumber <= 0
            ? "0.0.0"
            : updateVersionNumber.ToString(CultureInfo.InvariantCulture);
    }

    private static int CompareVersions(string left, string right)
    {
        var leftVersion = ParseVersion(left);
        var rightVersion = ParseVersion(right);

        return leftVersion.CompareTo(rightVersion);
    }

    internal static int CompareVersionAndBuild(string latestVersion, long latestStamp, string currentVersion, long currentStamp)
    {
        var versionComparison = CompareVersions(latestVersion, currentVersion);
        if (versionComparison != 0)
        {
            return versionComparison;
        }

        return latestStamp.CompareTo(currentStamp);
    }

    private static long ResolveCurrentBuildStamp()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(ApplicationUpdateService).Assembly;
        var informationalVersion = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion;

        return ParseBuildStamp(informationalVersion);
    }

    private static long ResolveLatestBuildStamp(ApplicationUpdateManifest manifest)
    {
        var metadataBuildStamp = ParseBuildStampDigits(manifest.BuildStamp);
        return metadataBuildStamp > 0
            ? metadataBuildStamp
            : ParseBuildStamp(manifest.InformationalVersion);
    }

    internal static long ParseBuildStamp(string? informationalVersion)
    {
        if (string.IsNullOrWhiteSpace(informationalVersion))
        {
            return 0;
        }

        var buildMarker = informationalVersion.IndexOf("build.", StringComparison.OrdinalIgnoreCase);
        var raw = buildMarker >= 0
            ? informationalVersion[(buildMarker + "build.".Length)..]
            : informationalVersion;
        return ParseBuildStampDigits(raw);
    }

    private static long ParseBuildStampDigits(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 0;
        }

        var digits = new string(raw.Trim().TakeWhile(char.IsDigit).ToArray());
        if (digits.Length < 14 || !long.TryParse(digits[..14], out var value))
        {
            return 0;
        }

        return value;
    }

    private static Version ParseVersion(string raw)
    {
        var normalized = NormalizeVersionText(raw);
        if (Version.TryParse(normalized, out var parsedVersion))
        {
            return parsedVersion;
        }

        var prefix = new string(normalized.TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray());
        if (Version.TryParse(prefix, out var fallbackVersion))
        {
            return fallbackVersion;
        }

        return new Version(0, 0, 0);
    }

    private static string NormalizeVersionText(string? raw)
    {
        var value = (raw ?? string.Empty).Trim();
        if (value.StartsWith('v') || value.StartsWith('V'))
        {
            value = value[1..];
        }

        var build = value.IndexOf('+', StringComparison.Ordinal);
        if (build >= 0)
        {
            value = value[..build];
        }

        var pre = value.IndexOf('-', StringComparison.Ordinal);
        if (pre >= 0)
        {
            value = value[..pre];
        }

        return string.IsNullOrWhiteSpace(value) ? "0.0.0" : value.Trim();
    }

    private static string ResolveInstallerFileName(ApplicationUpdateInfo update, string? checksumFileName = null)
    {
        if (!string.IsNullOrWhiteSpace(update.InstallerFileName))
        {
            return SanitizeInstallerFileName(update.InstallerFileName);
        }

        if (!string.IsNullOrWhiteSpace(checksumFileName))
        {
            return SanitizeInstallerFileName(checksumFileName);
        }

        var fromUrl = TryGetUriFileName(update.InstallerUrl);
        return SanitizeInstallerFileName(string.IsNullOrWhiteSpace(fromUrl)
            ? $"SytaRioSetup-{update.LatestVersion}.exe"
            : fromUrl);
    }

    private static string SanitizeInstallerFileName(string fileName)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            fileName = fileName.Replace(invalid, '_');
        }

        if (!fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return Path.GetFileNameWithoutExtension(fileName) + ".exe";
        }

        return fileName;
    }

    private static string? TryGetUriFileName(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var segment = Path.GetFileName(uri.LocalPath);
        return string.IsNullOrWhiteSpace(segment) ? null : segment;
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }

    private async Task<ApplicationUpdateInstallerChecksum?> FetchInstallerChecksumAsync(string? checksumUrl, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(checksumUrl))
        {
            return null;
        }

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(ManifestTimeout);
        var json = await _httpClient.GetStringAsync(checksumUrl, timeoutCts.Token).ConfigureAwait(false);
        var parsed = JsonSerializer.Deserialize<ApplicationUpdateInstallerChecksum>(json, JsonOptions);
        if (parsed is null || string.IsNullOrWhiteSpace(parsed.Sha256))
        {
            throw new InvalidOperationException("Update installer checksum metadata is empty or invalid.");
        }

        return parsed;
    }

    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    private static bool TryParseJsonBoolean(JsonElement element, out bool value)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.True:
                value = true;
                return true;
            case JsonValueKind.False:
                value = false;
                return true;
            case JsonValueKind.String:
                return TryParseBoolean(element.GetString(), out value);
            case JsonValueKind.Number when element.TryGetInt32(out var numeric) && numeric is 0 or 1:
                value = numeric == 1;
                return true;
            default:
                value = true;
                return false;
        }
    }

    private static bool TryParseBoolean(string? rawValue, out bool value)
    {
        value = true;
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return false;
        }

        var normalized = rawValue.Trim().ToLowerInvariant();
        switch (normalized)
        {
            case "true":
            case "yes":
            case "on":
            case "enabled":
            case "1":
            case "y":
                value = true;
                return true;
            case "false":
            case "no":
            case "off":
            case "disabled":
            case "0":
            case "n":
                value = false;
                return true;
            default:
                return false;
        }
    }

    private static void TryDeleteFile(string? path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Update cleanup should not fail user flow.
        }
    }

    public void Dispose()
    {
        _httpClient.Dispose();
        _stateLock.Dispose();
    }

    private sealed class UpdateRuntimeOptions
    {
        public bool Enabled { get; set; }
        public string? ManifestUrl { get; set; }
        public string? InstallerUrl { get; set; }
        public string? InstallerChecksumUrl { get; set; }
        public string Channel { get; set; } = "stable";
        public int CheckIntervalHours { get; set; } = 24;
    }

    private sealed class UpdateState
    {
        public DateTimeOffset? LastCheckedUtc { get; init; }
        public string? LastStatus { get; init; }
        public string? LastSeenVersion { get; init; }
    }
}
