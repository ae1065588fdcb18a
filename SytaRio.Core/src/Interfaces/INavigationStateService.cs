/*
 * Persists the app's per-user navigation and UI settings as asynchronous Get/Save pairs, each
 * taking an optional cancellation token. Scalar getters such as thumbnail width, theme or the
 * logging flags return nullable types. The UI language, the settings objects (metadata display, AI
 * provider, AI access, attribution prompt, local LLM) and the manual network resource list come
 * back non-null. Some values are keyed: catalog sort state by folder path, the previous
 * file-association handler by extension, and window layout by a string key, so each key holds its
 * own stored value.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface INavigationStateService
{
    Task<string?> GetStartupFolderAsync(CancellationToken ct = default);
    Task SaveLastOpenedFolderAsync(string path, CancellationToken ct = default);
    /// <summary>Remembers the file last selected in the metadata panel.</summary>
    Task UpdateLastSelectedPathAsync(string path, CancellationToken ct = default);
    /// <summary>
    /// Unlike most scalar getters here, the language code comes back as a non-null string, so
    /// callers can use it without a null check.
    /// </summary>
    Task<string> GetUiLanguageAsync(CancellationToken ct = default);
    Task SaveUiLanguageAsync(string languageCode, CancellationToken ct = default);
    Task<double?> GetThumbnailWidthAsync(CancellationToken ct = default);
    Task SaveThumbnailWidthAsync(double width, CancellationToken ct = default);
    /// <summary>
    /// The debug-logging flag and the AppLoggingVerbosity level are separate settings with their
    /// own getters and setters.
    /// </summary>
    Task<bool?> GetDebugLoggingEnabledAsync(CancellationToken ct = default);
    Task SaveDebugLoggingEnabledAsync(bool isEnabled, CancellationToken ct = default);
    Task<AppLoggingVerbosity?> GetLoggingVerbosityAsync(CancellationToken ct = default);
    Task SaveLoggingVerbosityAsync(AppLoggingVerbosity verbosity, CancellationToken ct = default);
    Task<string?> GetNetworkIndexStorageRootAsync(CancellationToken ct = default);
    /// <summary>
    /// The path parameter is nullable, so callers may pass null here; the matching getter may also
    /// return null.
    /// </summary>
    Task SaveNetworkIndexStorageRootAsync(string? path, CancellationToken ct = default);
    /// <summary>
    /// The metadata panel state is held as a plain string, separate from the panel width stored
    /// below.
    /// </summary>
    Task<string?> GetMetadataPanelStateAsync(CancellationToken ct = default);
    Task SaveMetadataPanelStateAsync(string state, CancellationToken ct = default);
    Task<double?> GetMetadataPanelWidthAsync(CancellationToken ct = default);
    Task SaveMetadataPanelWidthAsync(double width, CancellationToken ct = default);
    Task<MetadataDisplaySettings> GetMetadataDisplaySettingsAsync(CancellationToken ct = default);
    Task SaveMetadataDisplaySettingsAsync(MetadataDisplaySettings settings, CancellationToken ct = default);
    Task<string?> GetThemeAsync(CancellationToken ct = default);
    Task SaveThemeAsync(string theme, CancellationToken ct = default);
    Task<bool?> GetWelcomeNoticeSuppressedAsync(CancellationToken ct = default);
    Task SaveWelcomeNoticeSuppressedAsync(bool isSuppressed, CancellationToken ct = default);
    Task<bool?> GetPreviewFilmstripVisibleAsync(CancellationToken ct = default);
    Task SavePreviewFilmstripVisibleAsync(bool isVisible, CancellationToken ct = default);
    Task<bool?> GetSubfolderStripExpandedAsync(CancellationToken ct = default);
    Task SaveSubfolderStripExpandedAsync(bool isExpanded, CancellationToken ct = default);
    Task<FolderCardIconSize?> GetSubfolderIconSizeAsync(CancellationToken ct = default);
    Task SaveSubfolderIconSizeAsync(FolderCardIconSize size, CancellationToken ct = default);
    /// <summary>
    /// Returns the persisted grid sort state for the given folder path, or a
    /// default state ("Newest first") if none has been saved yet.
    /// </summary>
    Task<CatalogSortState> GetCatalogSortStateAsync(string folderPath, CancellationToken ct = default);
    /// <summary>
    /// Pairs with GetCatalogSortStateAsync: the same folder path must be given to read back the
    /// state saved here.
    /// </summary>
    Task SaveCatalogSortStateAsync(string folderPath, CatalogSortState state, CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetManualNetworkResourcesAsync(CancellationToken ct = default);
    Task SaveManualNetworkResourcesAsync(IReadOnlyList<string> resources, CancellationToken ct = default);
    Task<AiProviderSettings> GetAiProviderSettingsAsync(CancellationToken ct = default);
    Task SaveAiProviderSettingsAsync(AiProviderSettings settings, CancellationToken ct = default);
    Task<AiAccessSettings> GetAiAccessSettingsAsync(CancellationToken ct = default);
    Task SaveAiAccessSettingsAsync(AiAccessSettings settings, CancellationToken ct = default);
    Task<AttributionPromptSettings> GetAttributionPromptSettingsAsync(CancellationToken ct = default);
    Task SaveAttributionPromptSettingsAsync(AttributionPromptSettings settings, CancellationToken ct = default);
    Task<LocalLlmSettings> GetLocalLlmSettingsAsync(CancellationToken ct = default);
    Task SaveLocalLlmSettingsAsync(LocalLlmSettings settings, CancellationToken ct = default);
    Task<string?> GetPreviousFileAssociationHandlerAsync(string extension, CancellationToken ct = default);
    /// <summary>
    /// The handler is nullable, so null may be saved for an extension; the getter above is keyed by
    /// the same extension string.
    /// </summary>
    Task SavePreviousFileAssociationHandlerAsync(
        string extension,
        string? handler,
        CancellationToken ct = default);
    /// <summary>
    /// Layouts are stored per key and the result is nullable, so callers must handle a missing
    /// layout.
    /// </summary>
    Task<WindowLayoutState?> GetWindowLayoutAsync(string key, CancellationToken ct = default);

    Task SaveWindowLayoutAsync(string key, WindowLayoutState layout, CancellationToken ct = default);
}
