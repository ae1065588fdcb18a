/*
 * Init-only snapshot of a window's open flag, bounds and state; WindowState defaults to "normal",
 * and the screen offsets may be null.
 */
namespace SytaRio.Core.Models;

public sealed class WindowLayoutState
{
    public bool IsOpen { get; init; }
    public double Left { get; init; }
    public double Top { get; init; }
    public double Width { get; init; }
    public double Height { get; init; }
    public string WindowState { get; init; } = "normal";
    public double? ScreenLeft { get; init; }
    public double? ScreenTop { get; init; }
}
