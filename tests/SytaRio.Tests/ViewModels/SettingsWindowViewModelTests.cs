/*
 * Builds a LibraryService over four database files in a temp folder, wraps it in
 * NavigationStateService, and opens a settings view model with every optional service null. The
 * model's settings are read only after LoadAsync. Each test saves through one view model and
 * disposes it. It then reads back through a second, separately built library over the same files,
 * which acts like a later start. One test round-trips the UI language and the external AI provider
 * fields. The other seeds cached models directly and checks that a plain save from the window
 * keeps them.
 */
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Services;
using SytaRio.Tests.Data;
using Xunit;

namespace SytaRio.Tests.ViewModels;

/// <summary>
/// The settings window's view model saves through NavigationStateService into the real settings
/// databases, and a later window (a later start: new services over the same files) reads it back.
/// </summary>
// The desktop's view models and windows share Avalonia's dispatcher: one at a time.
[Collection("Desktop")]
public sealed class SettingsWindowViewModelTests
{
    [Fact]
    public async Task The_ui_language_and_the_ai_provider_survive_a_save_and_a_fresh_load()
    {
        using var temp = new TempFolder();
        // SelectedAiProvider holds display names, so the expected value is looked up the same way
        // the selection is set.
        var external = AiBackendKinds.GetDisplayName("external-endpoint");

        using (var first = await OpenAsync(temp))
        {
            // A fresh store loads with English.
            Assert.Equal("en", first.UiLanguage);
            first.UiLanguage = "ru";
            first.SelectedAiProvider = external;
            first.ExternalBaseUrl = "http://192.168.1.20:8080/v1";
            first.ExternalModelId = "llava:13b";
            // SaveAsync reports success as true; a false result fails the test here.
            Assert.True(await first.SaveAsync());
        }

        // New services over the same files, so only what was persisted can come back.
        using var second = await OpenAsync(temp);

        Assert.Equal("ru", second.UiLanguage);
        Assert.Equal(external, second.SelectedAiProvider);
        // IsExternalSelected follows from the loaded provider selection.
        Assert.True(second.IsExternalSelected);
        Assert.Equal(("http://192.168.1.20:8080/v1", "llava:13b"), (second.ExternalBaseUrl, second.ExternalModelId));
    }

    [Fact]
    public async Task Saving_keeps_the_cached_openrouter_text_only_models_and_their_fetch_time()
    {
        using var temp = new TempFolder();
        // A UTC kind keeps the comparison after the round trip exact.
        var fetchedAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // The model has only text input and output modalities, and it is written to the store
        // before any window opens.
        var textOnly = new AiModelCatalogEntry { ModelId = "vendor/text-model", InputModalities = ["text"], OutputModalities = ["text"], SupportedParameters = ["structured_outputs"] };
        await new NavigationStateService(await OpenLibraryAsync(temp)).SaveAiProviderSettingsAsync(new AiProviderSettings
        {
            OpenRouter = new OpenRouterAiSettings { CachedModels = [textOnly], ModelsFetchedAtUtc = fetchedAt }
        });

        // The window is opened and saved with no changes made, so the test sees what the save
        // itself does to the cached list.
        using (var first = await OpenAsync(temp))
        {
            Assert.True(await first.SaveAsync());
        }

        // Read back through another library instance to see what the save left in storage.
        var stored = (await new NavigationStateService(await OpenLibraryAsync(temp)).GetAiProviderSettingsAsync()).OpenRouter;
        Assert.Equal(["vendor/text-model"], stored.CachedModels.Select(model => model.ModelId));
        Assert.Equal(fetchedAt, stored.ModelsFetchedAtUtc);
    }

    private static async Task<LibraryService> OpenLibraryAsync(TempFolder temp)
    {
        // Takes the registry, config, user config and search database paths. The user folder is
        // created before InitializeAsync runs.
        var library = new LibraryService(temp.Combine("catalog_registry.db"), temp.Combine("config.db"), temp.Combine("user", "config.db"), temp.Combine("search.db"));
        Directory.CreateDirectory(temp.Combine("user"));
        await library.InitializeAsync();
        return library;
    }

    private static async Task<SettingsWindowViewModel> OpenAsync(TempFolder temp)
    {
        var library = await OpenLibraryAsync(temp);
        // Only settings storage and paths are real here. Every optional service is passed as null.
        var viewModel = new SettingsWindowViewModel(
            new NavigationStateService(library),
            new ApplicationStoragePaths(temp.Path, temp.Combine("user")),
            localAiManagementService: null,
            imageAnalysisPackageService: null,
            upscalePackageService: null,
            geoPackageService: null,
            openRouterModelService: null,
            openRouterUsageService: null,
            openRouterAiService: null,
            licensingService: null,
            licensingConfig: null,
            httpProxyConfigurator: null,
            upscaleService: null,
            upscaleSettingsStore: null,
            systemMachineContextService: null);
        // LoadAsync fills the view model from storage, and callers read it only after this.
        await viewModel.LoadAsync();
        return viewModel;
    }
}
