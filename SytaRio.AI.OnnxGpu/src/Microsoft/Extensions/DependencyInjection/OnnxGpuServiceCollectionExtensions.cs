using SytaRio.AI.Abstractions;
using SytaRio.AI.OnnxGpu;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>DI registration extensions for the SytaRio GPU ONNX Runtime package.</summary>
public static class OnnxGpuServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="IOnnxSessionFactory"/> (GPU variant) and
    /// <see cref="IOnnxRuntimeDiagnostics"/> as singletons.
    /// </summary>
    public static IServiceCollection AddSytaRioOnnxRuntime(this IServiceCollection services)
    {
        // Registering the concrete type once and forwarding both interfaces to it means they
        // resolve to the same instance, so the native directory is resolved only once.
        services.AddSingleton<GpuOnnxSessionFactory>();
        services.AddSingleton<IOnnxSessionFactory>(sp => sp.GetRequiredService<GpuOnnxSessionFactory>());
        services.AddSingleton<IOnnxRuntimeDiagnostics>(sp => sp.GetRequiredService<GpuOnnxSessionFactory>());
        return services;
    }
}
