namespace SytaRio.Core.Constants;

/// <summary>
/// The upload status codes recorded for an image at a stock agency.
/// </summary>
public static class StockStatusCodes
{
    /// <summary>The image has not been uploaded.</summary>
    public const string NotUploaded = "not_uploaded";

    /// <summary>The image was uploaded and accepted.</summary>
    public const string UploadedAccepted = "uploaded_accepted";

    /// <summary>The image was uploaded but not accepted.</summary>
    public const string UploadedNotAccepted = "uploaded_not_accepted";

    /// <summary>
    /// Maps any stored value onto a known status code; anything unrecognised reads as not uploaded.
    /// </summary>
    public static string Normalize(string? statusCode) =>
        statusCode?.Trim().ToLowerInvariant() switch
        {
            UploadedAccepted => UploadedAccepted,
            UploadedNotAccepted => UploadedNotAccepted,
            _ => NotUploaded,
        };

    /// <summary>The user-facing text for a status code.</summary>
    public static string GetDisplayText(string? statusCode) =>
        Normalize(statusCode) switch
        {
            UploadedAccepted => "Uploaded, accepted",
            UploadedNotAccepted => "Uploaded, not accepted",
            _ => "Not uploaded",
        };
}
