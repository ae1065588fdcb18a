using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace SytaRio.Services.Licensing;

/// <summary>
/// Produces a stable device fingerprint for this installation.
/// </summary>
public interface IDeviceFingerprintProvider
{
   /// <summary>
   /// Behind an interface, so code that checks fingerprints can run against a substituted provider.
   /// </summary>
   DeviceFingerprint Get();
}
