using LicSrv.Licensing.Core.Model;

namespace LicSrv.Licensing.Core.Tokens;

/// <summary>Outcome of verifying a token. <see cref="Payload"/> is populated whenever the
/// payload could be parsed, <b>even when verification failed</b>.</summary>
public sealed record LicenseVerificationResult
{
    /// <summary>
    /// Private, so only Success and Fail create instances. IsValid is true only with Error None and
    /// a non-null Payload.
    /// </summary>
    private LicenseVerificationResult(
        bool isValid,
        LicensePayload? payload,
        LicenseVerificationError error)
    {
        IsValid = isValid;
        Payload = payload;
        Error = error;
    }

    public bool IsValid { get; }

    public LicensePayload? Payload { get; }

    public LicenseVerificationError Error { get; }

    public static LicenseVerificationResult Success(LicensePayload payload)
        => new(true, payload, LicenseVerificationError.None);

    /// <summary>
    /// Payload stays null when failure happens before the payload could be parsed.
    /// </summary>
    public static LicenseVerificationResult Fail(LicenseVerificationError error, LicensePayload? payload = null)
        => new(false, payload, error);
}
