/*
 * Turns images and text into unit-length embedding vectors with a pair of ONNX models and a
 * tokenizer, then compares them by cosine similarity, for example to rank keywords against a
 * photo. Every public entry point first runs EnsureInitialized. On first use it locates the model
 * directory, configures the native runtime and opens both inference sessions, then reads input
 * names, image size, context length and text input bindings from the model metadata. Image paths
 * pass through an LRU cache keyed by full path before the file is loaded, padded to a square,
 * normalized per channel into a pooled tensor and run through the vision session; text goes
 * through the tokenizer and typed input tensors into the text session. Both outputs are flattened
 * and scaled to unit length, and each constructed instance is registered weakly in a static list
 * so memory snapshots can be gathered from all live instances.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using SytaRio.AI.Abstractions;
using SytaRio.Core.Interfaces;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SytaRio.Services;

public sealed class ClipService : IClipService, IDisposable, SytaRio.Core.Interfaces.IMemoryDiagnosticsSource
{
    /// <summary>
    /// Both model files must sit together in one directory; ResolveModelsRoot only accepts a
    /// candidate directory that contains both.
    /// </summary>
    private const string VisionModelFileName = "clip-ViT-B-32-vision.onnx";
    private const string TextModelFileName = "clip-ViT-B-32-text.onnx";
    /// <summary>
    /// Tokenizer files are looked up in a "tokenizer" subfolder of the chosen models root and are
    /// not searched for separately.
    /// </summary>
    private const string TokenizerVocabFileName = "vocab.json";
    private const string TokenizerMergesFileName = "merges.txt";
    /// <summary>
    /// Fallback text sequence length, used when no text input reports a positive last dimension.
    /// </summary>
    private const int DefaultContextLength = 77;
    /// <summary>
    /// Fallback square image side, used when the vision input does not report two equal positive
    /// trailing dimensions.
    /// </summary>
    private const int DefaultImageSize = 224;
    /// <summary>
    /// Once an insert pushes the count above this limit, least recently used entries are evicted
    /// until the count is back at the limit.
    /// </summary>
    private const int MaxImageEmbeddingCacheEntries = 2048;
    /// <summary>
    /// Per-channel mean in R, G, B order, subtracted from each pixel value after it is scaled to
    /// 0..1 in PopulateImageTensor.
    /// </summary>
    private static readonly float[] ImageMean = [0.48145466f, 0.4578275f, 0.40821073f];
    /// <summary>
    /// Per-channel divisor applied after the mean subtraction, also in R, G, B order.
    /// </summary>
    private static readonly float[] ImageStd = [0.26862954f, 0.26130258f, 0.27577711f];
    private static readonly object ExistingInstancesLock = new();
    /// <summary>
    /// Holds weak references, so registering an instance here for diagnostics does not keep it
    /// alive; dead entries are pruned in the constructor and in GetExistingMemorySnapshots.
    /// </summary>
    private static readonly List<WeakReference<ClipService>> ExistingInstances = [];

    private readonly ILogger<ClipService> _logger;
    private readonly ILocalAiManagementService _localAiManagementService;
    private readonly IOnnxSessionFactory _onnxSessionFactory;
    /// <summary>
    /// Assigned only inside EnsureInitialized; every method that uses it runs EnsureInitialized
    /// first.
    /// </summary>
    private ClipTokenizer _tokenizer;
    private int _imageSize;
    /// <summary>
    /// Holds 3 * _imageSize * _imageSize, the number of floats in one image tensor; for the default
    /// side of 224 that is 150528.
    /// </summary>
    private int _imageTensorElementCount;
    private int _contextLength;
    /// <summary>
    /// Set last inside the initialization lock, after every other field has been filled, so the
    /// unlocked fast path in EnsureInitialized sees true only once setup is complete.
    /// </summary>
    private bool _initialized;
    private bool _disposed;
    private InferenceSession? _visionSession;
    private InferenceSession? _textSession;
    private readonly object _initializationGate = new();

    private string _modelsRoot = string.Empty;
    private string _visionInputName = string.Empty;
    private string _visionOutputName = string.Empty;
    private string _visionExecutionProvider = string.Empty;
    private string _textExecutionProvider = string.Empty;
    private string _textOutputName = string.Empty;
    /// <summary>
    /// Shape [1, 3, size, size]: a batch of one image with the channel axis before rows and
    /// columns.
    /// </summary>
    private int[] _visionTensorShape = [];
    /// <summary>
    /// One binding per text model input, in metadata order, telling CreateTextInputs which token
    /// array and element type to feed it.
    /// </summary>
    private TextInputBinding[] _textInputBindings = [];
    /// <summary>
    /// Keyed by full path and compared case-insensitively; each entry also holds its node in
    /// _imageEmbeddingLru, so moves and removals need no list search.
    /// </summary>
    private readonly Dictionary<string, ImageEmbeddingCacheEntry> _imageEmbeddingCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Recency order of cache keys: the first node is the least recently used and is evicted first,
    /// the last node is the most recent.
    /// </summary>
    private readonly LinkedList<string> _imageEmbeddingLru = new();
    /// <summary>
    /// Guards the dictionary, the LRU list and the payload accounting together; all three change
    /// under this lock so they stay consistent.
    /// </summary>
    private readonly object _imageEmbeddingCacheLock = new();
    /// <summary>
    /// Tracks the bytes of the embedding arrays currently held by the cache, as reported by
    /// GetMemorySnapshots.
    /// </summary>
    private readonly Diagnostics.ArrayPayloadAccounting<float> _imageEmbeddingPayload = new(sizeof(float));

    /// <summary>
    /// Only stores the dependencies and registers the instance; nothing is loaded until the first
    /// public call runs EnsureInitialized.
    /// </summary>
    public ClipService(
        ILogger<ClipService> logger,
        ILocalAiManagementService localAiManagementService,
        IOnnxSessionFactory onnxSessionFactory)
    {
        _logger = logger;
        _localAiManagementService = localAiManagementService;
        _onnxSessionFactory = onnxSessionFactory;

        lock (ExistingInstancesLock)
        {
            // Dead references are dropped before the add, so the static list does not grow with
            // every instance ever created.
            ExistingInstances.RemoveAll(reference => !reference.TryGetTarget(out _));
            ExistingInstances.Add(new WeakReference<ClipService>(this));
        }
    }

    /// <summary>
    /// Reports two snapshots: cached embedding memory, read under the cache lock so count and bytes
    /// match, and a handle count for the two sessions.
    /// </summary>
    public IReadOnlyList<SytaRio.Core.Models.MemoryComponentSnapshot> GetMemorySnapshots()
    {
        SytaRio.Core.Models.MemoryComponentSnapshot embeddings;
        lock (_imageEmbeddingCacheLock)
        {
            embeddings = new(
                "clip.embeddingCache",
                SytaRio.Core.Models.MemoryMeasurementKind.Managed,
                _imageEmbeddingPayload.Bytes,
                _imageEmbeddingCache.Count,
                new Dictionary<string, long>
                {
                    ["entryLimit"] = MaxImageEmbeddingCacheEntries,
                    ["uniqueArrays"] = _imageEmbeddingPayload.ArrayCount
                });
        }

        // A disposed service reports zero loaded sessions, because Dispose does not clear the
        // session fields.
        bool disposed = Volatile.Read(ref _disposed);
        long visionLoaded = !disposed && Volatile.Read(ref _visionSession) is not null ? 1 : 0;
        long textLoaded = !disposed && Volatile.Read(ref _textSession) is not null ? 1 : 0;
        return
        [
            embeddings,
            new(
                "clip.sessions",
                SytaRio.Core.Models.MemoryMeasurementKind.Handles,
                Count: visionLoaded + textLoaded,
                Counters: new Dictionary<string, long>
                {
                    ["initialized"] = Volatile.Read(ref _initialized) ? 1 : 0,
                    ["disposed"] = disposed ? 1 : 0,
                    ["visionLoaded"] = visionLoaded,
                    ["textLoaded"] = textLoaded
                })
        ];
    }

    /// <summary>
    /// Collects snapshots from every instance still alive, newest registration first, and prunes
    /// collected references as it goes.
    /// </summary>
    internal static IReadOnlyList<SytaRio.Core.Models.MemoryComponentSnapshot> GetExistingMemorySnapshots()
    {
        List<SytaRio.Core.Models.MemoryComponentSnapshot> snapshots = [];
        lock (ExistingInstancesLock)
        {
            // Walking backwards lets RemoveAt delete the current entry without shifting the
            // entries still to visit.
            for (int i = ExistingInstances.Count - 1; i >= 0; i--)
            {
                if (ExistingInstances[i].TryGetTarget(out ClipService? service))
                {
                    // Each instance takes its own cache lock while the static lock is held, so the
                    // lock order here is static list first, then instance.
                    snapshots.AddRange(service.GetMemorySnapshots());
                    continue;
                }

                ExistingInstances.RemoveAt(i);
            }
        }

        return snapshots;
    }

    /// <summary>
    /// Not marked async, so disposal, initialization and path errors are thrown straight to the
    /// caller instead of being stored in the returned task.
    /// </summary>
    public Task<float[]> EncodeImageAsync(string imagePath, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        EnsureInitialized();

        if (string.IsNullOrWhiteSpace(imagePath))
            throw new ArgumentException("Image path must not be empty.", nameof(imagePath));

        if (!File.Exists(imagePath))
            throw new FileNotFoundException($"Image file was not found: '{imagePath}'.", imagePath);

        _logger.LogInformation(
            "CLIP EncodeImageAsync requested for {ImagePath} using provider {Provider}.",
            imagePath,
            _visionExecutionProvider);

        // Only this path-based overload goes through the embedding cache; the in-memory overload
        // runs the model on every call.
        return GetOrCreateImageEmbeddingAsync(imagePath, ct);
    }

    public Task<float[]> EncodeImageAsync(RasterImage<Rgb24> image, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        EnsureInitialized();

        ArgumentNullException.ThrowIfNull(image);
        _logger.LogInformation(
            "CLIP EncodeImageAsync requested for in-memory image using provider {Provider}.",
            _visionExecutionProvider);
        // Encoding runs on the thread pool; if ct is already canceled, the task completes as
        // canceled without running.
        return Task.Run(() => EncodeLoadedImage(image, ct), ct);
    }

    public Task<float[]> EncodeTextAsync(string text, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        EnsureInitialized();

        ArgumentNullException.ThrowIfNull(text);
        _logger.LogInformation(
            "CLIP EncodeTextAsync requested using provider {Provider}. TextLength={TextLength}",
            _textExecutionProvider,
            text.Length);

        // Each call tokenizes and runs the text model again, because text embeddings are not
        // cached.
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();

            // The context length resolved from the model metadata is passed to the tokenizer on
            // every call.
            EncodedClipText encoded = _tokenizer.Encode(text, _contextLength);
            IReadOnlyCollection<NamedOnnxValue> inputs = CreateTextInputs(encoded);
            using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results =
                _textSession!.Run(inputs, [_textOutputName]);
            // Checked again after the run, so a cancellation that arrives during inference
            // discards the result instead of returning it.
            ct.ThrowIfCancellationRequested();
            return ExtractNormalizedEmbedding(results, _textOutputName);
        }, ct);
    }

    /// <summary>
    /// Works on any vectors, not only the normalized ones this class produces; for unit vectors the
    /// result equals the plain dot product. Example: [1, 0] and [1, 1] give dot 1 and magnitudes 1
    /// and about 1.414, so about 0.707.
    /// </summary>
    public float ComputeCosineSimilarity(float[] left, float[] right)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        EnsureInitialized();

        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        if (left.Length == 0 || right.Length == 0)
            throw new ArgumentException("Embeddings must not be empty.");

        if (left.Length != right.Length)
            throw new ArgumentException($"Embedding dimensions must match. Left={left.Length}, right={right.Length}.");

        double dot = 0d;
        double leftMagnitude = 0d;
        double rightMagnitude = 0d;

        for (int i = 0; i < left.Length; i++)
        {
            float leftValue = left[i];
            float rightValue = right[i];
            dot += leftValue * rightValue;
            leftMagnitude += leftValue * leftValue;
            rightMagnitude += rightValue * rightValue;
        }

        // A zero vector has no direction, so 0 is returned instead of dividing by zero; this also
        // covers an all-zero embedding that NormalizeInPlace left unchanged.
        if (leftMagnitude <= 0d || rightMagnitude <= 0d)
            return 0f;

        return (float)(dot / (Math.Sqrt(leftMagnitude) * Math.Sqrt(rightMagnitude)));
    }

    /// <summary>
    /// Returns each keyword with its image similarity, highest first. The image is encoded once,
    /// possibly from the cache, and then each distinct keyword is wrapped in a prompt and encoded
    /// in turn.
    /// </summary>
    public async Task<List<(string Keyword, float Similarity)>> ScoreKeywordsAsync(
        string imagePath,
        List<string> keywords,
        CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        EnsureInitialized();

        ArgumentNullException.ThrowIfNull(keywords);

        // An empty list, or one holding only blank entries, returns an empty result before the
        // image path is checked or encoded.
        if (keywords.Count == 0)
            return [];

        // Blank entries are dropped, and entries that differ only in letter case count once, so
        // each remaining keyword costs one text model run.
        List<string> filteredKeywords = keywords
            .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (filteredKeywords.Count == 0)
            return [];

        _logger.LogInformation(
            "CLIP ScoreKeywordsAsync requested for {ImagePath}. KeywordCount={KeywordCount} VisionProvider={VisionProvider} TextProvider={TextProvider}",
            imagePath,
            filteredKeywords.Count,
            _visionExecutionProvider,
            _textExecutionProvider);

        float[] imageEmbedding = await EncodeImageAsync(imagePath, ct).ConfigureAwait(false);
        List<(string Keyword, float Similarity)> results = new(filteredKeywords.Count);

        foreach (string keyword in filteredKeywords)
        {
            ct.ThrowIfCancellationRequested();

            // Each keyword is scored inside the same template sentence rather than on its own.
            string prompt = $"a photo of {keyword}";
            float[] textEmbedding = await EncodeTextAsync(prompt, ct).ConfigureAwait(false);
            float similarity = ComputeCosineSimilarity(imageEmbedding, textEmbedding);
            results.Add((keyword, similarity));
        }

        // Sorts by similarity, highest first; List.Sort is not stable, so keywords with equal
        // scores may come out in any order.
        results.Sort((left, right) => right.Similarity.CompareTo(left.Similarity));
        return results;
    }

    /// <summary>
    /// Clears the cache before releasing the sessions, and a second call returns at once. The
    /// instance stays in the static registry and from then on reports itself as disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        ClearImageEmbeddingCache();
        _textSession?.Dispose();
        _visionSession?.Dispose();
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Double-checked lock: concurrent first callers wait on the gate, and only one of them
    /// performs the setup. If any step throws, _initialized stays false and the next call starts
    /// the whole sequence again.
    /// </summary>
    private void EnsureInitialized()
    {
        if (_initialized)
            return;

        lock (_initializationGate)
        {
            if (_initialized)
                return;

            string modelsRoot = ResolveModelsRoot();
            string visionModelPath = Path.Combine(modelsRoot, VisionModelFileName);
            string textModelPath = Path.Combine(modelsRoot, TextModelFileName);
            string tokenizerDirectory = Path.Combine(modelsRoot, "tokenizer");
            string vocabPath = Path.Combine(tokenizerDirectory, TokenizerVocabFileName);
            string mergesPath = Path.Combine(tokenizerDirectory, TokenizerMergesFileName);

            // All four files are checked before any native or session work, so a missing tokenizer
            // file fails early with its own path in the message.
            EnsureFileExists(visionModelPath, "vision model");
            EnsureFileExists(textModelPath, "text model");
            EnsureFileExists(vocabPath, "tokenizer vocab");
            EnsureFileExists(mergesPath, "tokenizer merges");

            // Runs before the first CreateSession call, so the native runtime directory is chosen
            // before any session is built.
            ConfigureOnnxRuntimeNativeLibraries();

            _modelsRoot = modelsRoot;
            _tokenizer = new ClipTokenizer(vocabPath, mergesPath);

            OnnxSessionCreationResult visionResult = _onnxSessionFactory.CreateSession(visionModelPath);
            _visionSession = visionResult.Session;
            _visionExecutionProvider = visionResult.ExecutionProvider;

            OnnxSessionCreationResult textResult = _onnxSessionFactory.CreateSession(textModelPath);
            _textSession = textResult.Session;
            _textExecutionProvider = textResult.ExecutionProvider;

            // Only the first declared input and output names are kept; any further vision inputs
            // or outputs are never fed or requested.
            _visionInputName = _visionSession.InputMetadata.Keys.FirstOrDefault()
                ?? throw new InvalidOperationException("The CLIP vision model does not expose any input metadata.");
            _visionOutputName = _visionSession.OutputMetadata.Keys.FirstOrDefault()
                ?? throw new InvalidOperationException("The CLIP vision model does not expose any output metadata.");
            _textOutputName = _textSession.OutputMetadata.Keys.FirstOrDefault()
                ?? throw new InvalidOperationException("The CLIP text model does not expose any output metadata.");

            _imageSize = ResolveImageSize(_visionSession, _visionInputName);  // returns int, not int?
            _imageTensorElementCount = 3 * _imageSize * _imageSize;
            _visionTensorShape = [1, 3, _imageSize, _imageSize];
            // A null result means no text input reported a usable fixed length, so the default of
            // 77 is used.
            _contextLength = ResolveContextLength(_textSession) ?? DefaultContextLength;
            // Throws if no input can be taken as token ids, which aborts initialization.
            _textInputBindings = ResolveTextInputBindings(_textSession);
            _initialized = true;

            _logger.LogInformation(
                "Initialized CLIP service. ModelsRoot={ModelsRoot} VisionProvider={VisionProvider} TextProvider={TextProvider} ImageSize={ImageSize} ContextLength={ContextLength}",
                _modelsRoot,
                _visionExecutionProvider,
                _textExecutionProvider,
                _imageSize,
                _contextLength);
        }
    }

    private static void EnsureFileExists(string path, string description)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException($"The CLIP {description} file was not found at '{path}'.", path);
    }

    /// <summary>
    /// Builds a case-insensitive set of absolute candidate directories and returns the first one in
    /// the set's enumeration that contains both model files; otherwise it throws and lists every
    /// path it searched.
    /// </summary>
    private string ResolveModelsRoot()
    {
        HashSet<string> candidateRoots = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> searchSeeds = new(StringComparer.OrdinalIgnoreCase);
        string managedModelsRoot = _localAiManagementService.GetManagedClipRoot();

        // The path from AiContentDirectory.Resolve is added as a candidate directly and is not
        // used as a search seed.
        AddCandidate(candidateRoots, AiContentDirectory.Resolve("AiModels"));

        AddIfNotBlank(searchSeeds, AppContext.BaseDirectory);
        AddIfNotBlank(searchSeeds, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
        AddIfNotBlank(searchSeeds, managedModelsRoot);

        // For each seed it tries the seed's own AiModels and SytaRio.Services/AiModels subfolders
        // and the seed itself, then the same two subfolders in up to six directories walking up
        // toward the root.
        foreach (string seed in searchSeeds)
        {
            AddCandidate(candidateRoots, Path.Combine(seed, "AiModels"));
            AddCandidate(candidateRoots, Path.Combine(seed, "SytaRio.Services", "AiModels"));
            AddCandidate(candidateRoots, seed);

            DirectoryInfo? current = new(seed);
            // Depth 0 is the seed itself, and the set absorbs the duplicates this adds. For seed
            // a/b/c the walk tries a/b/c/AiModels, a/b/AiModels, a/AiModels and so on, and it
            // stops early at the filesystem root.
            for (int depth = 0; depth < 6 && current is not null; depth++, current = current.Parent)
            {
                AddCandidate(candidateRoots, Path.Combine(current.FullName, "AiModels"));
                AddCandidate(candidateRoots, Path.Combine(current.FullName, "SytaRio.Services", "AiModels"));
            }
        }

        foreach (string candidateRoot in candidateRoots)
        {
            if (!Directory.Exists(candidateRoot))
                continue;

            string visionPath = Path.Combine(candidateRoot, VisionModelFileName);
            string textPath = Path.Combine(candidateRoot, TextModelFileName);
            // Only the two model files decide a match; tokenizer files are checked later, so a
            // root with models but no tokenizer folder is still chosen and initialization then
            // fails on the tokenizer.
            if (File.Exists(visionPath) && File.Exists(textPath))
                return candidateRoot;
        }

        throw new DirectoryNotFoundException(
            "Unable to locate the CLIP model directory. Searched:\n" + string.Join("\n", candidateRoots));
    }

    /// <summary>
    /// Adds the path text unchanged; used for seeds and native directories, where no normalization
    /// is done.
    /// </summary>
    private static void AddIfNotBlank(ISet<string> target, string? path)
    {
        if (!string.IsNullOrWhiteSpace(path))
            target.Add(path);
    }

    /// <summary>
    /// Normalizes through Path.GetFullPath so that different spellings of one directory become one
    /// set entry; relative paths resolve against the current working directory.
    /// </summary>
    private static void AddCandidate(ISet<string> target, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        target.Add(Path.GetFullPath(path));
    }

    /// <summary>
    /// Offers the factory a set of directories that may hold the native ONNX Runtime libraries,
    /// starting with the managed runtime root, and only logs the outcome; finding no directory is
    /// not an error.
    /// </summary>
    private void ConfigureOnnxRuntimeNativeLibraries()
    {
        HashSet<string> candidateDirectories = new(StringComparer.OrdinalIgnoreCase);

        AddIfNotBlank(candidateDirectories, _localAiManagementService.GetManagedOnnxRuntimeRoot());
        AddIfNotBlank(candidateDirectories, AppContext.BaseDirectory);
        AddIfNotBlank(candidateDirectories, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
        // The win-x64 native subfolder under the app base directory is always offered as a
        // candidate, whether or not it exists.
        AddIfNotBlank(candidateDirectories, Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "native"));

        _logger.LogInformation(
            "Preparing ONNX Runtime native library configuration for CLIP. CandidateRoots={CandidateRoots}",
            candidateDirectories.Count == 0 ? "<none>" : string.Join(" | ", candidateDirectories));

        string? selectedDirectory = _onnxSessionFactory.EnsureNativeRuntime(candidateDirectories);
        if (string.IsNullOrWhiteSpace(selectedDirectory))
        {
            _logger.LogWarning(
                "CLIP did not find a custom ONNX Runtime native directory. Session creation will rely on default probing.");
            return;
        }

        _logger.LogInformation(
            "CLIP will use ONNX Runtime native directory {NativeDirectory}.",
            selectedDirectory);
    }

    /// <summary>
    /// Shared by both image overloads: pads the source to the model's square size, fills a pooled
    /// tensor and runs the vision session. The source image is left unchanged, and the padded copy
    /// is disposed when the method returns.
    /// </summary>
    private float[] EncodeLoadedImage(RasterImage<Rgb24> sourceImage, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        using RasterImage<Rgb24> inputImage = PrepareVisionInputImage(sourceImage);
        // ArrayPool may hand back a larger array, so the tensor covers only the first
        // _imageTensorElementCount floats; the buffer goes back to the pool in finally, after the
        // session run no longer needs it.
        float[] buffer = System.Buffers.ArrayPool<float>.Shared.Rent(_imageTensorElementCount);
        try
        {
            DenseTensor<float> tensor = new(buffer.AsMemory(0, _imageTensorElementCount), _visionTensorShape);
            PopulateImageTensor(inputImage, tensor);

            List<NamedOnnxValue> inputs =
            [
                NamedOnnxValue.CreateFromTensor(_visionInputName, tensor)
            ];

            using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results =
                _visionSession!.Run(inputs, [_visionOutputName]);
            ct.ThrowIfCancellationRequested();
            // The embedding is copied out of the session results before they and the pooled buffer
            // are released.
            return ExtractNormalizedEmbedding(results, _visionOutputName);
        }
        finally
        {
            System.Buffers.ArrayPool<float>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// The cache is checked twice: once synchronously so a hit costs no thread-pool work, and again
    /// inside the task in case another call filled the entry while this one was queued. Two misses
    /// running at the same time can both compute, and CacheImageEmbedding then replaces the earlier
    /// array with the later one.
    /// </summary>
    private Task<float[]> GetOrCreateImageEmbeddingAsync(string imagePath, CancellationToken ct)
    {
        string cacheKey = NormalizeImageCacheKey(imagePath);
        if (TryGetCachedImageEmbedding(cacheKey, out float[]? cachedEmbedding))
        {
            _logger.LogInformation(
                "CLIP image embedding cache hit for {ImagePath} using provider {Provider}.",
                cacheKey,
                _visionExecutionProvider);
            // The cached array itself is handed out, so every caller for that path shares one
            // instance.
            return Task.FromResult(cachedEmbedding!);
        }

        _logger.LogInformation(
            "CLIP image embedding cache miss for {ImagePath}; computing with provider {Provider}.",
            cacheKey,
            _visionExecutionProvider);

        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            if (TryGetCachedImageEmbedding(cacheKey, out float[]? filledEmbedding))
            {
                _logger.LogInformation(
                    "CLIP image embedding cache filled during wait for {ImagePath} using provider {Provider}.",
                    cacheKey,
                    _visionExecutionProvider);
                return filledEmbedding!;
            }

            using RasterImage<Rgb24> image = RasterImage.Load<Rgb24>(cacheKey);
            float[] embedding = EncodeLoadedImage(image, ct);
            CacheImageEmbedding(cacheKey, embedding);
            return embedding;
        }, ct);
    }

    /// <summary>
    /// A hit also marks the entry most recently used, so lookups as well as inserts protect an
    /// entry from eviction.
    /// </summary>
    private bool TryGetCachedImageEmbedding(string cacheKey, out float[]? embedding)
    {
        lock (_imageEmbeddingCacheLock)
        {
            if (!_imageEmbeddingCache.TryGetValue(cacheKey, out ImageEmbeddingCacheEntry? entry))
            {
                embedding = null;
                return false;
            }

            MoveImageEmbeddingCacheEntryToMostRecent(entry);
            embedding = entry.Embedding;
            return true;
        }
    }

    private void CacheImageEmbedding(string cacheKey, float[] embedding)
    {
        ArgumentNullException.ThrowIfNull(embedding);
        lock (_imageEmbeddingCacheLock)
        {
            // A key already present is updated in place. The accounting drops the old array and
            // adds the new one, and the entry moves to the most recent end without changing the
            // count, so no trim is needed.
            if (_imageEmbeddingCache.TryGetValue(cacheKey, out ImageEmbeddingCacheEntry? existing))
            {
                _imageEmbeddingPayload.Remove(existing.Embedding);
                _imageEmbeddingPayload.Add(embedding);
                existing.Embedding = embedding;
                MoveImageEmbeddingCacheEntryToMostRecent(existing);
                return;
            }

            // New keys go to the most recent end; only this branch can raise the count, so only
            // this branch trims.
            LinkedListNode<string> node = _imageEmbeddingLru.AddLast(cacheKey);
            _imageEmbeddingCache[cacheKey] = new ImageEmbeddingCacheEntry(embedding, node);
            _imageEmbeddingPayload.Add(embedding);
            TrimImageEmbeddingCacheIfNeeded();
        }
    }

    /// <summary>
    /// A LinkedList node removed here is not reused: the key is appended as a fresh node, and the
    /// entry keeps the new node. Callers must hold the cache lock.
    /// </summary>
    private void MoveImageEmbeddingCacheEntryToMostRecent(ImageEmbeddingCacheEntry entry)
    {
        _imageEmbeddingLru.Remove(entry.Node);
        entry.Node = _imageEmbeddingLru.AddLast(entry.Node.Value);
    }

    /// <summary>
    /// Evicts from the least recently used end until the count is at the limit; for example,
    /// inserting entry 2049 removes exactly one entry, the oldest. Called only while the cache lock
    /// is held.
    /// </summary>
    private void TrimImageEmbeddingCacheIfNeeded()
    {
        while (_imageEmbeddingCache.Count > MaxImageEmbeddingCacheEntries)
        {
            LinkedListNode<string>? first = _imageEmbeddingLru.First;
            if (first is null)
                return;

            _imageEmbeddingLru.RemoveFirst();
            if (_imageEmbeddingCache.Remove(first.Value, out ImageEmbeddingCacheEntry? removed))
                _imageEmbeddingPayload.Remove(removed.Embedding);
        }
    }

    private void ClearImageEmbeddingCache()
    {
        lock (_imageEmbeddingCacheLock)
        {
            _imageEmbeddingCache.Clear();
            _imageEmbeddingLru.Clear();
            _imageEmbeddingPayload.Clear();
        }
    }

    /// <summary>
    /// Relative paths resolve against the current working directory, so they share cache entries
    /// with their absolute form; with the case-insensitive dictionary, paths that differ only in
    /// letter case share one entry too.
    /// </summary>
    private static string NormalizeImageCacheKey(string imagePath)
        => Path.GetFullPath(imagePath);

    /// <summary>
    /// Returns a new image of _imageSize per side, resized in pad mode, centered, with black as the
    /// pad color; the caller owns and disposes it.
    /// </summary>
    private RasterImage<Rgb24> PrepareVisionInputImage(RasterImage<Rgb24> sourceImage)
    {
        return sourceImage.Clone(context =>
        {
            context.Resize(new ResizeOptions
            {
                Size = new Size(_imageSize, _imageSize),
                Mode = ResizeMode.Pad,
                Position = AnchorPositionMode.Center,
                Sampler = KnownResamplers.Lanczos3,
                PadColor = SytaRio.Services.Imaging.Color.Black
            });
        });
    }

    /// <summary>
    /// Reads the last two dimensions of an input of rank four or more. Example: [1, 3, 224, 224]
    /// gives 224, while [-1, 3, -1, -1], where dynamic sizes are not positive, or a non-square [1,
    /// 3, 256, 192] falls back to 224.
    /// </summary>
    private static int ResolveImageSize(InferenceSession session, string inputName)
    {
        if (!session.InputMetadata.TryGetValue(inputName, out NodeMetadata? nodeMetadata))
            return DefaultImageSize;

        if (nodeMetadata.Dimensions.Length >= 4)
        {
            int first = nodeMetadata.Dimensions[^2];
            int second = nodeMetadata.Dimensions[^1];

            if (first > 0 && second > 0 && first == second)
                return first;
        }

        return DefaultImageSize;
    }

    /// <summary>
    /// Takes the last dimension of the first input, in metadata order, that has rank two or more
    /// and a positive last size. Example: an input shaped [1, 77] gives 77, one shaped [-1, -1] is
    /// skipped, and if no input qualifies null is returned.
    /// </summary>
    private static int? ResolveContextLength(InferenceSession session)
    {
        foreach ((string _, NodeMetadata metadata) in session.InputMetadata)
        {
            if (metadata.Dimensions.Length >= 2)
            {
                int lastDimension = metadata.Dimensions[^1];
                if (lastDimension > 0)
                    return lastDimension;
            }
        }

        return null;
    }

    /// <summary>
    /// Classifies every text input once at initialization, passing each input's position and the
    /// total input count.
    /// </summary>
    private static TextInputBinding[] ResolveTextInputBindings(InferenceSession session)
    {
        TextInputBinding[] bindings = session.InputMetadata
            .Select((pair, index) => new TextInputBinding(
                pair.Key,
                pair.Value.ElementType,
                ClassifyBinding(pair.Key, index, session.InputMetadata.Count)))
            .ToArray();

        if (!bindings.Any(binding => binding.Kind is TextInputKind.InputIds))
            throw new InvalidOperationException("The CLIP text model does not expose an input_ids-compatible input.");

        return bindings;
    }

    /// <summary>
    /// Name rules are checked in order, so a name containing both input and id counts as token ids
    /// even if it also mentions mask. Example: input_ids gives InputIds, attention_mask gives
    /// AttentionMask, token_type_ids gives TokenTypeIds because it lacks input, and position_ids
    /// gives PositionIds.
    /// </summary>
    private static TextInputKind ClassifyBinding(string name, int index, int totalInputs)
    {
        if (name.Contains("input", StringComparison.OrdinalIgnoreCase) &&
            name.Contains("id", StringComparison.OrdinalIgnoreCase))
        {
            return TextInputKind.InputIds;
        }

        if (name.Contains("attention", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("mask", StringComparison.OrdinalIgnoreCase))
        {
            return TextInputKind.AttentionMask;
        }

        if (name.Contains("token_type", StringComparison.OrdinalIgnoreCase))
            return TextInputKind.TokenTypeIds;

        if (name.Contains("position", StringComparison.OrdinalIgnoreCase))
            return TextInputKind.PositionIds;

        // Names that match no rule fall back on position: the first is token ids, the second
        // attention mask, the third token types, and any later one token ids again.
        return index switch
        {
            0 => TextInputKind.InputIds,
            1 => TextInputKind.AttentionMask,
            2 => TextInputKind.TokenTypeIds,
            _ => TextInputKind.InputIds
        };
    }

    /// <summary>
    /// Builds one tensor per binding, in binding order, from the matching array of the encoded
    /// text; a kind without a case throws.
    /// </summary>
    private IReadOnlyCollection<NamedOnnxValue> CreateTextInputs(EncodedClipText encoded)
    {
        List<NamedOnnxValue> values = new(_textInputBindings.Length);
        foreach (TextInputBinding binding in _textInputBindings)
        {
            switch (binding.Kind)
            {
                case TextInputKind.InputIds:
                    values.Add(CreateTensorInput(binding, encoded.TokenIds));
                    break;
                case TextInputKind.AttentionMask:
                    values.Add(CreateTensorInput(binding, encoded.AttentionMask));
                    break;
                case TextInputKind.TokenTypeIds:
                    values.Add(CreateTensorInput(binding, encoded.TokenTypeIds));
                    break;
                case TextInputKind.PositionIds:
                    values.Add(CreateTensorInput(binding, encoded.PositionIds));
                    break;
                default:
                    throw new InvalidOperationException($"Unsupported text input kind '{binding.Kind}'.");
            }
        }

        return values;
    }

    /// <summary>
    /// Makes a [1, length] tensor of the model's declared element type. Long values are copied as
    /// is, int values use a checked cast that throws OverflowException when a value does not fit,
    /// and bool maps nonzero to true; any other type throws NotSupportedException.
    /// </summary>
    private static NamedOnnxValue CreateTensorInput(TextInputBinding binding, long[] values)
    {
        int[] dimensions = [1, values.Length];

        if (binding.ElementType == typeof(long))
        {
            DenseTensor<long> tensor = new(dimensions);
            for (int i = 0; i < values.Length; i++)
                tensor[0, i] = values[i];

            return NamedOnnxValue.CreateFromTensor(binding.Name, tensor);
        }

        if (binding.ElementType == typeof(int))
        {
            DenseTensor<int> tensor = new(dimensions);
            for (int i = 0; i < values.Length; i++)
                tensor[0, i] = checked((int)values[i]);

            return NamedOnnxValue.CreateFromTensor(binding.Name, tensor);
        }

        if (binding.ElementType == typeof(bool))
        {
            DenseTensor<bool> tensor = new(dimensions);
            for (int i = 0; i < values.Length; i++)
                tensor[0, i] = values[i] != 0;

            return NamedOnnxValue.CreateFromTensor(binding.Name, tensor);
        }

        throw new NotSupportedException(
            $"The CLIP text model input '{binding.Name}' uses unsupported element type '{binding.ElementType.FullName}'.");
    }

    /// <summary>
    /// Writes channel-first: plane 0 is red, 1 green and 2 blue, each value scaled to 0..1 and then
    /// normalized. Example: red 255 gives (1 - 0.48145466) / 0.26862954, about 1.930, and red 0
    /// gives about -1.792. Relies on the image being exactly _imageSize square so indices stay
    /// inside the tensor shape.
    /// </summary>
    private static void PopulateImageTensor(RasterImage<Rgb24> image, DenseTensor<float> tensor)
    {
        image.ProcessRows(accessor =>
        {
            for (int y = 0; y < accessor.Height; y++)
            {
                Span<Rgb24> row = accessor.GetRowSpan(y);
                for (int x = 0; x < accessor.Width; x++)
                {
                    Rgb24 pixel = row[x];
                    tensor[0, 0, y, x] = (pixel.R / 255f - ImageMean[0]) / ImageStd[0];
                    tensor[0, 1, y, x] = (pixel.G / 255f - ImageMean[1]) / ImageStd[1];
                    tensor[0, 2, y, x] = (pixel.B / 255f - ImageMean[2]) / ImageStd[2];
                }
            }
        });
    }

    /// <summary>
    /// Prefers the output with the requested name, compared ordinally, and otherwise falls back to
    /// the first output; the tensor is flattened into a new array before normalization.
    /// </summary>
    private static float[] ExtractNormalizedEmbedding(
        IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results,
        string outputName)
    {
        float[] embedding =
            (results.FirstOrDefault(result => string.Equals(result.Name, outputName, StringComparison.Ordinal))
             ?? results.FirstOrDefault()
             ?? throw new InvalidOperationException("The ONNX session did not produce any outputs.")).AsTensor<float>()
            .ToArray();

        NormalizeInPlace(embedding);
        return embedding;
    }

    /// <summary>
    /// Scales to unit length. Example: [3, 4] has a squared sum of 25, so the scale is 0.2 and the
    /// result is [0.6, 0.8]. An all-zero vector is left as it is.
    /// </summary>
    private static void NormalizeInPlace(float[] values)
    {
        double magnitude = 0d;
        foreach (float value in values)
            magnitude += value * value;

        if (magnitude <= 0d)
            return;

        float scale = 1f / (float)Math.Sqrt(magnitude);
        for (int i = 0; i < values.Length; i++)
            values[i] *= scale;
    }

    /// <summary>
    /// Pairs an input name with the element type from the model metadata and the role
    /// ClassifyBinding assigned to it.
    /// </summary>
    private sealed record TextInputBinding(string Name, Type ElementType, TextInputKind Kind);

    private enum TextInputKind
    {
        InputIds,
        AttentionMask,
        TokenTypeIds,
        PositionIds
    }

    /// <summary>
    /// Mutable so an update can swap the array and the LRU node in place without replacing the
    /// dictionary entry.
    /// </summary>
    private sealed class ImageEmbeddingCacheEntry
    {
        public ImageEmbeddingCacheEntry(float[] embedding, LinkedListNode<string> node)
        {
            Embedding = embedding;
            Node = node;
        }

        public float[] Embedding { get; set; }

        public LinkedListNode<string> Node { get; set; }
    }
}
