/*
 * Registers one shared session factory and exposes it under both the session-factory and
 * runtime-diagnostics interfaces.
 */
using SytaRio.AI.Abstractions;
using SytaRio.AI.OnnxCpu;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// DI registration for the CPU ONNX Runtime backend.
/// </summary>
public static class OnnxCpuServiceCollectionExtensions
{
    public static IServiceCollection AddSytaRioOnnxRuntime(this IServiceCollection services)
    {
        services.AddSingleton<CpuOnnxSessionFactory>();
        // Resolving through the concrete registration makes both interfaces return that same
        // singleton instead of separate instances.
        services.AddSingleton<IOnnxSessionFactory>(sp => sp.GetRequiredService<CpuOnnxSessionFactory>());
        services.AddSingleton<IOnnxRuntimeDiagnostics>(sp => sp.GetRequiredService<CpuOnnxSessionFactory>());

        return services;
    }
}
