using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Services.Hosting;
using SytaRio.Tests.Data;
using Xunit;

namespace SytaRio.Tests.Ai;

/// <summary>
/// The Managed Local AI page's snapshot, read through the service the settings page calls, as the
/// desktop joins it (AddSytaRioServices), with the manifest the program ships.
/// </summary>
public sealed class ManagedLocalAiSnapshotTests
{
    [Fact]
    public async Task The_snapshot_recommends_the_shipped_pack_for_this_machine()
    {
        using var temp = new TempFolder();
        // Shared and user data both go to the temp folder, so nothing of the real profile is read.
        await using var services = new ServiceCollection()
            .AddSytaRioServices(temp.Combine("shared"), temp.Combine("user"))
            .BuildServiceProvider();
        await services.GetRequiredService<ILibraryService>().InitializeAsync();

        var snapshot = await services.GetRequiredService<ILocalAiManagementService>().GetEnvironmentSnapshotAsync();

        Assert.StartsWith("Detected ", snapshot.HardwareSummary);
        Assert.Contains(snapshot.RuntimeOptions, option => option.IsRecommended && option.DisplayName.StartsWith("llama.cpp "));
        var pack = Assert.Single(snapshot.ModelPackOptions, option => option.IsRecommended);
        // The pack id comes from the shipped manifest. Exactly one pack is recommended, and it is
        // the one the snapshot names.
        Assert.Equal("qwen2.5-vl-3b-q4", snapshot.RecommendedPackId);
        Assert.Equal(pack.PackId, snapshot.RecommendedPackId);
        Assert.StartsWith($"Recommended: {pack.DisplayName}. ", snapshot.RecommendationExplanation);
    }

    [Fact]
    public void A_radeon_gpu_with_the_linux_rocm_runtime_is_rated_as_hip_not_cpu()
    {
        // 32 GB RAM plus a 16 GB AMD card. The "linux-x64-rocm" runtime id is what makes the
        // family Hip.
        var runtime = new SystemRuntimeInfo
        {
            Memory = new MemoryRuntimeInfo { TotalRamGb = 32 },
            Gpus = [new GpuRuntimeInfo { Vendor = "AMD", Name = "Radeon RX 7800 XT", VramGb = 16 }]
        };

        var evaluation = new HardwareTierEvaluator().Evaluate(runtime, "linux-x64-rocm");

        Assert.Equal(LocalAiRuntimeFamily.Hip, evaluation.RuntimeFamily);
        Assert.Equal(LocalAiModelPackTier.Pro, evaluation.RecommendedTier);
    }

    [Fact]
    public async Task A_cancelled_machine_detection_is_detected_again_on_the_next_call()
    {
        using var cts = new CancellationTokenSource();
        // The collector cancels the token during the first detection. The second call, without a
        // token, must detect again rather than keep the cancelled result.
        var machine = new SystemMachineContextService(
            new CancelsAfterCollecting(cts),
            new FingerprintBuilder(),
            new CrossPlatformSystemRuntimeDetector(),
            NullLogger<SystemMachineContextService>.Instance);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => machine.EnsureInitializedAsync(cts.Token));

        var context = await machine.EnsureInitializedAsync();
        // A "linux-" runtime is expected, so this test assumes a Linux host.
        Assert.StartsWith("linux-", context.Runtime.RecommendedRuntime);
    }

    private sealed class CancelsAfterCollecting(CancellationTokenSource cts) : IHardwareCollector
    {
        public Task<HardwareProfile> CollectAsync(CancellationToken ct = default)
        {
            // Cancels, then still collects, so the cancellation shows only after collection.
            cts.Cancel();
            return new NullHardwareCollector().CollectAsync(ct);
        }
    }
}
