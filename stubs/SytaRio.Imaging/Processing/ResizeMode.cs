namespace SytaRio.Services.Imaging.Processing;

/// <summary>
/// Crop is the zero value, so an unset resize mode crops.
/// </summary>
public enum ResizeMode
{
   Crop,
   
   Pad,

   BoxPad,

   Max,

   Min,
   
   Stretch,

   Manual
}
