namespace SytaRio.Services;

/// <summary>
/// The desktop build that holds a profile's data folder. Both builds share the folder layout, so
/// only one of them may run on a profile at a time.
/// </summary>
public enum SytaRioAppFlavor
{
    Avalonia,
    Wpf,
}
