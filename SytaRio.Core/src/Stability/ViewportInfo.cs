namespace SytaRio.Core.Stability;

/// <summary>
/// A visible index range [Start..End] inclusive.
/// </summary>
public readonly struct ViewportRange
{
    public int Start { get; }
    public int End { get; }
    /// <summary>
    /// Both ends are inclusive: Start 3 and End 5 give a Count of 3.
    /// </summary>
    public int Count => End - Start + 1;

    public ViewportRange(int start, int end)
    {
        // Only Start is clamped. When End is below Start, Count is zero or negative and Contains
        // is always false.
        Start = Math.Max(0, start);
        End = end;
    }

    public bool Contains(int index) => index >= Start && index <= End;
}

/// <summary>
/// Describes the current viewport and the near range.
/// </summary>
public readonly struct ViewportInfo
{
    public ViewportRange VisibleRange { get; }
    public ViewportRange NearRange { get; }
    public int TotalCount { get; }

    public ViewportInfo(ViewportRange visibleRange, ViewportRange nearRange, int totalCount)
    {
        VisibleRange = visibleRange;
        NearRange = nearRange;
        TotalCount = totalCount;
    }
}
