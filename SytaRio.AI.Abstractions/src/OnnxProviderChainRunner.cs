using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;

namespace SytaRio.AI.Abstractions;

/// <summary>The outcome of one attempted execution provider.</summary>
/// <param name="Provider">The kind of provider probed.</param>
/// <param name="Succeeded">True when this provider produced a session.</param>
/// <param name="FailureReason">Why an attempted provider failed to initialize.</param>
public sealed record OnnxProviderAttempt(
  OnnxExecutionProviderKind Provider,
  bool Succeeded,
  string? FailureReason);

/// <summary>
/// One link of the execution-provider chain: a provider and the step that binds it to the session
/// options.
/// </summary>
/// <param name="Kind">The provider this step binds.</param>
/// <param name="Configure">
/// Appends this step's execution provider to the session options. Throws
/// when the native library the provider needs cannot be loaded, which is what sends the runner to
/// the next element of the chain.
/// </param>
public sealed record OnnxProviderStep(
  OnnxExecutionProviderKind Kind,
  Action<SessionOptions> Configure);

/// <summary>
/// Runs the ordered execution-provider chain for one model: the shared core of the ONNX plugins.
/// </summary>
public static class OnnxProviderChainRunner
{
  /// <summary>
  /// Filters <paramref name="chain"/> for the caller's acceleration preference, then binds the
  /// first element that initializes successfully and wraps its session.
  /// </summary>
  /// <param name="modelPath">Path to the model file the session loads.</param>
  /// <param name="deviceRequest">The caller's acceleration preference.</param>
  /// <param name="chain">The full chain, in attempt order.</param>
  /// <param name="nativeDirectory">Recorded on the result as <see cref="OnnxSessionCreationResult.NativeDirectory"/>.</param>
  /// <param name="logger">Receives one line per attempted provider.</param>
  /// <param name="ct">Cancels the run between attempts.</param>
  /// <returns>
  /// The session together with the recorded provider attempts. Initialization failures of all but
  /// the last selected element move on to the next element; a failure of the last one escapes.
  /// </returns>
  /// <exception cref="ArgumentException"><paramref name="modelPath"/> is null, empty, or white space.</exception>
  /// <exception cref="ArgumentNullException"><paramref name="deviceRequest"/> or <paramref name="chain"/> is null.</exception>
  /// <exception cref="FileNotFoundException">The model file does not exist.</exception>
  /// <exception cref="InvalidOperationException">
  /// The chain has no element for the requested preference on this platform.
  /// </exception>
  /// <exception cref="OperationCanceledException"><paramref name="ct"/> was canceled.</exception>
  public static OnnxSessionCreationResult Run(
    string modelPath,
    OnnxDeviceRequest deviceRequest,
    IReadOnlyList<OnnxProviderStep> chain,
    string? nativeDirectory,
    ILogger logger,
    CancellationToken ct)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(modelPath);
    ArgumentNullException.ThrowIfNull(deviceRequest);
    ArgumentNullException.ThrowIfNull(chain);
    ct.ThrowIfCancellationRequested();

    // A missing model is reported here as FileNotFoundException. Otherwise the ONNX Runtime error
    // from session construction could pass the failure filter below and walk the whole chain.
    if (!File.Exists(modelPath))
    {
      throw new FileNotFoundException($"The ONNX model file was not found: '{modelPath}'.", modelPath);
    }

    // Gpu keeps every non-CPU step, Cpu keeps only CPU steps, and any other preference keeps the
    // full chain. Attempt order is preserved in every case.
    IReadOnlyList<OnnxProviderStep> steps = SelectSteps(chain, deviceRequest.Preference);
    if (steps.Count == 0)
    {
      throw new InvalidOperationException(
        $"No execution provider is available for the requested preference '{deviceRequest.Preference}' on this platform.");
    }

