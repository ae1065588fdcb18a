/*
 * Tracks which model packs exist on disk under a storage root, and keeps per-pack benchmark
 * results in a JSON state file under that root. Every query resolves a pack's folder through
 * GetPackInstallRoot, so all callers agree on where each pack lives. GetInstalledPacksAsync builds
 * one status entry per definition by combining file checks with the stored benchmarks.
 * SaveBenchmarkResultAsync and RemovePackAsync each load the whole state document, change one
 * entry and write the whole document back.
 */
using System.Text.Json;
using SytaRio.Core.Models;

namespace SytaRio.Services;

internal sealed class InstalledModelManager
{
    private readonly string _packsRoot;
    private readonly string _legacyModelRoot;
    private readonly string _stateFilePath;

    private sealed class StateDocument
    {
        public Dictionary<string, LocalAiPackBenchmarkResult> Benchmarks { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    public InstalledModelManager(string storageRoot)
    {
        _packsRoot = Path.Combine(storageRoot, "modelpacks");
        _legacyModelRoot = Path.Combine(storageRoot, "components", "model");
        _stateFilePath = Path.Combine(storageRoot, "state", "installed-modelpacks.json");
    }

    public string GetPackInstallRoot(ModelPackDefinition pack)
    {
        // Only this one pack id can resolve to the shared legacy folder, and only while both its
        // vision model and projector files exist there; otherwise every pack resolves to
        // modelpacks/<id>.
        if (string.Equals(pack.Id, "ultra-basic-qwen2-vl-2b", StringComparison.OrdinalIgnoreCase) && IsLegacyUltraBasicInstalled(pack))
            return _legacyModelRoot;

        return Path.Combine(_packsRoot, pack.Id);
    }

    public bool IsPackInstalled(ModelPackDefinition pack)
    {
        var root = GetPackInstallRoot(pack);
        // A pack counts as installed when both vision files exist; a companion text model file is
        // not required.
        return File.Exists(Path.Combine(root, pack.VisionModelFile))
            && File.Exists(Path.Combine(root, pack.VisionProjectorFile));
    }

    public async Task<IReadOnlyList<InstalledModelPack>> GetInstalledPacksAsync(
        IReadOnlyList<ModelPackDefinition> definitions,
        string? activePackId,
        string? userSelectedPackId,
        CancellationToken ct = default)
    {
        var state = await LoadStateAsync(ct).ConfigureAwait(false);
        var packs = new List<InstalledModelPack>(definitions.Count);

        foreach (var pack in definitions)
        {
            var installPath = GetPackInstallRoot(pack);
            var installed = IsPackInstalled(pack);
            state.Benchmarks.TryGetValue(pack.Id, out var benchmarkResult);
            packs.Add(new InstalledModelPack
            {
                PackId = pack.Id,
                Installed = installed,
                Active = installed && string.Equals(pack.Id, activePackId, StringComparison.OrdinalIgnoreCase),
                InstallPath = installPath,
                UserSelected = string.Equals(pack.Id, userSelectedPackId, StringComparison.OrdinalIgnoreCase),
                BenchmarkResults = benchmarkResult,
                VisionModelInstalled = File.Exists(Path.Combine(installPath, pack.VisionModelFile)),
                VisionProjectorInstalled = File.Exists(Path.Combine(installPath, pack.VisionProjectorFile)),
                CompanionTextModelInstalled = !string.IsNullOrWhiteSpace(pack.TextModelFile)
                    && File.Exists(Path.Combine(installPath, pack.TextModelFile)),
            });
        }

        return packs;
    }

    public async Task SaveBenchmarkResultAsync(string packId, LocalAiPackBenchmarkResult benchmarkResult, CancellationToken ct = default)
    {
        var state = await LoadStateAsync(ct).ConfigureAwait(false);
        state.Benchmarks[packId] = benchmarkResult;
        await SaveStateAsync(state, ct).ConfigureAwait(false);
    }

    public async Task RemovePackAsync(ModelPackDefinition pack, CancellationToken ct = default)
    {
        var installRoot = GetPackInstallRoot(pack);
        // A pack that resolves to the legacy folder keeps its files on disk; only its benchmark
        // entry is dropped below.
        if (!string.Equals(installRoot, _legacyModelRoot, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(installRoot))
        {
            // The recursive delete runs on the thread pool; the token can stop it only before it
            // starts.
            await Task.Run(() => Directory.Delete(installRoot, true), ct).ConfigureAwait(false);
        }

        // The state is reloaded after the delete, so any benchmark saved in the meantime is read
        // before this pack's entry is removed.
        var state = await LoadStateAsync(ct).ConfigureAwait(false);
        state.Benchmarks.Remove(pack.Id);
        await SaveStateAsync(state, ct).ConfigureAwait(false);
    }

    private bool IsLegacyUltraBasicInstalled(ModelPackDefinition pack) =>
        File.Exists(Path.Combine(_legacyModelRoot, pack.VisionModelFile))
        && File.Exists(Path.Combine(_legacyModelRoot, pack.VisionProjectorFile));

    private async Task<StateDocument> LoadStateAsync(CancellationToken ct)
    {
        // A missing file, or JSON that reads as null, gives an empty document, so the first save
        // creates the file.
        if (!File.Exists(_stateFilePath))
            return new StateDocument();

        await using var stream = File.OpenRead(_stateFilePath);
        return await JsonSerializer.DeserializeAsync<StateDocument>(stream, cancellationToken: ct).ConfigureAwait(false)
            ?? new StateDocument();
    }

    private async Task SaveStateAsync(StateDocument state, CancellationToken ct)
    {
        // Creates the state folder on the first save, since File.Create fails when the folder is
        // missing.
        Directory.CreateDirectory(Path.GetDirectoryName(_stateFilePath)!);
        // The document is written to a temporary file that then replaces the state file, so the
        // stored state is exactly the document passed in.
        var tempPath = _stateFilePath + ".tmp";
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, state, cancellationToken: ct).ConfigureAwait(false);
        }
        // The overwrite flag lets the move replace a state file that already exists.
        File.Move(tempPath, _stateFilePath, true);
    }
}
