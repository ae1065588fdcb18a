/*
 * Three astro frame choices; Auto, the zero member, is the default.
 */
namespace SytaRio.App.Avalonia.ViewModels;

public enum AstroFrameChoice
{
    Auto,
    Keep,
    Reject
}
