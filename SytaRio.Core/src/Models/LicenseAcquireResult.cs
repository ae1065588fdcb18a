namespace SytaRio.Core.Models;

/// <summary>Outcome of a trial request or a key activation.</summary>
public sealed record LicenseAcquireResult(bool Ok, string? Status, string? ErrorCode, string? ErrorMessage)
{
    public static LicenseAcquireResult Success(string? status) => new(true, status, null, null);

    public static LicenseAcquireResult Failure(string? errorCode, string? errorMessage) => new(false, null, errorCode, errorMessage);
}
