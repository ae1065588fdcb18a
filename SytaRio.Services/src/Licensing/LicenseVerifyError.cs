namespace SytaRio.Services.Licensing;

/// <summary>
/// Why a license token was rejected.
/// </summary>
public enum LicenseVerifyError
{
   /// <summary>
   /// None is the zero value and so what an unset field holds. NoTrustedKeys matches
   /// ILicenseTokenVerifier.HasTrustedKeys being false.
   /// </summary>
   None,

   /// <summary>Not two dot-separated, unpadded-base64url segments.</summary>
   MalformedToken,

   /// <summary>Segment decoded, but its bytes are not in the one canonical encoding, or carry unknown fields.</summary>
   NonCanonicalPayload,

   /// <summary>Known envelope, but schema that does not authorise an SytaRio license.</summary>
   UnsupportedSchema,

   /// <summary>Names a key id that is not trusted.</summary>
   UnknownKeyId,

   /// <summary>
   /// Names a trusted key but the signature did not verify.
   /// </summary>
   BadSignature,

   /// <summary>No signature ever verified because no public key has been provisioned.</summary>
   NoTrustedKeys,
}
