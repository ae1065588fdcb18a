using Avalonia;
using Avalonia.Controls;

namespace SytaRio.App.Avalonia.Controls;

/// <summary>
/// Gallery viewport panel. Reports itself as <see cref="IScrollAnchorProvider"/> and
/// returns <c>null</c> from <see cref="CurrentAnchor"/>, which disables the built-in
/// "scroll anchor" mechanism of the surrounding ScrollViewer.
/// </summary>
public sealed class GalleryViewportPanel : Grid, IScrollAnchorProvider
{
    /// <summary>
    /// Returning null gives the surrounding ScrollViewer no anchor element, so it never shifts the
    /// offset to keep a child in place when the gallery layout changes.
    /// </summary>
    Control IScrollAnchorProvider.CurrentAnchor => null!;

    void IScrollAnchorProvider.RegisterAnchorCandidate(Control element)
    {
        // no-op by design — this panel never tracks an anchor child
    }

    void IScrollAnchorProvider.UnregisterAnchorCandidate(Control element)
    {
        // no-op by design — this panel never tracks an anchor child
    }

}
