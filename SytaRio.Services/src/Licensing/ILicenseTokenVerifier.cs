namespace SytaRio.Services.Licensing;

/// <summary>
/// Verifies a license token.
/// </summary>
public interface ILicenseTokenVerifier
{
   /// <summary>True when at least one trusted key is provisioned.</summary>
   bool HasTrustedKeys { get; }

   /// <summary>Verifies <paramref name="token"/>.</summary>
   LicenseVerifyResult Verify(string token);
}
