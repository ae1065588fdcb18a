namespace SytaRio.Services.Licensing;

/// <summary>Single, typed error type for any SytaRio-LicSrv failure. Code is the server's error code.</summary>
public sealed class LicSrvApiException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Surfaced unchanged as LicenseAcquireResult.ErrorCode by the service.
    /// </summary>
    public string Code { get; } = code;
}
