namespace LicSrv.Licensing.Core.Tokens;

/// <summary>
/// Built only through Success or Fail. A failure may still carry a payload, so test IsValid rather
/// than whether Payload is null.
/// </summary>
public sealed record LicenseVerificationResult
{
    public bool IsValid { get; }

    public Model.LicensePayload? Payload { get; }

    public LicenseVerificationError Error { get; }

    private LicenseVerificationResult(bool isValid, Model.LicensePayload? payload, LicenseVerificationError error)
    {
        IsValid = isValid;
        Payload = payload;
        Error = error;
    }

    public static LicenseVerificationResult Success(Model.LicensePayload payload) => new(true, payload, LicenseVerificationError.None);

    public static LicenseVerificationResult Fail(LicenseVerificationError error, Model.LicensePayload? payload = null) => new(false, payload, error);
}
