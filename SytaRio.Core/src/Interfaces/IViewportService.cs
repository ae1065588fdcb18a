using SytaRio.Core.Stability;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Tracks the scroll viewport of the thumbnail grid and works out which item indices are visible.
/// </summary>
public interface IViewportService
{
    event Action<int, ViewportInfo>? ViewportChanged;

    void UpdateScrollPosition(double scrollOffset, double viewportHeight, double itemHeight, double viewportWidth, double itemWidth);

    ViewportInfo GetViewportInfo(
        int totalCount, int nearBuffer = 2,
        double? viewportHeightOverride = null,
        double? itemHeightOverride = null,
        double? viewportWidthOverride = null,
        double? itemWidthOverride = null);
}
