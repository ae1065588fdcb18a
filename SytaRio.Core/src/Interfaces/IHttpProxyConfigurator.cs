using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Applies the host's proxy policy once before any network service can construct
/// an HTTP client. Implementations own immutable providers and must never mutate
/// ambient process or user proxy configuration.
/// </summary>
public interface IHttpProxyConfigurator
{
    /// <summary>
    /// Called once, before any network service builds an HTTP client; later calls cannot reach
    /// clients already built.
    /// </summary>
    void Apply(HttpProxySettings settings);
}
