/*
 * Gives a window edge resizing from its own pointer events: moving within the grip zone of an edge
 * sets a matching resize cursor, a left press there starts the platform resize drag, and leaving
 * the window resets the cursor. Attach creates an instance that the window's event handlers keep
 * alive. Resizing is offered only while the window is resizable and in the Normal state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace SytaRio.App.Avalonia.Views;

// Fenêtre sans décoration, la fonctionnalité est fournie par le client
// (ADR 021). Regroupée en classe pour que la fenêtre reste un composant
// sans état.
internal sealed class WindowChromeBehavior
{
    /// <summary>
    /// Thickness of the grip zone along each edge, in the window's layout units.
    /// </summary>
    private const double ResizeGripSize = 8;
    private readonly Window _window;

    private WindowChromeBehavior(Window window)
    {
        _window = window;
    }

    public static void Attach(Window window)
    {
        var behavior = new WindowChromeBehavior(window);
        behavior.Attach();
    }

    private void Attach()
    {
        _window.PointerMoved += Window_PointerMoved;
        _window.PointerPressed += Window_PointerPressed;
        _window.PointerExited += Window_PointerExited;
    }

    private void Window_PointerMoved(object? sender, PointerEventArgs e)
    {
        // When maximised, minimised or not resizable, clear any resize cursor left from an earlier
        // move.
        if (!CanResizeWindow())
        {
            _window.Cursor = null;
            return;
        }

        var edge = GetResizeEdge(e.GetPosition(_window));
        _window.Cursor = edge is null ? null : new Cursor(GetCursorType(edge.Value));
    }

    private void Window_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!CanResizeWindow() || !e.GetCurrentPoint(_window).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var edge = GetResizeEdge(e.GetPosition(_window));
        if (edge is null)
        {
            return;
        }

        _window.BeginResizeDrag(edge.Value, e);
        // Marking the press handled keeps it from reaching controls that lie under the grip zone.
        e.Handled = true;
    }

    private void Window_PointerExited(object? sender, PointerEventArgs e)
    {
        _window.Cursor = null;
    }

    private bool CanResizeWindow()
    {
        return _window.CanResize && _window.WindowState == WindowState.Normal;
    }

    private WindowEdge? GetResizeEdge(Point position)
    {
        var width = _window.Bounds.Width;
        var height = _window.Bounds.Height;
        // Bounds can be zero before the first layout; no edge is reported then.
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        // For an 800-wide window, x = 795 sets right, since 795 ≥ 792, and x = 8 still sets left.
        var left = position.X <= ResizeGripSize;
        var right = position.X >= width - ResizeGripSize;
        var top = position.Y <= ResizeGripSize;
        var bottom = position.Y >= height - ResizeGripSize;

        // Corners are tested before sides and top before bottom; in a window narrower than twice
        // the grip both left and right hold, and the left corner wins.
        return (left, right, top, bottom) switch
        {
            (true, _, true, _) => WindowEdge.NorthWest,
            (_, true, true, _) => WindowEdge.NorthEast,
            (true, _, _, true) => WindowEdge.SouthWest,
            (_, true, _, true) => WindowEdge.SouthEast,
            (_, _, true, _) => WindowEdge.North,
            (_, _, _, true) => WindowEdge.South,
            (true, _, _, _) => WindowEdge.West,
            (_, true, _, _) => WindowEdge.East,
            _ => null
        };
    }

    private static StandardCursorType GetCursorType(WindowEdge edge)
    {
        return edge switch
        {
            WindowEdge.North => StandardCursorType.SizeNorthSouth,
            WindowEdge.South => StandardCursorType.SizeNorthSouth,
            WindowEdge.East => StandardCursorType.SizeWestEast,
            WindowEdge.West => StandardCursorType.SizeWestEast,
            WindowEdge.NorthEast => StandardCursorType.TopRightCorner,
            WindowEdge.NorthWest => StandardCursorType.TopLeftCorner,
            WindowEdge.SouthEast => StandardCursorType.BottomRightCorner,
            WindowEdge.SouthWest => StandardCursorType.BottomLeftCorner,
            _ => StandardCursorType.Arrow
        };
    }
}
