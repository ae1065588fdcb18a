/*
 * Stores UI and AI preferences as text values through ILibraryService, one key per setting. Simple
 * values are trimmed, lowercased or clamped on save and parsed leniently on read, yielding null or
 * a default when the stored text is missing or invalid. Structured settings travel as JSON, and
 * each JSON read catches parse failures and falls back. AI settings live under a unified key plus
 * two older keys: reads prefer the unified key and migrate from the older ones otherwise, while
 * saves write all three. API keys and the proxy password pass through SecretProtector before
 * storage.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Logging;

namespace SytaRio.Services;

/// <summary>
/// Keeps no cached state besides the library service reference, so every getter reads storage
/// afresh and every save awaits its write before returning.
/// </summary>
public sealed class NavigationStateService : INavigationStateService
{
	/// <summary>
	/// Passed unchanged to SecretProtector by both ProtectSecret and UnprotectSecret, so protecting
	/// and unprotecting use the same extra entropy bytes.
	/// </summary>
	private static readonly byte[] AiSettingsEntropy = Encoding.UTF8.GetBytes("SytaRio.AiAccessSettings.v1");
	/// <summary>
	/// Saved values are looked up only by these exact strings, so changing one leaves the value
	/// already stored under the old key unreachable from this class.
	/// </summary>
	private const string KeyLastOpened = "last_opened_folder_path";
	private const string KeyLastSelectedPath = "last_selected_file_path";
	private const string KeyUiLanguage = "ui_language";
	private const string KeyThumbnailWidth = "thumbnail_width";
	private const string KeyLoggingVerbosity = "logging_verbosity";
	private const string KeyDebugLoggingEnabled = "debug_logging_enabled";
	private const string KeyNetworkIndexStorageRoot = "network_index_storage_root";
	private const string KeyMetadataPanelState = "metadata_panel_state";
	private const string KeyMetadataPanelWidth = "metadata_panel_width";
	private const string KeyMetadataDisplaySettings = "metadata_display_settings_v1";
	private const string KeyTheme = "theme";
	private const string KeyWelcomeNoticeSuppressed = "welcome_notice_suppressed";
	private const string KeyPreviewFilmstripVisible = "preview_filmstrip_visible";
	private const string KeySubfolderStripExpanded = "subfolder_strip_expanded";
	private const string KeySubfolderIconSize = "subfolder_icon_size";
	/// <summary>
	/// Completed by BuildCatalogSortKey with a SHA-256 hex digest of the folder path, giving one
	/// sort entry per folder.
	/// </summary>
	private const string KeyCatalogSortPrefix = "catalog_sort:";
	private const string KeyManualNetworkResources = "manual_network_resources";
	private const string KeyAiProviderSettings = "ai_provider_settings_v1";
	private const string KeyAiAccessSettings = "ai_access_settings_v1";
	private const string KeyAttributionPromptSettings = "attribution_prompt_settings_v1";
	private const string KeyLocalLlmSettings = "local_llm_settings_v1";
	/// <summary>
	/// Completed with the caller's trimmed, lowercased layout key, so "Main" and "main " share one
	/// entry.
	/// </summary>
	private const string KeyWindowLayoutPrefix = "window_layout:";
	/// <summary>
	/// Completed with the trimmed, lowercased file extension, so ".JPG" and ".jpg" share one entry.
	/// </summary>
	private const string KeyPreviousFileAssociationPrefix = "previous_file_association:";

	/// <summary>
	/// Backing store for every setting this class reads or writes; all persistence goes through its
	/// GetSettingAsync and SetSettingAsync.
	/// </summary>
	private readonly ILibraryService _libraryService;

	/// <summary>
	/// Gives each path one canonical text form so stored paths and hash keys compare equal: the
	/// path is made absolute and trailing separators are dropped, except that a drive or filesystem
	/// root keeps its separator. Example: "C:\Photos\" becomes "C:\Photos", while "C:\" stays "C:\"
	/// rather than the drive-relative "C:".
	/// </summary>
	private static string NormalizePath(string path)
	{
		string fullPath = Path.GetFullPath(path);
		string pathRoot = Path.GetPathRoot(fullPath);

        // Compares with separators trimmed from both sides, so a path that is only its root is
        // detected; on Unix "/" trims to "" on both sides and "/" is returned intact.
        if (!string.IsNullOrWhiteSpace(pathRoot) 
            && string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), 
                                pathRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), 
                                StringComparison.OrdinalIgnoreCase))
		{
			return pathRoot;
		}

		// Both separator kinds are trimmed so a path ending in either "\" or "/" gets the same
		// form.
		return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
	}

	public NavigationStateService(ILibraryService libraryService)
	{
        _libraryService = libraryService;
	}

	/// <summary>
	/// Returns the last opened folder when it still exists, otherwise the user's Pictures folder,
	/// always in NormalizePath form.
	/// </summary>
	public async Task<string> GetStartupFolderAsync(CancellationToken ct = default)
	{
		string? lastFolder = await _libraryService.GetSettingAsync(KeyLastOpened, ct);
        
		if (!string.IsNullOrEmpty(lastFolder))
		{
			// Any exception from the existence check or from NormalizePath (for example an invalid
			// path string) is swallowed, and the Pictures fallback is used instead.
			try
			{
				if (Directory.Exists(lastFolder))
				{
					return NormalizePath(lastFolder);
				}
			}
			catch {}
		}

		// Reached when nothing was saved, the folder no longer exists, or checking it threw.
		return NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
	}

	/// <summary>
	/// Empty input is ignored, so an earlier stored folder is never overwritten with an empty
	/// value.
	/// </summary>
	public async Task SaveLastOpenedFolderAsync(string path, CancellationToken ct = default)
	{
        if (!string.IsNullOrEmpty(path))
        {
            string normalized = NormalizePath(path);
            await _libraryService.SetSettingAsync(KeyLastOpened, normalized, ct);
        }
	}

	/// <summary>
	/// Same empty-input guard as SaveLastOpenedFolderAsync; the path is stored normalized but need
	/// not exist.
	/// </summary>
	public async Task UpdateLastSelectedPathAsync(string path, CancellationToken ct = default)
	{
		if (!string.IsNullOrEmpty(path))
			await _libraryService.SetSettingAsync(KeyLastSelectedPath, NormalizePath(path), ct);
	}

	/// <summary>
	/// Returns whatever code was stored, trimmed and lowercased; unlike the save path it does not
	/// restrict the value to the supported codes.
	/// </summary>
	public async Task<string?> GetUiLanguageAsync(CancellationToken ct = default)
	{
		string? savedLanguage = await _libraryService.GetSettingAsync(KeyUiLanguage, ct);
		return string.IsNullOrWhiteSpace(savedLanguage)
			? null
			: savedLanguage.Trim().ToLowerInvariant();
	}

	public async Task SaveUiLanguageAsync(string languageCode, CancellationToken ct = default)
	{
		if (string.IsNullOrWhiteSpace(languageCode))
			return;

		// Input is canonicalized before the check, so " RU " is stored as "ru", while any
		// unsupported code such as "de" is stored as "en".
		string normalized = languageCode.Trim().ToLowerInvariant();
		if (normalized is not ("en" or "ru"))
			normalized = "en";

		await _libraryService.SetSettingAsync(KeyUiLanguage, normalized, ct);
	}

	/// <summary>
	/// Returns null for both a missing value and unparsable text; the stored value is not clamped
	/// again on read.
	/// </summary>
	public async Task<double?> GetThumbnailWidthAsync(CancellationToken ct = default)
	{
		string? savedWidth = await _libraryService.GetSettingAsync(KeyThumbnailWidth, ct);
		if (string.IsNullOrWhiteSpace(savedWidth))
			return null;

		// Invariant culture matches the save side, so "180.5" parses the same under a locale that
		// uses a decimal comma.
		return double.TryParse(savedWidth, NumberStyles.Float, CultureInfo.InvariantCulture, out double width)
			? width
			: null;
	}

	public async Task SaveThumbnailWidthAsync(double width, CancellationToken ct = default)
	{
		// Keeps the stored width between 76 and 320: 500 is stored as "320", 40 as "76".
		double normalized = Math.Clamp(width, 76d, 320d);
		await _libraryService.SetSettingAsync(
			KeyThumbnailWidth,
			normalized.ToString(CultureInfo.InvariantCulture),
			ct);
	}

	/// <summary>
	/// Derived from the verbosity setting rather than its own key; when no verbosity can be
	/// resolved the lifted comparison yields false, not null.
	/// </summary>
	public async Task<bool?> GetDebugLoggingEnabledAsync(CancellationToken ct = default)
	{
		AppLoggingVerbosity? verbosity = await GetLoggingVerbosityAsync(ct);
		return verbosity?.Normalize() == AppLoggingVerbosity.Debug;
	}

	/// <summary>
	/// Maps the flag onto the two verbosity levels, so enabling gives Debug and disabling gives
	/// Release, and both keys are written by the call below.
	/// </summary>
	public async Task SaveDebugLoggingEnabledAsync(bool isEnabled, CancellationToken ct = default)
	{
		await SaveLoggingVerbosityAsync(
			isEnabled ? AppLoggingVerbosity.Debug : AppLoggingVerbosity.Release,
			ct);
	}

	/// <summary>
	/// Resolves verbosity from the current key first and only then from the boolean key; null means
	/// neither key holds a parsable value.
	/// </summary>
	public async Task<AppLoggingVerbosity?> GetLoggingVerbosityAsync(CancellationToken ct = default)
	{
		string? savedVerbosity = await _libraryService.GetSettingAsync(KeyLoggingVerbosity, ct);
		// Normalize is applied on read as well as on save, so a stored value is folded to the same
		// level SaveLoggingVerbosityAsync would have written.
		if (AppLoggingVerbosityExtensions.TryParse(savedVerbosity, out AppLoggingVerbosity verbosity))
		{
			return verbosity.Normalize();
		}

		// Backward compatibility with the former boolean-only debug flag.
		string? savedFlag = await _libraryService.GetSettingAsync(KeyDebugLoggingEnabled, ct);
		// "true" maps to Debug and "false" to Release; any other text, or a missing value, gives
		// null.
		return bool.TryParse(savedFlag, out bool isEnabled)
			? isEnabled ? AppLoggingVerbosity.Debug : AppLoggingVerbosity.Release
			: null;
	}

	public async Task SaveLoggingVerbosityAsync(
		AppLoggingVerbosity verbosity,
		CancellationToken ct = default)
	{
		// Normalized once so both keys below are written from the same value.
		AppLoggingVerbosity normalized = verbosity.Normalize();
		await _libraryService.SetSettingAsync(
			KeyLoggingVerbosity,
			normalized.ToStorageValue(),
			ct);

		// Keep the old key readable for rollback to earlier builds.
		await _libraryService.SetSettingAsync(
			KeyDebugLoggingEnabled,
			normalized == AppLoggingVerbosity.Debug ? "true" : "false",
			ct);
	}

	/// <summary>
	/// A stored empty string (written when the root is cleared) comes back as null.
	/// </summary>
	public async Task<string?> GetNetworkIndexStorageRootAsync(CancellationToken ct = default)
	{
		string? storageRoot = await _libraryService.GetSettingAsync(KeyNetworkIndexStorageRoot, ct);
		return string.IsNullOrWhiteSpace(storageRoot) ? null : storageRoot.Trim();
	}

	public async Task SaveNetworkIndexStorageRootAsync(string? path, CancellationToken ct = default)
	{
		// Blank input clears the setting by storing an empty string; otherwise the trimmed path is
		// made absolute against the current directory, without trimming trailing separators as
		// NormalizePath does.
		string normalized = string.IsNullOrWhiteSpace(path)
			? string.Empty
			: Path.GetFullPath(path.Trim());

		await _libraryService.SetSettingAsync(KeyNetworkIndexStorageRoot, normalized, ct);
	}

	/// <summary>
	/// Blank stored text reads as null, so callers apply their own default panel state.
	/// </summary>
	public async Task<string?> GetMetadataPanelStateAsync(CancellationToken ct = default)
	{
		string? saved = await _libraryService.GetSettingAsync(KeyMetadataPanelState, ct);
		return string.IsNullOrWhiteSpace(saved) ? null : saved.Trim();
	}

	public async Task SaveMetadataPanelStateAsync(string state, CancellationToken ct = default)
	{
		// Blank states are ignored rather than stored, leaving any earlier value in place.
		if (string.IsNullOrWhiteSpace(state))
			return;
		await _libraryService.SetSettingAsync(KeyMetadataPanelState, state.Trim(), ct);
	}

	/// <summary>
	/// Returns the raw parsed width; the 220 to 800 range is enforced only when saving.
	/// </summary>
	public async Task<double?> GetMetadataPanelWidthAsync(CancellationToken ct = default)
	{
		string? saved = await _libraryService.GetSettingAsync(KeyMetadataPanelWidth, ct);
		if (string.IsNullOrWhiteSpace(saved))
			return null;
		return double.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture, out double width) ? width : null;
	}

	public async Task SaveMetadataPanelWidthAsync(double width, CancellationToken ct = default)
	{
		// Example: 1000 is stored as "800" and 100 as "220".
		double clamped = Math.Clamp(width, 220d, 800d);
		await _libraryService.SetSettingAsync(
			KeyMetadataPanelWidth,
			clamped.ToString(CultureInfo.InvariantCulture),
			ct);
	}

	/// <summary>
	/// Never returns null: missing text, JSON that fails to parse, or a JSON null all end in the
	/// built-in defaults via the fallbacks below.
	/// </summary>
	public async Task<MetadataDisplaySettings> GetMetadataDisplaySettingsAsync(CancellationToken ct = default)
	{
		string? saved = await _libraryService.GetSettingAsync(KeyMetadataDisplaySettings, ct);
		if (string.IsNullOrWhiteSpace(saved))
			return CreateDefaultMetadataDisplaySettings();

		try
		{
			// A literal JSON "null" deserializes to null, which NormalizeMetadataDisplaySettings
			// turns into the defaults.
			MetadataDisplaySettings? settings = JsonSerializer.Deserialize<MetadataDisplaySettings>(saved);
			return NormalizeMetadataDisplaySettings(settings);
		}
		catch
		{
			return CreateDefaultMetadataDisplaySettings();
		}
	}

	public async Task SaveMetadataDisplaySettingsAsync(
		MetadataDisplaySettings settings,
		CancellationToken ct = default)
	{
		// Normalized before serializing, so empty tag lists are replaced by defaults in storage,
		// not only on read.
		string serialized = JsonSerializer.Serialize(NormalizeMetadataDisplaySettings(settings));
		await _libraryService.SetSettingAsync(KeyMetadataDisplaySettings, serialized, ct);
	}

	public async Task<string?> GetThemeAsync(CancellationToken ct = default)
	{
		string? saved = await _libraryService.GetSettingAsync(KeyTheme, ct);
		// Returns any stored theme name, trimmed and lowercased; only the save path restricts it
		// to light or dark.
		return string.IsNullOrWhiteSpace(saved) ? null : saved.Trim().ToLowerInvariant();
	}

	public async Task SaveThemeAsync(string theme, CancellationToken ct = default)
	{
		if (string.IsNullOrWhiteSpace(theme))
			return;

		string normalized = theme.Trim().ToLowerInvariant();
		// Unknown names such as "blue" are stored as "dark"; blank input writes nothing.
		if (normalized is not ("light" or "dark"))
			normalized = "dark";

		await _libraryService.SetSettingAsync(KeyTheme, normalized, ct);
	}

	public async Task<bool?> GetWelcomeNoticeSuppressedAsync(CancellationToken ct = default)
	{
		string? saved = await _libraryService.GetSettingAsync(KeyWelcomeNoticeSuppressed, ct);
		// Blank text and text that is not "true" or "false" (case-insensitive) both give null,
		// meaning no preference stored.
		return string.IsNullOrWhiteSpace(saved) ? null : (bool.TryParse(saved, out bool result) ? result : null);
	}

	public async Task SaveWelcomeNoticeSuppressedAsync(bool isSuppressed, CancellationToken ct = default)
	{
		// Written as lowercase literals, which bool.TryParse in the getter reads back.
		await _libraryService.SetSettingAsync(KeyWelcomeNoticeSuppressed, isSuppressed ? "true" : "false", ct);
	}

	public async Task<bool?> GetPreviewFilmstripVisibleAsync(CancellationToken ct = default)
	{
		string? saved = await _libraryService.GetSettingAsync(KeyPreviewFilmstripVisible, ct);
		return string.IsNullOrWhiteSpace(saved) ? null : (bool.TryParse(saved, out bool result) ? result : null);
	}

	public async Task SavePreviewFilmstripVisibleAsync(bool isVisible, CancellationToken ct = default)
	{
		await _libraryService.SetSettingAsync(KeyPreviewFilmstripVisible, isVisible ? "true" : "false", ct);
	}

	public async Task<bool?> GetSubfolderStripExpandedAsync(CancellationToken ct = default)
	{
		string? saved = await _libraryService.GetSettingAsync(KeySubfolderStripExpanded, ct);
		return string.IsNullOrWhiteSpace(saved) ? null : (bool.TryParse(saved, out bool result) ? result : null);
	}

	public async Task SaveSubfolderStripExpandedAsync(bool isExpanded, CancellationToken ct = default)
	{
		await _libraryService.SetSettingAsync(KeySubfolderStripExpanded, isExpanded ? "true" : "false", ct);
	}

	public async Task<FolderCardIconSize?> GetSubfolderIconSizeAsync(CancellationToken ct = default)
	{
		string? saved = await _libraryService.GetSettingAsync(KeySubfolderIconSize, ct);
		// Parsing of the stored text, including missing values, is left to
		// FolderCardIconSizes.Parse.
		return FolderCardIconSizes.Parse(saved);
	}

	public async Task SaveSubfolderIconSizeAsync(FolderCardIconSize size, CancellationToken ct = default)
	{
		// Rejects values cast from integers outside the enum, replacing them with Medium so the
		// stored name always parses back.
		if (!Enum.IsDefined(size))
		{
			size = FolderCardIconSize.Medium;
		}

		// Stored as the enum member name, for example "Large", not its numeric value.
		await _libraryService.SetSettingAsync(KeySubfolderIconSize, size.ToString(), ct);
	}

	/// <summary>
	/// Returns null for a blank folder, no stored entry, unparsable JSON, or an entry without a
	/// sort field; otherwise a fresh copy with trimmed field names.
	/// </summary>
	public async Task<CatalogSortState?> GetCatalogSortStateAsync(string folderPath, CancellationToken ct = default)
	{
		if (string.IsNullOrWhiteSpace(folderPath))
		{
			return null;
		}

		// The same hashing as SaveCatalogSortStateAsync, so two spellings of one folder that
		// NormalizePath and lowercasing reduce to the same text find the same entry.
		string settingKey = BuildCatalogSortKey(folderPath);
		string? saved = await _libraryService.GetSettingAsync(settingKey, ct);
		if (string.IsNullOrWhiteSpace(saved))
		{
			return null;
		}

		try
		{
			CatalogSortState? state = System.Text.Json.JsonSerializer.Deserialize<CatalogSortState>(saved);
			// An entry without a sort field is treated as absent, matching the save path, which
			// never writes one.
			if (state is null || string.IsNullOrWhiteSpace(state.SortField))
			{
				return null;
			}

			// Returned as a new object so the deserialized instance's untrimmed values never reach
			// callers; a blank applied field becomes null.
			return new CatalogSortState
			{
				SortField = state.SortField.Trim(),
				IsDescending = state.IsDescending,
				IsActive = state.IsActive,
				AppliedSortField = string.IsNullOrWhiteSpace(state.AppliedSortField)
					? null
					: state.AppliedSortField.Trim()
			};
		}
		catch
		{
			return null;
		}
	}

	public async Task SaveCatalogSortStateAsync(string folderPath, CatalogSortState state, CancellationToken ct = default)
	{
		// Nothing is written for a blank folder, a null state or a blank sort field, so an earlier
		// saved state for that folder stays in place.
		if (string.IsNullOrWhiteSpace(folderPath) || state is null || string.IsNullOrWhiteSpace(state.SortField))
		{
			return;
		}

		string normalizedSortField = state.SortField.Trim();
		string? normalizedAppliedSortField = string.IsNullOrWhiteSpace(state.AppliedSortField)
			? null
			: state.AppliedSortField.Trim();

		string settingKey = BuildCatalogSortKey(folderPath);
		// Serializes a trimmed copy rather than the caller's object, so the stored JSON matches
		// what GetCatalogSortStateAsync would return.
		string serialized = System.Text.Json.JsonSerializer.Serialize(
			new CatalogSortState
			{
				SortField = normalizedSortField,
				IsDescending = state.IsDescending,
				IsActive = state.IsActive,
				AppliedSortField = normalizedAppliedSortField
			});

		await _libraryService.SetSettingAsync(settingKey, serialized, ct);
	}

	/// <summary>
	/// Returns the stored list as deserialized; it is already cleaned because
	/// SaveManualNetworkResourcesAsync normalizes before writing. Bad JSON gives an empty list.
	/// </summary>
	public async Task<IReadOnlyList<string>> GetManualNetworkResourcesAsync(CancellationToken ct = default)
	{
		string? saved = await _libraryService.GetSettingAsync(KeyManualNetworkResources, ct);
		if (string.IsNullOrWhiteSpace(saved))
		{
			return Array.Empty<string>();
		}

		try
		{
			// A JSON null yields a new empty list instead of null.
			return JsonSerializer.Deserialize<List<string>>(saved) ?? new List<string>();
		}
		catch
		{
			return Array.Empty<string>();
		}
	}

	public async Task SaveManualNetworkResourcesAsync(IReadOnlyList<string> resources, CancellationToken ct = default)
	{
		// Drops blanks, trims, removes case-insensitive duplicates keeping the first spelling,
		// then sorts case-insensitively. Example: [" b ", "A", "a", ""] is stored as ["A", "b"].
		List<string> normalized = resources
			.Where(resource => !string.IsNullOrWhiteSpace(resource))
			.Select(resource => resource.Trim())
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(resource => resource, StringComparer.OrdinalIgnoreCase)
			.ToList();

		string serialized = JsonSerializer.Serialize(normalized);
		await _libraryService.SetSettingAsync(KeyManualNetworkResources, serialized, ct);
	}

	/// <summary>
	/// Reads the unified key first; when it is missing or unparsable the result is built from the
	/// two older keys instead. The migrated result is returned but not written back here.
	/// </summary>
	public async Task<AiProviderSettings> GetAiProviderSettingsAsync(CancellationToken ct = default)
	{
		string? saved = await _libraryService.GetSettingAsync(KeyAiProviderSettings, ct);
		if (!string.IsNullOrWhiteSpace(saved))
		{
			try
			{
				AiProviderSettingsPersisted? persisted = JsonSerializer.Deserialize<AiProviderSettingsPersisted>(saved);
				// Normalize runs after mapping, so persisted timeouts, URLs and model lists are
				// clamped and trimmed the same way as values passed to the save path.
				return NormalizeAiProviderSettings(MapPersistedAiProviderSettings(persisted));
			}
			catch
			{
				// Fall through to migration/defaults.
			}
		}

		// Each legacy loader returns defaults when its own key is missing or unreadable, so this
		// path always produces a complete settings object.
		AiAccessSettings legacyAiAccess = await LoadLegacyAiAccessSettingsAsync(ct).ConfigureAwait(false);
		LocalLlmSettings legacyLocalLlm = await LoadLegacyLocalLlmSettingsAsync(ct).ConfigureAwait(false);
		return NormalizeAiProviderSettings(MigrateFromLegacySettings(legacyAiAccess, legacyLocalLlm));
	}

	/// <summary>
	/// Writes the unified key and then regenerates both older keys from the same normalized value,
	/// keeping all three consistent for readers of any of them.
	/// </summary>
	public async Task SaveAiProviderSettingsAsync(AiProviderSettings settings, CancellationToken ct = default)
	{
		AiProviderSettings normalized = NormalizeAiProviderSettings(settings);
		// Converts to the persisted shape, where API keys and the proxy password are replaced by
		// protected strings.
		AiProviderSettingsPersisted persisted = MapPersistedAiProviderSettings(normalized);

		string serialized = JsonSerializer.Serialize(persisted);
		await _libraryService.SetSettingAsync(KeyAiProviderSettings, serialized, ct);

		// Legacy local LLM settings reflect the external Ollama endpoint when it is the active
		// provider, otherwise the managed local settings.
		await SaveLegacyLocalLlmSettingsAsync(MapUnifiedToLegacyLocalLlmSettings(normalized), ct).ConfigureAwait(false);
		await SaveLegacyAiAccessSettingsAsync(MapUnifiedToLegacyAiAccessSettings(normalized), ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Reads only the older access key; it is kept current by SaveAiProviderSettingsAsync.
	/// </summary>
	public async Task<AiAccessSettings> GetAiAccessSettingsAsync(CancellationToken ct = default)
	{
		return await LoadLegacyAiAccessSettingsAsync(ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Writes only the older access key, so the unified settings are not changed by this call.
	/// </summary>
	public async Task SaveAiAccessSettingsAsync(AiAccessSettings settings, CancellationToken ct = default)
	{
		await SaveLegacyAiAccessSettingsAsync(settings, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Falls back to defaults when nothing is stored, the JSON fails to parse, or it is a JSON
	/// null.
	/// </summary>
	public async Task<AttributionPromptSettings> GetAttributionPromptSettingsAsync(CancellationToken ct = default)
	{
		string? saved = await _libraryService.GetSettingAsync(KeyAttributionPromptSettings, ct);
		if (string.IsNullOrWhiteSpace(saved))
		{
			return CreateDefaultAttributionPromptSettings();
		}

		try
		{
			AttributionPromptSettings? settings = JsonSerializer.Deserialize<AttributionPromptSettings>(saved);
			return NormalizeAttributionPromptSettings(settings);
		}
		catch
		{
			return CreateDefaultAttributionPromptSettings();
		}
	}

	/// <summary>
	/// Clamped and trimmed before serializing, so out-of-range counts are never stored.
	/// </summary>
	public async Task SaveAttributionPromptSettingsAsync(AttributionPromptSettings settings, CancellationToken ct = default)
	{
		AttributionPromptSettings normalized = NormalizeAttributionPromptSettings(settings);
		string serialized = JsonSerializer.Serialize(normalized);

		await _libraryService.SetSettingAsync(KeyAttributionPromptSettings, serialized, ct);
	}

	/// <summary>
	/// Derived from the unified settings: when the active provider is an external endpoint of kind
	/// "ollama" that endpoint is returned in legacy form, otherwise the managed local settings are.
	/// </summary>
	public async Task<LocalLlmSettings> GetLocalLlmSettingsAsync(CancellationToken ct = default)
	{
		AiProviderSettings settings = await GetAiProviderSettingsAsync(ct).ConfigureAwait(false);
		if (string.Equals(settings.ActiveProviderKind, "external-endpoint", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(settings.ExternalEndpoint.EndpointKind, "ollama", StringComparison.OrdinalIgnoreCase))
		{
			return MapExternalEndpointToLegacyLocalLlmSettings(settings.ExternalEndpoint);
		}

		return NormalizeManagedLocalProviderSettings(settings.ManagedLocal);
	}

	/// <summary>
	/// Read-modify-write of the unified settings: only the managed-local block or the external
	/// endpoint block is replaced, and the active provider kind, proxy and other providers are
	/// carried over unchanged.
	/// </summary>
	public async Task SaveLocalLlmSettingsAsync(LocalLlmSettings settings, CancellationToken ct = default)
	{
		LocalLlmSettings normalizedLocal = NormalizeLocalLlmSettings(settings);

		AiProviderSettings current = await GetAiProviderSettingsAsync(ct).ConfigureAwait(false);

		// Managed settings replace the managed-local block; any other provider kind rewrites the
		// external endpoint as an Ollama endpoint, keeping its cached model list and fetch time.
		AiProviderSettings updated = normalizedLocal.IsManagedProvider
			? new AiProviderSettings
			{
				ActiveProviderKind = current.ActiveProviderKind,
				Proxy = current.Proxy,
				ManagedLocal = NormalizeManagedLocalProviderSettings(normalizedLocal),
				ExternalEndpoint = current.ExternalEndpoint,
				OpenRouter = current.OpenRouter,
				OpenAi = current.OpenAi
			}
			: new AiProviderSettings
			{
				ActiveProviderKind = current.ActiveProviderKind,
				Proxy = current.Proxy,
				ManagedLocal = current.ManagedLocal,
				ExternalEndpoint = NormalizeExternalEndpointAiSettings(new ExternalEndpointAiSettings
				{
					EndpointKind = "ollama",
					BaseUrl = normalizedLocal.BaseUrl,
					SelectedModelId = normalizedLocal.SelectedModel,
					TimeoutSeconds = normalizedLocal.TimeoutSeconds,
					CachedModels = current.ExternalEndpoint.CachedModels,
					ModelsFetchedAtUtc = current.ExternalEndpoint.ModelsFetchedAtUtc
				}),
				OpenRouter = current.OpenRouter,
				OpenAi = current.OpenAi
			};

		// Saving through the unified path also refreshes the legacy local and access keys.
		await SaveAiProviderSettingsAsync(updated, ct).ConfigureAwait(false);
	}

	public async Task<string?> GetPreviousFileAssociationHandlerAsync(
		string extension,
		CancellationToken ct = default)
	{
		if (string.IsNullOrWhiteSpace(extension)) return null;
		// Extensions are keyed trimmed and lowercased; a blank extension returns null without
		// touching storage.
		string key = KeyPreviousFileAssociationPrefix + extension.Trim().ToLowerInvariant();
		string? saved = await _libraryService.GetSettingAsync(key, ct);
		return string.IsNullOrWhiteSpace(saved) ? null : saved.Trim();
	}

	public async Task SavePreviousFileAssociationHandlerAsync(
		string extension,
		string? handler,
		CancellationToken ct = default)
	{
		if (string.IsNullOrWhiteSpace(extension)) return;
		string key = KeyPreviousFileAssociationPrefix + extension.Trim().ToLowerInvariant();
		if (string.IsNullOrWhiteSpace(handler))
		{
			// A blank handler is stored as an empty string, which the getter reads back as null.
			await _libraryService.SetSettingAsync(key, string.Empty, ct);
			return;
		}

		await _libraryService.SetSettingAsync(key, handler.Trim(), ct);
	}

	public async Task<WindowLayoutState?> GetWindowLayoutAsync(string key, CancellationToken ct = default)
	{
		if (string.IsNullOrWhiteSpace(key))
		{
			return null;
		}

		// Keys are case-insensitive through lowercasing, matching SaveWindowLayoutAsync.
		string storageKey = KeyWindowLayoutPrefix + key.Trim().ToLowerInvariant();
		string? saved = await _libraryService.GetSettingAsync(storageKey, ct);
		if (string.IsNullOrWhiteSpace(saved))
		{
			return null;
		}

		try
		{
			// Unparsable JSON yields null, so callers fall back to their default layout.
			return JsonSerializer.Deserialize<WindowLayoutState>(saved);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// A blank key writes nothing; otherwise the layout is serialized as given, without
	/// normalization.
	/// </summary>
	public async Task SaveWindowLayoutAsync(string key, WindowLayoutState layout, CancellationToken ct = default)
	{
		if (string.IsNullOrWhiteSpace(key))
		{
			return;
		}

		string storageKey = KeyWindowLayoutPrefix + key.Trim().ToLowerInvariant();
		string serialized = JsonSerializer.Serialize(layout);
		await _libraryService.SetSettingAsync(storageKey, serialized, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Lowercases the normalized path and hashes it with SHA-256, giving a fixed 64 hex-character
	/// suffix however long the path is. Paths that differ only in letter case therefore share one
	/// sort entry.
	/// </summary>
	private static string BuildCatalogSortKey(string folderPath)
	{
		string normalizedPath = NormalizePath(folderPath).ToLowerInvariant();
		byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalizedPath));
		return $"{KeyCatalogSortPrefix}{Convert.ToHexString(hash)}";
	}

	/// <summary>
	/// Built fresh on every call, so callers can never change the shared default arrays through a
	/// returned instance.
	/// </summary>
	private static MetadataDisplaySettings CreateDefaultMetadataDisplaySettings()
	{
		return new MetadataDisplaySettings
		{
			ViewMode = MetadataFieldListMode.Essential,
			EssentialFileTagKeys = new[]
			{
				"MediaKind",
				"ImageSize",
				"BitsPerPixel",
				"Duration",
				"FrameRate",
				"VideoCodec",
				"AudioCodec",
				"BitRate",
				"Container",
				"IndexedAt"
			},
			EssentialExifTagKeys = new[]
			{
				"ExposureTime",
				"FNumber",
				"ISOSpeedRatings",
				"ExposureBiasValue",
				"FocalLength",
				"Flash",
				"ExposureProgram",
				"MeteringMode",
				"Make",
				"Model",
				"LensModel",
				"WhiteBalance",
				"Software",
				"DateTimeOriginal",
				"DateTimeDigitized",
				"GPSLatitude",
				"GPSLatitudeRef",
				"GPSLongitude",
				"GPSLongitudeRef"
			},
			EssentialIptcTagKeys = new[]
			{
				"Name",
				"Caption",
				"Headline",
				"CaptionWriter",
				"Keywords",
				"SubjectReference",
				"Byline",
				"BylineTitle",
				"CopyrightNotice",
				"CreatedDateTime",
				"SubLocation",
				"ImageCity",
				"ImageProvinceState",
				"ImageCountry",
				"CountryCode",
				"OriginalTransmissionReference",
				"SpecialInstructions",
				"Source",
				"Credit"
			}
		};
	}

	/// <summary>
	/// Rebuilds the settings field by field: view mode is kept, each tag list is trimmed and
	/// deduplicated, and an empty list falls back to its default. The IPTC list also goes through
	/// NormalizeLegacyEssentialIptcTagKeys.
	/// </summary>
	private static MetadataDisplaySettings NormalizeMetadataDisplaySettings(MetadataDisplaySettings? settings)
	{
		MetadataDisplaySettings defaults = CreateDefaultMetadataDisplaySettings();
		if (settings is null)
		{
			return defaults;
		}

		return new MetadataDisplaySettings
		{
			ViewMode = settings.ViewMode,
			EssentialFileTagKeys = NormalizeMetadataTagKeys(settings.EssentialFileTagKeys, defaults.EssentialFileTagKeys),
			EssentialExifTagKeys = NormalizeMetadataTagKeys(settings.EssentialExifTagKeys, defaults.EssentialExifTagKeys),
			EssentialIptcTagKeys = NormalizeLegacyEssentialIptcTagKeys(
				NormalizeMetadataTagKeys(settings.EssentialIptcTagKeys, defaults.EssentialIptcTagKeys))
		};
	}

	/// <summary>
	/// Removes blanks, trims and removes exact (case-sensitive) duplicates in first-seen order; a
	/// list that ends up empty is replaced by the defaults.
	/// </summary>
	private static IReadOnlyList<string> NormalizeMetadataTagKeys(
		IReadOnlyList<string>? values,
		IReadOnlyList<string> defaults)
	{
		List<string> normalized = (values ?? Array.Empty<string>())
			.Where(static value => !string.IsNullOrWhiteSpace(value))
			.Select(static value => value.Trim())
			.Distinct(StringComparer.Ordinal)
			.ToList();

		return normalized.Count == 0 ? defaults : normalized;
	}

	/// <summary>
	/// Upgrades one specific stored list: the earlier default IPTC set that lacked "Headline". Any
	/// list that already has "Headline", or that differs in content or order, is returned
	/// unchanged.
	/// </summary>
	private static IReadOnlyList<string> NormalizeLegacyEssentialIptcTagKeys(IReadOnlyList<string> values)
	{
		if (values.Contains("Headline", StringComparer.Ordinal))
		{
			return values;
		}

		string[] legacyDefaultWithoutHeadline =
		[
			"Name",
			"Caption",
			"CaptionWriter",
			"Keywords",
			"SubjectReference",
			"Byline",
			"BylineTitle",
			"CopyrightNotice",
			"CreatedDateTime",
			"SubLocation",
			"ImageCity",
			"ImageProvinceState",
			"ImageCountry",
			"CountryCode",
			"OriginalTransmissionReference",
			"SpecialInstructions",
			"Source",
			"Credit"
		];

		// SequenceEqual requires the same order as well as the same members, so a user-reordered
		// list is left as is.
		if (!values.SequenceEqual(legacyDefaultWithoutHeadline, StringComparer.Ordinal))
		{
			return values;
		}

		List<string> updated = values.ToList();
		// Inserts after "Caption", the same position it holds in
		// CreateDefaultMetadataDisplaySettings: "Caption" is at index 1, so "Headline" goes in at
		// index 2. If "Caption" were absent it would go first.
		int captionWriterIndex = updated.IndexOf("Caption");
		int insertIndex = captionWriterIndex >= 0 ? captionWriterIndex + 1 : 0;
		updated.Insert(insertIndex, "Headline");
		return updated;
	}

	/// <summary>
	/// A single disabled OpenAI profile with a fresh 32-character hex id, which is also the default
	/// profile id.
	/// </summary>
	private static AiAccessSettings CreateDefaultAiAccessSettings()
	{
		AiProviderProfileSettings profile = new()
		{
			ProfileId = Guid.NewGuid().ToString("N"),
			DisplayName = "OpenAI",
			ProviderKind = "openai",
			IsEnabled = false,
			BaseUrl = AiProviderKinds.GetDefaultBaseUrl("openai")
		};

		return new AiAccessSettings
		{
			DefaultProfileId = profile.ProfileId,
			Profiles = [profile]
		};
	}

	/// <summary>
	/// Rebuilds the profile list: null entries are skipped, blank or duplicate ids get new GUIDs,
	/// provider kinds are normalized, and blank display names and base URLs get provider defaults.
	/// An empty result falls back to CreateDefaultAiAccessSettings.
	/// </summary>
	private static AiAccessSettings NormalizeAiAccessSettings(AiAccessSettings? settings)
	{
		if (settings is null || settings.Profiles.Count == 0)
		{
			return CreateDefaultAiAccessSettings();
		}

		List<AiProviderProfileSettings> profiles = new();
		HashSet<string> usedIds = new(StringComparer.OrdinalIgnoreCase);

		foreach (AiProviderProfileSettings profile in settings.Profiles)
		{
			if (profile is null)
			{
				continue;
			}

			string profileId = string.IsNullOrWhiteSpace(profile.ProfileId)
				? Guid.NewGuid().ToString("N")
				: profile.ProfileId.Trim();
			// Ids are compared case-insensitively, so "a" after "A" counts as a duplicate and is
			// replaced with a new GUID, keeping every id unique.
			if (!usedIds.Add(profileId))
			{
				profileId = Guid.NewGuid().ToString("N");
			}

			string providerKind = AiProviderKinds.Normalize(profile.ProviderKind);
			string displayName = string.IsNullOrWhiteSpace(profile.DisplayName)
				? AiProviderKinds.GetDisplayName(providerKind)
				: profile.DisplayName.Trim();
			// A blank base URL is filled with the provider kind's default.
			string? baseUrl = NormalizeOptionalText(profile.BaseUrl) ?? AiProviderKinds.GetDefaultBaseUrl(providerKind);

			profiles.Add(new AiProviderProfileSettings
			{
				ProfileId = profileId,
				DisplayName = displayName,
				ProviderKind = providerKind,
				IsEnabled = profile.IsEnabled,
				BaseUrl = baseUrl,
				ApiKey = NormalizeOptionalText(profile.ApiKey),
				DefaultModel = NormalizeOptionalText(profile.DefaultModel),
				Organization = NormalizeOptionalText(profile.Organization),
				Project = NormalizeOptionalText(profile.Project)
			});
		}

		if (profiles.Count == 0)
		{
			return CreateDefaultAiAccessSettings();
		}

		string? defaultProfileId = NormalizeOptionalText(settings.DefaultProfileId);
		// A default id that is blank or names no surviving profile is replaced by the first
		// profile's id. Example: profiles "x" and "y" with default "z" end with default "x".
		if (string.IsNullOrWhiteSpace(defaultProfileId) ||
			profiles.All(profile => !string.Equals(profile.ProfileId, defaultProfileId, StringComparison.OrdinalIgnoreCase)))
		{
			defaultProfileId = profiles[0].ProfileId;
		}

		return new AiAccessSettings
		{
			DefaultProfileId = defaultProfileId,
			Profiles = profiles
		};
	}

	/// <summary>
	/// Maps the stored shape to the in-memory shape, turning protected key strings back into plain
	/// API keys. Callers run NormalizeAiAccessSettings afterwards for the remaining clean-up.
	/// </summary>
	private static AiAccessSettings MapPersistedAiAccessSettings(AiAccessSettingsPersisted? persisted)
	{
		if (persisted is null)
		{
			return CreateDefaultAiAccessSettings();
		}

		// A null stored profile list maps to an empty list, which the later normalization turns
		// into the default profile.
		List<AiProviderProfileSettings> profiles = (persisted.Profiles ?? new List<AiProviderProfilePersisted>())
			.Select(profile => new AiProviderProfileSettings
			{
				ProfileId = string.IsNullOrWhiteSpace(profile.ProfileId) ? Guid.NewGuid().ToString("N") : profile.ProfileId.Trim(),
				DisplayName = string.IsNullOrWhiteSpace(profile.DisplayName) ? "OpenAI" : profile.DisplayName.Trim(),
				ProviderKind = AiProviderKinds.Normalize(profile.ProviderKind),
				IsEnabled = profile.IsEnabled,
				BaseUrl = NormalizeOptionalText(profile.BaseUrl),
				ApiKey = UnprotectSecret(profile.ApiKeyProtected),
				DefaultModel = NormalizeOptionalText(profile.DefaultModel),
				Organization = NormalizeOptionalText(profile.Organization),
				Project = NormalizeOptionalText(profile.Project)
			})
			.ToList();

		return new AiAccessSettings
		{
			DefaultProfileId = NormalizeOptionalText(persisted.DefaultProfileId),
			Profiles = profiles
		};
	}

	/// <summary>
	/// Reverse mapping used when saving: every field is copied as-is except the API key, which is
	/// protected.
	/// </summary>
	private static AiAccessSettingsPersisted MapPersistedAiAccessSettings(AiAccessSettings settings)
	{
		return new AiAccessSettingsPersisted
		{
			DefaultProfileId = settings.DefaultProfileId,
			Profiles = settings.Profiles.Select(profile => new AiProviderProfilePersisted
			{
				ProfileId = profile.ProfileId,
				DisplayName = profile.DisplayName,
				ProviderKind = profile.ProviderKind,
				IsEnabled = profile.IsEnabled,
				BaseUrl = profile.BaseUrl,
				ApiKeyProtected = ProtectSecret(profile.ApiKey),
				DefaultModel = profile.DefaultModel,
				Organization = profile.Organization,
				Project = profile.Project
			}).ToList()
		};
	}

	/// <summary>
	/// Reads the older access key, returning the default single-profile settings when it is missing
	/// or unparsable.
	/// </summary>
	private async Task<AiAccessSettings> LoadLegacyAiAccessSettingsAsync(CancellationToken ct)
	{
		string? saved = await _libraryService.GetSettingAsync(KeyAiAccessSettings, ct).ConfigureAwait(false);
		if (string.IsNullOrWhiteSpace(saved))
		{
			return CreateDefaultAiAccessSettings();
		}

		try
		{
			AiAccessSettingsPersisted? persisted = JsonSerializer.Deserialize<AiAccessSettingsPersisted>(saved);
			return NormalizeAiAccessSettings(MapPersistedAiAccessSettings(persisted));
		}
		catch
		{
			return CreateDefaultAiAccessSettings();
		}
	}

	/// <summary>
	/// Normalizes, protects API keys and writes the older access key.
	/// </summary>
	private async Task SaveLegacyAiAccessSettingsAsync(AiAccessSettings settings, CancellationToken ct)
	{
		AiAccessSettings normalized = NormalizeAiAccessSettings(settings);
		AiAccessSettingsPersisted persisted = MapPersistedAiAccessSettings(normalized);
		string serialized = JsonSerializer.Serialize(persisted);

		await _libraryService.SetSettingAsync(KeyAiAccessSettings, serialized, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Reads the older local LLM key, with defaults for missing or unparsable text.
	/// </summary>
	private async Task<LocalLlmSettings> LoadLegacyLocalLlmSettingsAsync(CancellationToken ct)
	{
		string? saved = await _libraryService.GetSettingAsync(KeyLocalLlmSettings, ct).ConfigureAwait(false);
		if (string.IsNullOrWhiteSpace(saved))
		{
			return CreateDefaultLocalLlmSettings();
		}

		try
		{
			LocalLlmSettings? settings = JsonSerializer.Deserialize<LocalLlmSettings>(saved);
			return NormalizeLocalLlmSettings(settings);
		}
		catch
		{
			return CreateDefaultLocalLlmSettings();
		}
	}

	/// <summary>
	/// Normalizes before writing, so ports and timeouts stored under this key are always within
	/// range.
	/// </summary>
	private async Task SaveLegacyLocalLlmSettingsAsync(LocalLlmSettings settings, CancellationToken ct)
	{
		LocalLlmSettings normalized = NormalizeLocalLlmSettings(settings);
		string serialized = JsonSerializer.Serialize(normalized);

		await _libraryService.SetSettingAsync(KeyLocalLlmSettings, serialized, ct).ConfigureAwait(false);
	}

	private static AiProviderSettings CreateDefaultAiProviderSettings()
	{
		return NormalizeAiProviderSettings(new AiProviderSettings());
	}

	/// <summary>
	/// Rebuilds every block through its own normalizer; a null input gives the core defaults
	/// directly.
	/// </summary>
	private static AiProviderSettings NormalizeAiProviderSettings(AiProviderSettings? settings)
	{
		if (settings is null)
		{
			return CreateDefaultAiProviderSettingsCore();
		}
		return new AiProviderSettings
		{
			ActiveProviderKind = AiBackendKinds.Normalize(settings.ActiveProviderKind),
			Proxy = NormalizeHttpProxySettings(settings.Proxy),
			ManagedLocal = NormalizeManagedLocalProviderSettings(settings.ManagedLocal),
			ExternalEndpoint = NormalizeExternalEndpointAiSettings(settings.ExternalEndpoint),
			OpenRouter = NormalizeOpenRouterAiSettings(settings.OpenRouter),
			OpenAi = NormalizeOpenAiSettings(settings.OpenAi)
		};
	}

	/// <summary>
	/// Proxy is enabled only when an address is present, so a stored "enabled" flag without an
	/// address reads back as disabled.
	/// </summary>
	private static HttpProxySettings NormalizeHttpProxySettings(HttpProxySettings? proxy)
	{
		if (proxy is null)
		{
			return new HttpProxySettings();
		}

		string? address = NormalizeOptionalText(proxy.Address);
		return new HttpProxySettings
		{
			Enabled = proxy.Enabled && !string.IsNullOrWhiteSpace(address),
			Address = address,
			Username = NormalizeOptionalText(proxy.Username),
			Password = string.IsNullOrEmpty(proxy.Password) ? null : proxy.Password,
			BypassOnLocal = proxy.BypassOnLocal
		};
	}

	/// <summary>
	/// Default unified settings: managed local provider active, with each provider block produced
	/// by its normalizer from null.
	/// </summary>
	private static AiProviderSettings CreateDefaultAiProviderSettingsCore()
	{
		return new AiProviderSettings
		{
			ActiveProviderKind = "managed-local",
			Proxy = new HttpProxySettings(),
			ManagedLocal = NormalizeManagedLocalProviderSettings(null),
			ExternalEndpoint = NormalizeExternalEndpointAiSettings(null),
			OpenRouter = NormalizeOpenRouterAiSettings(null),
			OpenAi = NormalizeOpenAiSettings(null)
		};
	}

	private static LocalLlmSettings NormalizeManagedLocalProviderSettings(LocalLlmSettings? settings)
	{
		LocalLlmSettings normalized = NormalizeLocalLlmSettings(settings);
		int managedPort = normalized.ManagedPort is < 1024 or > 65535 ? 41434 : normalized.ManagedPort;
		return new LocalLlmSettings
		{
			ProviderKind = "managed-llama-cpp",
			BaseUrl = $"http://127.0.0.1:{managedPort}",
			SelectedModel = NormalizeOptionalText(normalized.SelectedModel),
			TimeoutSeconds = normalized.TimeoutSeconds,
			ManagedRuntimeId = NormalizeOptionalText(normalized.ManagedRuntimeId),
			ManagedActivePackId = NormalizeOptionalText(normalized.ManagedActivePackId),
			ManagedUserSelectedPackId = NormalizeOptionalText(normalized.ManagedUserSelectedPackId),
			ManagedPort = managedPort,
			ManagedAutoStart = normalized.ManagedAutoStart
		};
	}

	/// <summary>
	/// A null input yields a complete default block; the default base URL is the local Ollama
	/// address only for endpoint kind "ollama", otherwise empty.
	/// </summary>
	private static ExternalEndpointAiSettings NormalizeExternalEndpointAiSettings(ExternalEndpointAiSettings? settings)
	{
		string endpointKind = ExternalAiEndpointKinds.Normalize(settings?.EndpointKind);
		string defaultBaseUrl = string.Equals(endpointKind, "ollama", StringComparison.OrdinalIgnoreCase)
			? "http://127.0.0.1:11434"
			: string.Empty;
		// Zero or negative timeouts become 45 seconds; others are clamped to 5 to 300, so 2
		// becomes 5 and 600 becomes 300.
		int timeoutSeconds = settings is null || settings.TimeoutSeconds <= 0 ? 45 : Math.Clamp(settings.TimeoutSeconds, 5, 300);

		return new ExternalEndpointAiSettings
		{
			EndpointKind = endpointKind,
			BaseUrl = NormalizeOptionalText(settings?.BaseUrl) ?? defaultBaseUrl,
			ApiKey = NormalizeOptionalText(settings?.ApiKey),
			SelectedModelId = NormalizeOptionalText(settings?.SelectedModelId),
			ManualModelId = NormalizeOptionalText(settings?.ManualModelId),
			TimeoutSeconds = timeoutSeconds,
			Organization = NormalizeOptionalText(settings?.Organization),
			Project = NormalizeOptionalText(settings?.Project),
			CachedModels = NormalizeAiModelCatalogEntries(settings?.CachedModels),
			ModelsFetchedAtUtc = settings?.ModelsFetchedAtUtc
		};
	}

	/// <summary>
	/// Same timeout rule as the external endpoint: non-positive gives 45, others are clamped to 5
	/// to 300.
	/// </summary>
	private static OpenAiSettings NormalizeOpenAiSettings(OpenAiSettings? settings)
	{
		int timeoutSeconds = settings is null || settings.TimeoutSeconds <= 0 ? 45 : Math.Clamp(settings.TimeoutSeconds, 5, 300);

		return new OpenAiSettings
		{
			ApiKey = NormalizeOptionalText(settings?.ApiKey),
			SelectedModelId = NormalizeOptionalText(settings?.SelectedModelId),
			ManualModelId = NormalizeOptionalText(settings?.ManualModelId),
			TimeoutSeconds = timeoutSeconds,
			Organization = NormalizeOptionalText(settings?.Organization),
			Project = NormalizeOptionalText(settings?.Project),
			CachedModels = NormalizeAiModelCatalogEntries(settings?.CachedModels),
			ModelsFetchedAtUtc = settings?.ModelsFetchedAtUtc
		};
	}

	/// <summary>
	/// Fills the public OpenRouter API URL when no base URL is stored, and uses the same timeout
	/// rule as the other providers.
	/// </summary>
	private static OpenRouterAiSettings NormalizeOpenRouterAiSettings(OpenRouterAiSettings? settings)
	{
		int timeoutSeconds = settings is null || settings.TimeoutSeconds <= 0 ? 45 : Math.Clamp(settings.TimeoutSeconds, 5, 300);

		return new OpenRouterAiSettings
		{
			BaseUrl = NormalizeOptionalText(settings?.BaseUrl) ?? "https://openrouter.ai/api/v1",
			ApiKey = NormalizeOptionalText(settings?.ApiKey),
			SelectedModelId = NormalizeOptionalText(settings?.SelectedModelId),
			ManualModelId = NormalizeOptionalText(settings?.ManualModelId),
			TextOnlyModelIdOverride = NormalizeOptionalText(settings?.TextOnlyModelIdOverride),
			TimeoutSeconds = timeoutSeconds,
			MinimumOpenRouterBalance = settings?.EffectiveMinimumOpenRouterBalance ?? 0.10m,
			VisionOnlyModels = settings?.VisionOnlyModels ?? true,
			CachedModels = NormalizeAiModelCatalogEntries(settings?.CachedModels),
			ModelsFetchedAtUtc = settings?.ModelsFetchedAtUtc
		};
	}

	/// <summary>
	/// Cleans cached model lists: null entries and entries with a blank id are dropped, and later
	/// entries whose id matches an earlier one case-insensitively are skipped, so the first
	/// spelling wins.
	/// </summary>
	private static IReadOnlyList<AiModelCatalogEntry> NormalizeAiModelCatalogEntries(
		IReadOnlyList<AiModelCatalogEntry>? models)
	{
		if (models is null || models.Count == 0)
		{
			return Array.Empty<AiModelCatalogEntry>();
		}

		List<AiModelCatalogEntry> normalized = [];
		HashSet<string> seenIds = new(StringComparer.OrdinalIgnoreCase);
		foreach (AiModelCatalogEntry entry in models)
		{
			if (entry is null)
			{
				continue;
			}

			string? modelId = NormalizeOptionalText(entry.ModelId);
			if (modelId is null || !seenIds.Add(modelId))
			{
				continue;
			}

			normalized.Add(new AiModelCatalogEntry
			{
				ModelId = modelId,
				DisplayName = NormalizeOptionalText(entry.DisplayName) ?? modelId,
				Description = NormalizeOptionalText(entry.Description),
				ContextLength = entry.ContextLength is > 0 ? entry.ContextLength : null,
				InputModalities = NormalizeTextList(entry.InputModalities),
				OutputModalities = NormalizeTextList(entry.OutputModalities),
				SupportedParameters = NormalizeTextList(entry.SupportedParameters),
				PromptPricing = NormalizeOptionalText(entry.PromptPricing),
				CompletionPricing = NormalizeOptionalText(entry.CompletionPricing),
				RequestPricing = NormalizeOptionalText(entry.RequestPricing),
				ImagePricing = NormalizeOptionalText(entry.ImagePricing),
				RequestsPerMinuteLimit = entry.RequestsPerMinuteLimit is > 0 ? entry.RequestsPerMinuteLimit : null,
				PerRequestLimitsJson = NormalizeOptionalText(entry.PerRequestLimitsJson),
				CreatedAtUtc = entry.CreatedAtUtc
			});
		}

		return normalized;
	}

	/// <summary>
	/// Trims, drops blanks and removes case-insensitive duplicates in first-seen order; a null list
	/// gives an empty one.
	/// </summary>
	private static IReadOnlyList<string> NormalizeTextList(IReadOnlyList<string>? values)
	{
		return (values ?? Array.Empty<string>())
			.Where(static value => !string.IsNullOrWhiteSpace(value))
			.Select(static value => value.Trim())
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	/// <summary>
	/// Builds unified settings from the two older shapes. Managed legacy settings fill the
	/// managed-local block; otherwise the legacy Ollama settings fill the external endpoint. The
	/// default legacy access profile then goes to OpenRouter or to an OpenAI-compatible endpoint.
	/// </summary>
	private static AiProviderSettings MigrateFromLegacySettings(
		AiAccessSettings legacyAiAccess,
		LocalLlmSettings legacyLocal)
	{
		LocalLlmSettings managedLocal = NormalizeManagedLocalProviderSettings(
			legacyLocal.IsManagedProvider ? legacyLocal : CreateDefaultLocalLlmSettings());
		// A non-managed legacy provider is taken to be Ollama and becomes an external endpoint of
		// kind "ollama".
		ExternalEndpointAiSettings externalEndpoint = legacyLocal.IsManagedProvider
			? NormalizeExternalEndpointAiSettings(null)
			: NormalizeExternalEndpointAiSettings(new ExternalEndpointAiSettings
			{
				EndpointKind = "ollama",
				BaseUrl = legacyLocal.BaseUrl,
				SelectedModelId = legacyLocal.SelectedModel,
				TimeoutSeconds = legacyLocal.TimeoutSeconds
			});
		OpenRouterAiSettings openRouter = NormalizeOpenRouterAiSettings(null);

		// Null only when the access settings have no profiles, which NormalizeAiAccessSettings
		// never produces, so in practice one profile is migrated.
		AiProviderProfileSettings? defaultProfile = ResolveLegacyDefaultAiProfile(legacyAiAccess);
		if (defaultProfile is not null)
		{
			if (ShouldMigrateLegacyProfileToOpenRouter(defaultProfile))
			{
				openRouter = NormalizeOpenRouterAiSettings(new OpenRouterAiSettings
				{
					BaseUrl = "https://openrouter.ai/api/v1",
					ApiKey = defaultProfile.ApiKey,
					SelectedModelId = defaultProfile.DefaultModel,
					TimeoutSeconds = 45
				});
			}
			else
			{
				// Replaces the Ollama endpoint built above, so when both exist the legacy access
				// profile takes the external endpoint slot.
				externalEndpoint = NormalizeExternalEndpointAiSettings(new ExternalEndpointAiSettings
				{
					EndpointKind = "openai-compatible",
					BaseUrl = defaultProfile.BaseUrl ?? string.Empty,
					ApiKey = defaultProfile.ApiKey,
					SelectedModelId = defaultProfile.DefaultModel,
					TimeoutSeconds = 45,
					Organization = defaultProfile.Organization,
					Project = defaultProfile.Project
				});
			}
		}

		string activeProviderKind = DetermineMigratedActiveProviderKind(
			legacyLocal,
			defaultProfile,
			openRouter,
			externalEndpoint);

		// Proxy and OpenAi are not set here and keep whatever AiProviderSettings starts with; the
		// caller's NormalizeAiProviderSettings completes them.
		return new AiProviderSettings
		{
			ActiveProviderKind = activeProviderKind,
			ManagedLocal = managedLocal,
			ExternalEndpoint = externalEndpoint,
			OpenRouter = openRouter
		};
	}

	/// <summary>
	/// Picks the profile whose id matches the default id, then the first enabled profile, then the
	/// first profile.
	/// </summary>
	private static AiProviderProfileSettings? ResolveLegacyDefaultAiProfile(AiAccessSettings settings)
	{
		if (settings.Profiles.Count == 0)
		{
			return null;
		}

		return settings.Profiles.FirstOrDefault(profile => string.Equals(
			profile.ProfileId,
			settings.DefaultProfileId,
			StringComparison.OrdinalIgnoreCase)) ??
			settings.Profiles.FirstOrDefault(static profile => profile.IsEnabled) ??
			settings.Profiles[0];
	}

	/// <summary>
	/// True when the base URL mentions openrouter.ai, or when the provider kind is "openai" with no
	/// base URL or the default OpenAI base URL; every other profile is migrated to the
	/// OpenAI-compatible external endpoint.
	/// </summary>
	private static bool ShouldMigrateLegacyProfileToOpenRouter(AiProviderProfileSettings profile)
	{
		string? normalizedBaseUrl = NormalizeOptionalText(profile.BaseUrl);
		if (!string.IsNullOrWhiteSpace(normalizedBaseUrl) &&
			normalizedBaseUrl.Contains("openrouter.ai", StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}

		if (string.Equals(AiProviderKinds.Normalize(profile.ProviderKind), "openai", StringComparison.OrdinalIgnoreCase))
		{
			string openAiBaseUrl = normalizedBaseUrl ?? AiProviderKinds.GetDefaultBaseUrl("openai");
			return string.Equals(
				openAiBaseUrl,
				AiProviderKinds.GetDefaultBaseUrl("openai"),
				StringComparison.OrdinalIgnoreCase);
		}

		return false;
	}

	/// <summary>
	/// Checks in order: a configured managed local provider, a configured legacy Ollama endpoint,
	/// an OpenRouter-bound profile with key or model, an OpenAI-compatible endpoint with URL or
	/// model; when none match, the managed local provider is chosen.
	/// </summary>
	private static string DetermineMigratedActiveProviderKind(
		LocalLlmSettings legacyLocal,
		AiProviderProfileSettings? legacyDefaultProfile,
		OpenRouterAiSettings openRouter,
		ExternalEndpointAiSettings externalEndpoint)
	{
		if (legacyLocal.IsManagedProvider && IsManagedLocalConfigured(legacyLocal))
		{
			return "managed-local";
		}

		if (!legacyLocal.IsManagedProvider && IsExternalOllamaConfigured(legacyLocal))
		{
			return "external-endpoint";
		}

		if (legacyDefaultProfile is not null &&
			ShouldMigrateLegacyProfileToOpenRouter(legacyDefaultProfile) &&
			IsOpenRouterConfigured(openRouter))
		{
			return "openrouter";
		}

		if (legacyDefaultProfile is not null && IsExternalOpenAiCompatibleConfigured(externalEndpoint))
		{
			return "external-endpoint";
		}

		return "managed-local";
	}

	/// <summary>
	/// Configured means a model, runtime id or active pack id is set; the default ports and URLs
	/// alone do not count.
	/// </summary>
	private static bool IsManagedLocalConfigured(LocalLlmSettings settings)
	{
		return settings.IsManagedProvider && (!string.IsNullOrWhiteSpace(settings.SelectedModel) ||
			!string.IsNullOrWhiteSpace(settings.ManagedRuntimeId) ||
			!string.IsNullOrWhiteSpace(settings.ManagedActivePackId));
	}

	/// <summary>
	/// Normalized legacy settings always carry a base URL, so any non-managed normalized input
	/// counts as configured.
	/// </summary>
	private static bool IsExternalOllamaConfigured(LocalLlmSettings settings)
	{
		return !settings.IsManagedProvider && (!string.IsNullOrWhiteSpace(settings.BaseUrl) || !string.IsNullOrWhiteSpace(settings.SelectedModel));
	}

	/// <summary>
	/// Only the OpenAI-compatible endpoint kind counts; an Ollama endpoint never satisfies this
	/// check.
	/// </summary>
	private static bool IsExternalOpenAiCompatibleConfigured(ExternalEndpointAiSettings settings)
	{
		return string.Equals(settings.EndpointKind, "openai-compatible", StringComparison.OrdinalIgnoreCase) &&
			(!string.IsNullOrWhiteSpace(settings.BaseUrl) || !string.IsNullOrWhiteSpace(settings.ResolveModelId()));
	}

	/// <summary>
	/// Either an API key or a resolvable model id is enough.
	/// </summary>
	private static bool IsOpenRouterConfigured(OpenRouterAiSettings settings)
	{
		return !string.IsNullOrWhiteSpace(settings.ApiKey) || !string.IsNullOrWhiteSpace(settings.ResolveModelId());
	}

	/// <summary>
	/// Converts an external endpoint into the legacy Ollama shape, using the resolved model id,
	/// then normalizes it.
	/// </summary>
	private static LocalLlmSettings MapExternalEndpointToLegacyLocalLlmSettings(ExternalEndpointAiSettings settings)
	{
		return NormalizeLocalLlmSettings(new LocalLlmSettings
		{
			ProviderKind = "ollama",
			BaseUrl = settings.BaseUrl,
			SelectedModel = settings.ResolveModelId(),
			TimeoutSeconds = settings.TimeoutSeconds
		});
	}

	/// <summary>
	/// Mirrors the choice made in GetLocalLlmSettingsAsync, so the legacy key and that getter
	/// agree.
	/// </summary>
	private static LocalLlmSettings MapUnifiedToLegacyLocalLlmSettings(AiProviderSettings settings)
	{
		if (string.Equals(settings.ActiveProviderKind, "external-endpoint", StringComparison.OrdinalIgnoreCase) &&
			string.Equals(settings.ExternalEndpoint.EndpointKind, "ollama", StringComparison.OrdinalIgnoreCase))
		{
			return MapExternalEndpointToLegacyLocalLlmSettings(settings.ExternalEndpoint);
		}

		return NormalizeManagedLocalProviderSettings(settings.ManagedLocal);
	}

	/// <summary>
	/// Rebuilds the older profile list from the unified settings: up to three profiles with fixed
	/// ids ("openai", "external-endpoint", "openrouter"), each added only when its provider has a
	/// key, URL or model as checked.
	/// </summary>
	private static AiAccessSettings MapUnifiedToLegacyAiAccessSettings(AiProviderSettings settings)
	{
		List<AiProviderProfileSettings> profiles = [];
		if (!string.IsNullOrWhiteSpace(settings.OpenAi.ApiKey) || !string.IsNullOrWhiteSpace(settings.OpenAi.ResolveModelId()))
		{
			profiles.Add(new AiProviderProfileSettings
			{
				ProfileId = "openai",
				DisplayName = "OpenAI",
				ProviderKind = "openai",
				IsEnabled = true,
				BaseUrl = "https://api.openai.com/v1",
				ApiKey = settings.OpenAi.ApiKey,
				DefaultModel = settings.OpenAi.ResolveModelId(),
				Organization = settings.OpenAi.Organization,
				Project = settings.OpenAi.Project
			});
		}
		if (IsExternalOpenAiCompatibleConfigured(settings.ExternalEndpoint))
		{
			profiles.Add(new AiProviderProfileSettings
			{
				ProfileId = "external-endpoint",
				DisplayName = "External / LAN AI",
				ProviderKind = "openai-compatible",
				IsEnabled = true,
				BaseUrl = settings.ExternalEndpoint.BaseUrl,
				ApiKey = settings.ExternalEndpoint.ApiKey,
				DefaultModel = settings.ExternalEndpoint.ResolveModelId(),
				Organization = settings.ExternalEndpoint.Organization,
				Project = settings.ExternalEndpoint.Project
			});
		}
		if (IsOpenRouterConfigured(settings.OpenRouter))
		{
			profiles.Add(new AiProviderProfileSettings
			{
				ProfileId = "openrouter",
				DisplayName = "OpenRouter",
				ProviderKind = "openai-compatible",
				IsEnabled = true,
				BaseUrl = settings.OpenRouter.BaseUrl,
				ApiKey = settings.OpenRouter.ApiKey,
				DefaultModel = settings.OpenRouter.ResolveModelId()
			});
		}
		if (profiles.Count == 0)
		{
			return CreateDefaultAiAccessSettings();
		}

		// Every active kind other than OpenAI and OpenRouter, including the managed local
		// provider, maps to the external endpoint profile id.
		string activeProfileId = AiBackendKinds.Normalize(settings.ActiveProviderKind) switch
		{
			"openai" => "openai",
			"openrouter" => "openrouter",
			_ => "external-endpoint"
		};
		// When the mapped profile was not added, the first added profile becomes the default.
		// Example: OpenRouter active but only an OpenAI key set gives default "openai".
		string? defaultProfileId = profiles.FirstOrDefault(profile => string.Equals(profile.ProfileId, activeProfileId, StringComparison.OrdinalIgnoreCase))?.ProfileId
			?? profiles[0].ProfileId;

		return NormalizeAiAccessSettings(new AiAccessSettings
		{
			DefaultProfileId = defaultProfileId,
			Profiles = profiles
		});
	}

	/// <summary>
	/// Maps stored unified settings to memory, unprotecting secrets and substituting defaults for
	/// missing sections. Only the proxy and managed-local blocks are normalized here; callers
	/// normalize the rest afterwards.
	/// </summary>
	private static AiProviderSettings MapPersistedAiProviderSettings(AiProviderSettingsPersisted? persisted)
	{
		if (persisted is null)
		{
			return CreateDefaultAiProviderSettingsCore();
		}
		return new AiProviderSettings
		{
			ActiveProviderKind = AiBackendKinds.Normalize(persisted.ActiveProviderKind),
			Proxy = NormalizeHttpProxySettings(new HttpProxySettings
			{
				Enabled = persisted.Proxy?.Enabled ?? false,
				Address = persisted.Proxy?.Address,
				Username = persisted.Proxy?.Username,
				Password = UnprotectSecret(persisted.Proxy?.PasswordProtected),
				BypassOnLocal = persisted.Proxy?.BypassOnLocal ?? true
			}),
			ManagedLocal = NormalizeManagedLocalProviderSettings(persisted.ManagedLocal),
			OpenAi = new OpenAiSettings
			{
				ApiKey = UnprotectSecret(persisted.OpenAi?.ApiKeyProtected),
				SelectedModelId = persisted.OpenAi?.SelectedModelId,
				ManualModelId = persisted.OpenAi?.ManualModelId,
				TimeoutSeconds = persisted.OpenAi?.TimeoutSeconds ?? 45,
				Organization = persisted.OpenAi?.Organization,
				Project = persisted.OpenAi?.Project,
				CachedModels = persisted.OpenAi?.CachedModels ?? [],
				ModelsFetchedAtUtc = persisted.OpenAi?.ModelsFetchedAtUtc
			},
			ExternalEndpoint = new ExternalEndpointAiSettings
			{
				EndpointKind = ExternalAiEndpointKinds.Normalize(persisted.ExternalEndpoint?.EndpointKind),
				BaseUrl = persisted.ExternalEndpoint?.BaseUrl ?? string.Empty,
				ApiKey = UnprotectSecret(persisted.ExternalEndpoint?.ApiKeyProtected),
				SelectedModelId = persisted.ExternalEndpoint?.SelectedModelId,
				ManualModelId = persisted.ExternalEndpoint?.ManualModelId,
				TimeoutSeconds = persisted.ExternalEndpoint?.TimeoutSeconds ?? 45,
				Organization = persisted.ExternalEndpoint?.Organization,
				Project = persisted.ExternalEndpoint?.Project,
				CachedModels = persisted.ExternalEndpoint?.CachedModels ?? [],
				ModelsFetchedAtUtc = persisted.ExternalEndpoint?.ModelsFetchedAtUtc
			},
			OpenRouter = new OpenRouterAiSettings
			{
				BaseUrl = persisted.OpenRouter?.BaseUrl ?? "https://openrouter.ai/api/v1",
				ApiKey = UnprotectSecret(persisted.OpenRouter?.ApiKeyProtected),
				SelectedModelId = persisted.OpenRouter?.SelectedModelId,
				ManualModelId = persisted.OpenRouter?.ManualModelId,
				TextOnlyModelIdOverride = persisted.OpenRouter?.TextOnlyModelIdOverride,
				TimeoutSeconds = persisted.OpenRouter?.TimeoutSeconds ?? 45,
				MinimumOpenRouterBalance = persisted.OpenRouter?.MinimumOpenRouterBalance ?? 0.10m,
				VisionOnlyModels = persisted.OpenRouter?.VisionOnlyModels ?? true,
				CachedModels = persisted.OpenRouter?.CachedModels ?? [],
				ModelsFetchedAtUtc = persisted.OpenRouter?.ModelsFetchedAtUtc
			}
		};
	}

	/// <summary>
	/// Reverse mapping for saving: secrets are protected and model lists copied to List instances;
	/// the managed-local block is stored in its in-memory shape.
	/// </summary>
	private static AiProviderSettingsPersisted MapPersistedAiProviderSettings(AiProviderSettings settings)
	{
		return new AiProviderSettingsPersisted
		{
			ActiveProviderKind = settings.ActiveProviderKind,
			Proxy = new HttpProxySettingsPersisted
			{
				Enabled = settings.Proxy.Enabled,
				Address = settings.Proxy.Address,
				Username = settings.Proxy.Username,
				PasswordProtected = ProtectSecret(settings.Proxy.Password),
				BypassOnLocal = settings.Proxy.BypassOnLocal
			},
			ManagedLocal = settings.ManagedLocal,
			OpenAi = new OpenAiSettingsPersisted
			{
				ApiKeyProtected = ProtectSecret(settings.OpenAi.ApiKey),
				SelectedModelId = settings.OpenAi.SelectedModelId,
				ManualModelId = settings.OpenAi.ManualModelId,
				TimeoutSeconds = settings.OpenAi.TimeoutSeconds,
				Organization = settings.OpenAi.Organization,
				Project = settings.OpenAi.Project,
				CachedModels = settings.OpenAi.CachedModels.ToList(),
				ModelsFetchedAtUtc = settings.OpenAi.ModelsFetchedAtUtc
			},
			ExternalEndpoint = new ExternalEndpointAiSettingsPersisted
			{
				EndpointKind = settings.ExternalEndpoint.EndpointKind,
				BaseUrl = settings.ExternalEndpoint.BaseUrl,
				ApiKeyProtected = ProtectSecret(settings.ExternalEndpoint.ApiKey),
				SelectedModelId = settings.ExternalEndpoint.SelectedModelId,
				ManualModelId = settings.ExternalEndpoint.ManualModelId,
				TimeoutSeconds = settings.ExternalEndpoint.TimeoutSeconds,
				Organization = settings.ExternalEndpoint.Organization,
				Project = settings.ExternalEndpoint.Project,
				CachedModels = settings.ExternalEndpoint.CachedModels.ToList(),
				ModelsFetchedAtUtc = settings.ExternalEndpoint.ModelsFetchedAtUtc
			},
			OpenRouter = new OpenRouterAiSettingsPersisted
			{
				BaseUrl = settings.OpenRouter.BaseUrl,
				ApiKeyProtected = ProtectSecret(settings.OpenRouter.ApiKey),
				SelectedModelId = settings.OpenRouter.SelectedModelId,
				ManualModelId = settings.OpenRouter.ManualModelId,
				TextOnlyModelIdOverride = settings.OpenRouter.TextOnlyModelIdOverride,
				TimeoutSeconds = settings.OpenRouter.TimeoutSeconds,
				MinimumOpenRouterBalance = settings.OpenRouter.MinimumOpenRouterBalance,
				VisionOnlyModels = settings.OpenRouter.VisionOnlyModels,
				CachedModels = settings.OpenRouter.CachedModels.ToList(),
				ModelsFetchedAtUtc = settings.OpenRouter.ModelsFetchedAtUtc
			}
		};
	}

	/// <summary>
	/// Shared trim rule: null, empty or whitespace-only text becomes null, anything else is
	/// trimmed.
	/// </summary>
	private static string? NormalizeOptionalText(string? value)
	{
		return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
	}

	/// <summary>
	/// Runs the normalizer on a fresh instance so the defaults are clamped into range as well.
	/// </summary>
	private static AttributionPromptSettings CreateDefaultAttributionPromptSettings()
	{
		return NormalizeAttributionPromptSettings(new AttributionPromptSettings());
	}

	private static AttributionPromptSettings NormalizeAttributionPromptSettings(AttributionPromptSettings? settings)
	{
		if (settings is null)
		{
			// A null input gets a plain new instance without the clamping below.
			return new AttributionPromptSettings();
		}
		return new AttributionPromptSettings
		{
			KeywordsCount = Math.Clamp(settings.KeywordsCount, 5, 49),
			MaxTokens = Math.Clamp(settings.MaxTokens, 128, 8192),
			ModelRetryRequests = Math.Clamp(settings.ModelRetryRequests, 0, 5),
			KeywordTopUpRequests = Math.Clamp(settings.KeywordTopUpRequests, 0, 5),
			SingleWordKeywordsOnly = settings.SingleWordKeywordsOnly,
			Language = NormalizeOptionalText(settings.Language) ?? "English",
			AiMode = Enum.IsDefined(settings.AiMode) ? settings.AiMode : AiMode.ReplaceAllMetadata,
			Style = settings.Style,
			Tone = settings.Tone,
			RequiredKeywords = NormalizeOptionalText(settings.RequiredKeywords),
			ExcludedKeywords = NormalizeOptionalText(settings.ExcludedKeywords),
			PlaceHint = NormalizeOptionalText(settings.PlaceHint),
			ObjectHint = NormalizeOptionalText(settings.ObjectHint),
			PromptHint = NormalizeOptionalText(settings.PromptHint),
			ContextHint = NormalizeOptionalText(settings.ContextHint),
			ContextHintIsAuthoritative = settings.ContextHintIsAuthoritative
		};
	}

	/// <summary>
	/// Managed llama.cpp on loopback port 41434 with auto start;
	/// NormalizeManagedLocalProviderSettings derives the same URL from the same port.
	/// </summary>
	private static LocalLlmSettings CreateDefaultLocalLlmSettings()
	{
		return new LocalLlmSettings
		{
			ProviderKind = "managed-llama-cpp",
			BaseUrl = "http://127.0.0.1:41434",
			SelectedModel = null,
			TimeoutSeconds = 45,
			ManagedRuntimeId = null,
			ManagedActivePackId = null,
			ManagedUserSelectedPackId = null,
			ManagedPort = 41434,
			ManagedAutoStart = true
		};
	}

	/// <summary>
	/// Normalizes provider kind, port, base URL and timeout; the default base URL depends on the
	/// kind, so a managed provider without a URL gets its port-based loopback address and any other
	/// kind gets the local Ollama address.
	/// </summary>
	private static LocalLlmSettings NormalizeLocalLlmSettings(LocalLlmSettings? settings)
	{
		if (settings is null)
		{
			return CreateDefaultLocalLlmSettings();
		}
		string providerKind = LocalLlmProviderKinds.Normalize(settings.ProviderKind);
		// Ports below 1024 or above 65535 are replaced by 41434 before the base URL is built from
		// them.
		int managedPort = settings.ManagedPort is < 1024 or > 65535 ? 41434 : settings.ManagedPort;
		string defaultBaseUrl = string.Equals(providerKind, "managed-llama-cpp", StringComparison.OrdinalIgnoreCase)
			? $"http://127.0.0.1:{managedPort}"
			: "http://127.0.0.1:11434";
		string baseUrl = NormalizeOptionalText(settings.BaseUrl) ?? defaultBaseUrl;
		int timeoutSeconds = settings.TimeoutSeconds <= 0 ? 45 : Math.Clamp(settings.TimeoutSeconds, 5, 300);
		return new LocalLlmSettings
		{
			ProviderKind = providerKind,
			BaseUrl = baseUrl,
			SelectedModel = NormalizeOptionalText(settings.SelectedModel),
			TimeoutSeconds = timeoutSeconds,
			ManagedRuntimeId = NormalizeOptionalText(settings.ManagedRuntimeId),
			ManagedActivePackId = NormalizeOptionalText(settings.ManagedActivePackId),
			ManagedUserSelectedPackId = NormalizeOptionalText(settings.ManagedUserSelectedPackId),
			ManagedPort = managedPort,
			ManagedAutoStart = settings.ManagedAutoStart
		};
	}

	/// <summary>
	/// Blank secrets are stored as null instead of being protected; others are trimmed and then
	/// protected.
	/// </summary>
	private static string? ProtectSecret(string? value)
	{
		string? normalized = NormalizeOptionalText(value);
		return normalized is null ? null : SecretProtector.Protect(normalized, AiSettingsEntropy);
	}

	/// <summary>
	/// Blank stored text gives null; otherwise the trimmed text is passed to
	/// SecretProtector.Unprotect.
	/// </summary>
	private static string? UnprotectSecret(string? value)
	{
		string? normalized = NormalizeOptionalText(value);
		return normalized is null ? null : SecretProtector.Unprotect(normalized, AiSettingsEntropy);
	}

	/// <summary>
	/// JSON shape of the unified AI settings; property initializers supply defaults when the stored
	/// JSON lacks a field, and the nullable sections may come back null.
	/// </summary>
	private sealed class AiProviderSettingsPersisted
	{
		public string ActiveProviderKind { get; set; } = "managed-local";
		public HttpProxySettingsPersisted? Proxy { get; set; }
		public LocalLlmSettings ManagedLocal { get; set; } = new();
		public ExternalEndpointAiSettingsPersisted? ExternalEndpoint { get; set; }
		public OpenRouterAiSettingsPersisted? OpenRouter { get; set; }
		public OpenAiSettingsPersisted? OpenAi { get; set; }
	}

	/// <summary>
	/// Stored proxy shape, with the password held only in protected form.
	/// </summary>
	private sealed class HttpProxySettingsPersisted
	{
		public bool Enabled { get; set; }
		public string? Address { get; set; }
		public string? Username { get; set; }
		public string? PasswordProtected { get; set; }
		public bool BypassOnLocal { get; set; } = true;
	}

	/// <summary>
	/// Stored external endpoint shape; the API key is held only in protected form.
	/// </summary>
	private sealed class ExternalEndpointAiSettingsPersisted
	{
		public string EndpointKind { get; set; } = "ollama";
		public string BaseUrl { get; set; } = "http://127.0.0.1:11434";
		public string? ApiKeyProtected { get; set; }
		public string? SelectedModelId { get; set; }
		public string? ManualModelId { get; set; }
		public int TimeoutSeconds { get; set; } = 45;
		public string? Organization { get; set; }
		public string? Project { get; set; }
		public List<AiModelCatalogEntry> CachedModels { get; set; } = [];
		public DateTime? ModelsFetchedAtUtc { get; set; }
	}

	/// <summary>
	/// Stored OpenAI shape; the API key is held only in protected form.
	/// </summary>
	private sealed class OpenAiSettingsPersisted
	{
		public string? ApiKeyProtected { get; set; }
		public string? SelectedModelId { get; set; }
		public string? ManualModelId { get; set; }
		public int TimeoutSeconds { get; set; } = 45;
		public string? Organization { get; set; }
		public string? Project { get; set; }
		public List<AiModelCatalogEntry> CachedModels { get; set; } = [];
		public DateTime? ModelsFetchedAtUtc { get; set; }
	}

	/// <summary>
	/// Stored OpenRouter shape; the API key is held only in protected form.
	/// </summary>
	private sealed class OpenRouterAiSettingsPersisted
	{
		public string BaseUrl { get; set; } = "https://openrouter.ai/api/v1";
		public string? ApiKeyProtected { get; set; }
		public string? SelectedModelId { get; set; }
		public string? ManualModelId { get; set; }
		public string? TextOnlyModelIdOverride { get; set; }
		public int TimeoutSeconds { get; set; } = 45;
		public decimal MinimumOpenRouterBalance { get; set; } = 0.10m;
		public bool VisionOnlyModels { get; set; } = true;
		public List<AiModelCatalogEntry> CachedModels { get; set; } = [];
		public DateTime? ModelsFetchedAtUtc { get; set; }
	}

	/// <summary>
	/// JSON shape of the older access settings key.
	/// </summary>
	private sealed class AiAccessSettingsPersisted
	{
		public string? DefaultProfileId { get; set; }
		public List<AiProviderProfilePersisted> Profiles { get; set; } = [];
	}

	/// <summary>
	/// Stored profile shape; the API key is held only in protected form.
	/// </summary>
	private sealed class AiProviderProfilePersisted
	{
		public string ProfileId { get; set; } = string.Empty;
		public string DisplayName { get; set; } = "OpenAI";
		public string ProviderKind { get; set; } = "openai";
		public bool IsEnabled { get; set; }
		public string? BaseUrl { get; set; }
		public string? ApiKeyProtected { get; set; }
		public string? DefaultModel { get; set; }
		public string? Organization { get; set; }
		public string? Project { get; set; }
	}
}
