namespace SytaRio.Services.Imaging.Metadata.Profiles.Icc;

/// <summary>
/// Each value packs the signature's four ASCII characters big-endian, so the file bytes in header
/// order compare directly against these members.
/// </summary>
public enum IccProfileClass : uint
{
   InputDevice = 0x73636E72, // 'scnr'
   DisplayDevice = 0x6D6E7472, // 'mntr'
   OutputDevice = 0x70727472, // 'prtr'
   DeviceLink = 0x6C696E6B, // 'link'
   ColorSpace = 0x73706163, // 'spac'
   Abstract = 0x61627374,   // 'abst'
   NamedColor = 0x6E6D636C, // 'nmcl'
}

/// <summary>
/// None, NotEmbedded and Independent are all zero and name a cleared bit, so test them by masking;
/// HasFlag with a zero member always returns true.
/// </summary>
[Flags]
public enum IccProfileFlag
{
   None = 0,
   Embedded = (int)(1u << 0),
   NotEmbedded = 0,
   NotIndependent = (int)(1u << 1),
   Independent = 0,
}

/// <summary>
/// The numbers are the ones stored in the profile header and in rendering-intent fields, so they
/// must not be renumbered.
/// </summary>
public enum IccRenderingIntent : uint
{
   Perceptual = 0,
   MediaRelativeColorimetric = 1,
   Saturation = 2,
   AbsoluteColorimetric = 3,
}

public enum IccTypeSignature : uint
{
   /// <summary>
   /// Zero is not a type signature, so it can only mean a tag type that was not recognised.
   /// </summary>
   Unknown = 0x0,
   Chromaticity = 0x6368726D, // 'chrm'
   ColorantOrder = 0x636C726F, // 'clro'
   ColorantTable = 0x636C7274, // 'clrt'
   Curve = 0x63757276, // 'curv'
   Data = 0x64617461, // 'data'
   DateTime = 0x6474696D, // 'dtim'
   Lut16 = 0x6D667432, // 'mft2'
   Lut8 = 0x6D667431, // 'mft1'
   LutAToB = 0x6D414220, // 'mAB '
   LutBToA = 0x6D424120, // 'mBA '
   Measurement = 0x6D656173, // 'meas'
   MultiLocalizedUnicode = 0x6D6C7563, // 'mluc'
   MultiProcessElements = 0x6D706574, // 'mpet'
   NamedColor2 = 0x6E636C32, // 'ncl2'
   ParametricCurve = 0x70617261, // 'para'
   ProfileSequenceDesc = 0x70736571, // 'pseq'
   ProfileSequenceIdentifier = 0x70736964, // 'psid'
   ResponseCurveSet16 = 0x72637332, // 'rcs2'
   S15Fixed16Array = 0x73663332, // 'sf32'
   Signature = 0x73696720, // 'sig '
   Text = 0x74657874, // 'text'
   U16Fixed16Array = 0x75663332, // 'uf32'
   UInt16Array = 0x75693136, // 'ui16'
   UInt32Array = 0x75693332, // 'ui32'
   UInt64Array = 0x75693634, // 'ui64'
   UInt8Array = 0x75693038, // 'ui08'
   ViewingConditions = 0x76696577, // 'view'
   Xyz = 0x58595A20, // 'XYZ '
   TextDescription = 0x64657363, // 'desc' (deprecated in v4)
   CrdInfo = 0x63726469, // 'crdi' (deprecated in v4)
   Screening = 0x7363726E, // 'scrn' (deprecated in v4)
   UcrBg = 0x62666420, // 'bfd ' (deprecated in v4)
   DeviceSettings = 0x64657673, // 'devs' (deprecated in v4)
   NamedColor = 0x6E636F6C, // 'ncol' (deprecated in v4)
}

/// <summary>
/// The zero members name the cleared state of each bit, as in IccProfileFlag.
/// </summary>
[Flags]
internal enum IccScreeningFlag
{
   None = 0,
   DefaultScreens = 1 << 0,
   NotDefaultScreens = 0,
   UnitLinesPerInch = 1 << 1,
   UnitLinesPerCm = 0,
}

/// <summary>
/// Codes are fixed numeric values from the measurement data rather than four-character signatures;
/// Unknown is zero.
/// </summary>
internal enum IccStandardIlluminant : uint
{
   Unknown = 0x0000,
   D50 = 0x0001,
   D65 = 0x0002,
   D93 = 0x0003,
   F2 = 0x0004,
   D55 = 0x0005,
   A = 0x0006,
   EquiPowerE = 0x0007,
   F8 = 0x0008,
}

internal enum IccStandardObserver : uint
{
   Unknown = 0x0000,
   Cie1931Observer = 0x0001,
   Cie1964Observer = 0x0002,
}
