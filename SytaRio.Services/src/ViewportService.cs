/*
 * Keeps the scroll offset, viewport size and item size of a grid, and computes which item indices
 * fall on screen. UpdateScrollPosition stores all five values and then refreshes the cached first
 * and last visible indices from them. GetViewportInfo works out the visible range and a wider
 * buffered range for a given item count, and can take per-call size overrides. The fields are
 * written with Interlocked.Exchange and read with Volatile.Read, which makes each 64-bit double
 * access atomic.
 */
using SytaRio.Core;

namespace SytaRio.Services;

/// <summary>
/// IViewportService 的实现。
/// 管理视口状态，计算可见范围，支持多列网格布局。
/// </summary>
public sealed class ViewportService : SytaRio.Core.Interfaces.IViewportService
{
    private double _scrollOffset;
    private double _viewportHeight;
    private double _viewportWidth;
    /// <summary>
    /// Item size defaults to 150 by 150 until the first update.
    /// </summary>
    private double _itemHeight = 150;
    private double _itemWidth = 150;
    private int _firstVisibleIndex;
    private int _lastVisibleIndex;

    private Action<int, SytaRio.Core.Stability.ViewportInfo>? _onViewportChanged;

    #region 公共属性

    public int FirstVisibleIndex => _firstVisibleIndex;
    public int LastVisibleIndex => _lastVisibleIndex;
    public double ScrollOffset => _scrollOffset;

    #endregion

    #region IViewportService 实现

    public event Action<int, SytaRio.Core.Stability.ViewportInfo>? ViewportChanged
    {
        add => _onViewportChanged += value;
        remove => _onViewportChanged -= value;
    }

    public void UpdateScrollPosition(double scrollOffset, double viewportHeight, double itemHeight, double viewportWidth, double itemWidth)
    {
        // Each field is swapped atomically, but the five writes do not form one unit. A concurrent
        // reader may see some old values and some new ones.
        System.Threading.Interlocked.Exchange(ref _scrollOffset, scrollOffset);
        System.Threading.Interlocked.Exchange(ref _viewportHeight, viewportHeight);
        System.Threading.Interlocked.Exchange(ref _viewportWidth, viewportWidth);
        System.Threading.Interlocked.Exchange(ref _itemHeight, itemHeight);
        System.Threading.Interlocked.Exchange(ref _itemWidth, itemWidth);
        RecalculateIndices();
    }

    /// <summary>
    /// For example, with width 500, item 150 by 150, height 600, offset 200 and 100 items: there
    /// are 3 columns and 34 rows. Visible rows are 1 to 5, giving indices 3 to 17. With nearBuffer
    /// 2, the near rows are 0 to 7, giving indices 0 to 23.
    /// </summary>
    public SytaRio.Core.Stability.ViewportInfo GetViewportInfo(
        int totalCount, int nearBuffer = 2,
        double? viewportHeightOverride = null,
        double? itemHeightOverride = null,
        double? viewportWidthOverride = null,
        double? itemWidthOverride = null)
    {
        var offset = System.Threading.Volatile.Read(in _scrollOffset);
        var viewportHeight = viewportHeightOverride ?? System.Threading.Volatile.Read(in _viewportHeight);
        var viewportWidth = viewportWidthOverride ?? System.Threading.Volatile.Read(in _viewportWidth);
        var itemHeight = itemHeightOverride ?? System.Threading.Volatile.Read(in _itemHeight);
        var itemWidth = itemWidthOverride ?? System.Threading.Volatile.Read(in _itemWidth);

        // A range of (0, -1) is empty and means there is nothing to show. It also keeps the
        // divisions below from dividing by zero.
        if (itemHeight <= 0 || itemWidth <= 0 || totalCount <= 0)
        {
            return new SytaRio.Core.Stability.ViewportInfo(
                new SytaRio.Core.Stability.ViewportRange(0, -1),
                new SytaRio.Core.Stability.ViewportRange(0, -1),
                totalCount);
        }

        if (viewportHeight <= 0)
        {
            // When the viewport height is unknown, a fixed 600 is assumed so that the ranges are
            // still produced.
            viewportHeight = 600;
        }

        if (viewportWidth <= 0)
        {
            // When the width is unknown, it is set to one item width, which gives a single column.
            viewportWidth = itemWidth;
        }

        var columnCount = Math.Max(1, (int)(viewportWidth / itemWidth));
        var totalRows = (int)Math.Ceiling((double)totalCount / columnCount);
        var firstVisibleRow = Math.Max(0, (int)(offset / itemHeight));
        var lastVisibleRow = Math.Min(totalRows - 1, (int)((offset + viewportHeight) / itemHeight));
        // Clamping to the last item keeps both ends inside the list when the offset points past
        // the end.
        var visibleFirstInfo = Math.Min(totalCount - 1, firstVisibleRow * columnCount);
        var visibleLastInfo = Math.Min(totalCount - 1, (lastVisibleRow + 1) * columnCount - 1);
        var nearFirstRow = Math.Max(0, firstVisibleRow - nearBuffer);
        var nearLastRow = Math.Min(totalRows - 1, lastVisibleRow + nearBuffer);
        var nearFirstInfo = nearFirstRow * columnCount;
        var nearLastInfo = Math.Min(totalCount - 1, (nearLastRow + 1) * columnCount - 1);

        return new SytaRio.Core.Stability.ViewportInfo(
            new SytaRio.Core.Stability.ViewportRange(visibleFirstInfo, visibleLastInfo),
            new SytaRio.Core.Stability.ViewportRange(nearFirstInfo, nearLastInfo),
            totalCount);
    }

    /// <summary>
    /// Unlike GetViewportInfo, this does not know the item count, so the last index may go past the
    /// list. A zero height gives 0 and 0 here, not the fallback of 600.
    /// </summary>
    private void RecalculateIndices()
    {
        var offset = System.Threading.Volatile.Read(in _scrollOffset);
        var viewportHeight = System.Threading.Volatile.Read(in _viewportHeight);
        var viewportWidth = System.Threading.Volatile.Read(in _viewportWidth);
        var itemHeight = System.Threading.Volatile.Read(in _itemHeight);
        var itemWidth = System.Threading.Volatile.Read(in _itemWidth);

        if (itemHeight <= 0 || itemWidth <= 0 || viewportHeight <= 0)
        {
            _firstVisibleIndex = 0;
            _lastVisibleIndex = 0;
            return;
        }

        if (viewportWidth <= 0)
        {
            viewportWidth = itemWidth;
        }

        var columnCount = Math.Max(1, (int)(viewportWidth / itemWidth));
        var firstVisibleRow = Math.Max(0, (int)(offset / itemHeight));
        // The Max keeps the last row from ever coming before the first row.
        var lastVisibleRow = Math.Max(firstVisibleRow, (int)((offset + viewportHeight) / itemHeight));

        _firstVisibleIndex = firstVisibleRow * columnCount;
        // The last index is the final column of the last visible row. With 3 columns and rows 1 to
        // 5, the indices are 3 to 17.
        _lastVisibleIndex = (lastVisibleRow + 1) * columnCount - 1;
    }

    #endregion
}