    List<OnnxProviderAttempt> attempts = [];
    // Cancellation is checked only between attempts; a session construction already under way is
    // not interrupted.
    for (int index = 0; index < steps.Count; index++)
    {
      ct.ThrowIfCancellationRequested();

      OnnxProviderStep step = steps[index];
      // The last selected step has no fallback, so its exception escapes unwrapped and is not
      // recorded in the attempts.
      bool isLast = index == steps.Count - 1;

      // Each attempt gets new options, because a provider appended by a failed Configure would
      // otherwise carry into the next attempt.
      SessionOptions options = new()
      {
        ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
        GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
        EnableMemoryPattern = true,
        EnableCpuMemArena = true,
        LogId = "visual-intelligence-" + step.Kind.ToString().ToLowerInvariant(),
      };

      try
      {
        step.Configure(options);
        // A throw here is filtered like a Configure failure, so a provider that binds but cannot
        // build the session also moves on to the next step.
        InferenceSession session = new(modelPath, options);

        attempts.Add(new OnnxProviderAttempt(step.Kind, Succeeded: true, FailureReason: null));
        logger.LogInformation(
          "Created ONNX session with {Provider} provider. ModelPath={ModelPath} NativeDirectory={NativeDirectory} Attempts={Attempts}",
          step.Kind.ToDisplayName(),
          modelPath,
          nativeDirectory ?? "<default>",
          DescribeAttempts(attempts));
        // CoreML is accelerated but is not reported as a GPU; only CUDA and DirectML are.
        return new OnnxSessionCreationResult(
          session,
          step.Kind.ToDisplayName(),
          step.Kind.ReportsAsGpu(),
          nativeDirectory,
          attempts);
      }
      catch (Exception ex) when (!isLast && IsProviderInitializationFailure(ex))
      {
        // Only failures that IsProviderInitializationFailure accepts reach this point. Any other
        // exception, such as an ArgumentException from Configure, escapes at once even when steps
        // remain.
        attempts.Add(new OnnxProviderAttempt(step.Kind, Succeeded: false, FailureReason: ex.Message));
        logger.LogWarning(
          ex,
          "{Provider} provider initialization failed for {ModelPath}. Trying the next provider.",
          step.Kind.ToDisplayName(),
          modelPath);
      }
      finally
      {
        // This also runs on the successful return, so every attempt releases its own options.
        options.Dispose();
      }
    }

    // Unreachable: the last step either returns a session or lets its exception escape.
    throw new InvalidOperationException("No execution provider produced a session.");
  }

  /// <summary>
  /// The chain elements the caller's acceleration preference allows, in attempt order.
  /// </summary>
  internal static IReadOnlyList<OnnxProviderStep> SelectSteps(
    IReadOnlyList<OnnxProviderStep> chain,
    OnnxAccelerationPreference preference) => preference switch
    {
      OnnxAccelerationPreference.Gpu => [.. chain.Where(step => step.Kind.IsAccelerated())],
      OnnxAccelerationPreference.Cpu => [.. chain.Where(step => step.Kind == OnnxExecutionProviderKind.Cpu)],
      _ => chain,
    };

  /// <summary>
  /// For example, this gives "CUDA:failed -&gt; DirectML:ok".
  /// </summary>
  private static string DescribeAttempts(IReadOnlyList<OnnxProviderAttempt> attempts) =>
    string.Join(" -> ", attempts.Select(a => $"{a.Provider.ToDisplayName()}:{(a.Succeeded ? "ok" : "failed")}"));

  /// <summary>
  /// Native load and binding errors and ONNX Runtime errors count as provider failures. A wrapper
  /// whose inner exception chain contains one of these also counts.
  /// </summary>
  private static bool IsProviderInitializationFailure(Exception ex)
  {
    if (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or FileLoadException)
    {
      return true;
    }

    if (ex is OnnxRuntimeException or TypeInitializationException)
    {
      return true;
    }

    return ex.InnerException is not null && IsProviderInitializationFailure(ex.InnerException);
  }
}
