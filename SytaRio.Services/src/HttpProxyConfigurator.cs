/*
 * Acts as an IWebProxy whose answers follow the last settings passed to Apply, or defer to the
 * system default proxy while none are enabled. Every read and write of the shared fields goes
 * through one lock, so a request never sees a proxy URI from one Apply call paired with
 * credentials from another.
 */
using System.Net;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// A proxy that follows the configured HTTP proxy settings, falling back to the system default proxy when none is enabled.
/// </summary>
public sealed class HttpProxyConfigurator : IWebProxy, IHttpProxyConfigurator
{
    private readonly IWebProxy _systemDefault;

    private bool _enabled;
    private bool _bypassOnLocal = true;

    private Uri _proxyUri;

    private ICredentials _credentials;

    private readonly object _gate = new();

    /// <param name="systemDefault">The proxy used while no proxy is configured.</param>
    public HttpProxyConfigurator(IWebProxy systemDefault)
    {
        _systemDefault = systemDefault;
    }

    /// <inheritdoc />
    public void Apply(HttpProxySettings settings)
    {
        lock (_gate)
        {
            // Null or unusable settings disable the proxy; _bypassOnLocal keeps its last value but
            // is unused until re-enabled.
            if (settings is not null && settings.IsUsable && settings.TryGetUri(out var uri))
            {
                _enabled = true;
                _proxyUri = uri;
                _bypassOnLocal = settings.BypassOnLocal;
                // A blank username sends no credentials; a missing password becomes empty.
                _credentials = string.IsNullOrEmpty(settings.Username)
                    ? null
                    : new NetworkCredential(settings.Username, settings.Password ?? string.Empty);
            }
            else
            {
                _enabled = false;
                _proxyUri = null;
                _credentials = null;
            }
        }
    }

    /// <inheritdoc />
    public ICredentials Credentials
    {
        get
        {
            lock (_gate)
            {
                // A value stored through the setter is returned only while enabled, and the next
                // Apply replaces it.
                return _enabled ? _credentials : _systemDefault?.Credentials;
            }
        }
        set
        {
            lock (_gate)
            {
                _credentials = value;
            }
        }
    }

    /// <inheritdoc />
    public Uri GetProxy(Uri destination)
    {
        lock (_gate)
        {
            if (!_enabled)
                return _systemDefault?.GetProxy(destination);

            // Returning the destination itself tells the caller to connect directly.
            return IsBypassedUnlocked(destination) ? destination : _proxyUri;
        }
    }

    /// <inheritdoc />
    public bool IsBypassed(Uri host)
    {
        lock (_gate)
        {
            if (!_enabled)
                return _systemDefault?.IsBypassed(host) ?? true;

            return IsBypassedUnlocked(host);
        }
    }

    /// <summary>
    /// The caller must already hold _gate.
    /// </summary>
    private bool IsBypassedUnlocked(Uri host)
    {
        return _bypassOnLocal && (host.IsLoopback || IsLocalHost(host));
    }

    private static bool IsLocalHost(Uri host)
    {
        // Single-label names such as "printer" count as local; "example.com" does not.
        return !host.Host.Contains('.') && !host.Host.Contains(':');
    }
}
