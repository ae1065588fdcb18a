using Microsoft.Extensions.DependencyInjection;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Hosting;
using SytaRio.Services.Trial;
using SytaRio.Tests.Data;

namespace SytaRio.Tests.Queue;

/// <summary>
/// The services as the engine joins them (AddSytaRioServices over the databases of a temp folder),
/// with two stand-ins: the trial slots live in the temp folder (a fresh trial, not the user's), and
/// CLIP, whose models are a downloaded pack that can't be had here (see ClipStand).
/// </summary>
internal static class AttributionQueueHost
{
    public static ServiceProvider Build(TempFolder temp)
    {
        var sharedDataPath = Directory.CreateDirectory(temp.Combine("shared")).FullName;
        var userDataPath = Directory.CreateDirectory(temp.Combine("user")).FullName;

        var services = new ServiceCollection();
        services.AddSytaRioServices(sharedDataPath, userDataPath);
        services.AddSingleton<ITrialService>(sp => new TrialService(
            new ReconcilingTrialStore([new FileTrialSlot(Path.Combine(userDataPath, "t1.bin")), new FileTrialSlot(Path.Combine(userDataPath, "t2.bin"))]),
            sp.GetRequiredService<ILicenseGate>(),
            sp.GetRequiredService<ITrialClock>(),
            versionOrdinal: 1));
        services.AddSingleton<IClipService, ClipStand>();
        return services.BuildServiceProvider();
    }

    /// <summary>The library initialised and the AI provider pointed at the loopback server.</summary>
    public static async Task PointAtAsync(ServiceProvider services, Ai.LoopbackServer server)
    {
        await services.GetRequiredService<ILibraryService>().InitializeAsync();
        await services.GetRequiredService<INavigationStateService>().SaveAiProviderSettingsAsync(new AiProviderSettings
        {
            ActiveProviderKind = AiBackendKinds.ExternalEndpoint,
            ExternalEndpoint = new ExternalEndpointAiSettings
            {
                EndpointKind = ExternalAiEndpointKinds.OpenAiCompatible,
                BaseUrl = server.BaseUrl + "/v1",
                ManualModelId = "vision-model",
                TimeoutSeconds = 30,
            },
        });
    }

    /// <summary>Every text embeds as the image does: each keyword scores the full similarity.</summary>
    private sealed class ClipStand : IClipService
    {
        public Task<float[]> EncodeImageAsync(string imagePath, CancellationToken ct = default) => Task.FromResult(new[] { 1f, 0f });

        public Task<float[]> EncodeTextAsync(string text, CancellationToken ct = default) => Task.FromResult(new[] { 1f, 0f });

        public float ComputeCosineSimilarity(float[] left, float[] right) => 1f;

        public Task<List<(string Keyword, float Similarity)>> ScoreKeywordsAsync(string imagePath, List<string> keywords, CancellationToken ct = default) =>
            Task.FromResult(keywords.Select(keyword => (keyword, 1f)).ToList());

        public void Dispose()
        {
        }
    }
}
