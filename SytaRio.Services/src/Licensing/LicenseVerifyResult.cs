/*
 * Holds a license check's outcome: a success flag, an error code, and license details that may
 * come with either outcome.
 */
using SytaRio.Core.Models;

namespace SytaRio.Services.Licensing;

public sealed record LicenseVerifyResult(
    bool Ok,
    LicenseVerifyError Error,
    LicenseInfo? Info)
{
    /// <summary>
    /// Success always pairs Ok with LicenseVerifyError.None, so callers can test either one.
    /// </summary>
    public static LicenseVerifyResult Success(LicenseInfo info) => new(true, LicenseVerifyError.None, info);
    /// <summary>
    /// A failure may still carry license details, which default to null.
    /// </summary>
    public static LicenseVerifyResult Fail(LicenseVerifyError error, LicenseInfo? info = null) => new(false, error, info);
}
