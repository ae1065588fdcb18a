/*
 * Lists the reasons a license token can fail verification; None = 0 means success.
 */
namespace LicSrv.Licensing.Core.Tokens;

public enum LicenseVerificationError
{
    None = 0,
    MalformedToken = 1,
    NonCanonicalPayload = 2,
    UnknownKeyId = 3,
    BadSignature = 4,
    UnsupportedSchema = 5
}
