namespace SytaRio.Services.Trial;

/// <summary>
/// Reports whether this installation is licensed.
/// </summary>
public interface ILicenseGate
{
   /// <summary>
   /// Takes no input, so the answer depends only on state the implementation reads.
   /// </summary>
   bool IsLicensed();
}
