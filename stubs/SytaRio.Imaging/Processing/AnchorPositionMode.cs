namespace SytaRio.Services.Imaging.Processing;

/// <summary>
/// Center is the zero value, so an unset anchor means Center.
/// </summary>
public enum AnchorPositionMode
{
   Center,
   Top,
   Bottom,
   Left,
   Right,
   TopLeft,
   TopRight,
   BottomRight,
   BottomLeft
}
