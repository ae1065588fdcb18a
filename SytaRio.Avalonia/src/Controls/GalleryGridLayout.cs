/*
 * Lays out gallery items in a uniform grid. For one shape (horizontal, start-justified, not
 * uniformly stretched, with finite positive item sizes and finite non-negative spacings) it
 * replaces the built-in virtualization with its own FixedRows state, which realizes only the rows
 * that cross the realization window. InitializeForContextCore picks the state. MeasureOverride
 * rebuilds the state when the shape has changed, then hands off to FixedRows or the base layout,
 * and ArrangeOverride places the cards kept by the last measure. Collection changes shift or
 * recycle the cached cards and then request a new measure, and both passes can report their
 * durations to a timing object and to watchdog marks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using Avalonia;
using Avalonia.Layout;
using SytaRio.App.Avalonia.Services;

namespace SytaRio.App.Avalonia.Controls;

/// <summary>A uniform grid whose measure pass realizes only the rows that intersect the realization window.</summary>
/// <remarks>
/// For the plain horizontal shape this layout keeps one fixed-size element per realized item in its own state;
/// every other configuration falls back to the built-in uniform grid layout.
/// </remarks>
public sealed class GalleryGridLayout : global::Avalonia.Layout.UniformGridLayout
{
    /// <summary>
    /// Returns the timing sink for the current load, or null to skip all timing and watchdog marks;
    /// it is read again at the start of every measure and arrange pass.
    /// </summary>
    internal Func<GalleryLayoutTiming?>? GetTiming { get; set; }
    /// <summary>
    /// Invoked after every arrange pass, for either state, once timing has been recorded.
    /// </summary>
    internal Action? Arranged { get; set; }

    /// <summary>Only the non-uniform-stretched, horizontal, start-justified shape can use the fixed-row measure.</summary>
    private bool HasFixedRows =>
        this.Orientation == Orientation.Horizontal
        && this.ItemsJustification == UniformGridLayoutItemsJustification.Start
        && this.ItemsStretch != UniformGridLayoutItemsStretch.Uniform
        && this.MinItemWidth > 0 && double.IsFinite(this.MinItemWidth)
        && this.MinItemHeight > 0 && double.IsFinite(this.MinItemHeight)
        && this.MinColumnSpacing >= 0 && double.IsFinite(this.MinColumnSpacing)
        && this.MinRowSpacing >= 0 && double.IsFinite(this.MinRowSpacing);

    /// <summary>
    /// Counts spacing only between columns: width 500, item width 110 and spacing 10 give (500 +
    /// 10) / (110 + 10) = 4.25, so 4 columns. The tiny epsilon keeps an exact fit such as width 470
    /// from flooring to 3 through rounding. An infinite width gives one column per item. The result
    /// is clamped to at least 1 (also for zero items) and to at most MaximumRowsOrColumns when that
    /// is positive.
    /// </summary>
    internal int GetColumnCount(double availableWidth, int itemCount) => (int)Math.Clamp(
        double.IsFinite(availableWidth)
            ? Math.Floor((availableWidth + this.MinColumnSpacing) / (this.MinItemWidth + this.MinColumnSpacing) + 1e-9)
            : itemCount,
        1d,
        this.MaximumRowsOrColumns > 0 ? this.MaximumRowsOrColumns : int.MaxValue);

    protected override void InitializeForContextCore(VirtualizingLayoutContext context)
    {
        // The shape chosen here is checked again on every measure, which rebuilds the state if the
        // properties have changed since.
        if (this.HasFixedRows)
        {
            context.LayoutState = new FixedRows();
            return;
        }

        base.InitializeForContextCore(context);
    }

    protected override void UninitializeForContextCore(VirtualizingLayoutContext context)
    {
        if (context.LayoutState is FixedRows layout)
        {
            // FixedRows requests its elements with auto-recycling suppressed, so it must hand each
            // one back itself.
            layout.Clear(context);
        }
        else
        {
            base.UninitializeForContextCore(context);
        }

        // Cleared for both states so the next initialize starts from nothing.
        context.LayoutState = null;
    }

    protected override void OnItemsChangedCore(VirtualizingLayoutContext context, object? source, NotifyCollectionChangedEventArgs args)
    {
        if (context.LayoutState is FixedRows layout)
        {
            // The cached index keys must be shifted before the next measure reads them; the base
            // layout never sees these changes.
            layout.ItemsChanged(context, args);
            this.InvalidateMeasure();
            return;
        }

        base.OnItemsChangedCore(context, source, args);
    }

    protected override Size MeasureOverride(VirtualizingLayoutContext context, Size availableSize)
    {
        var window = context.RealizationRect;
        // A mismatch means the shape properties changed after the state was created.
        if (this.HasFixedRows != context.LayoutState is FixedRows)
        {
            // The layout shape changed since the state was created; rebuild the state for the current shape.
            var cachedWindow = new Rect(window.X - context.LayoutOrigin.X, window.Y - context.LayoutOrigin.Y, window.Width, window.Height);
            this.UninitializeForContextCore(context);
            context.LayoutOrigin = default;
            this.InitializeForContextCore(context);
            window = cachedWindow;
        }

        var timing = this.GetTiming?.Invoke();
        // Start stays 0 and is never read when timing is off.
        var start = timing is null ? 0 : Stopwatch.GetTimestamp();
        if (timing is not null)
        {
            UiStallWatchdog.Mark("image grid measure started");
        }

        try
        {
            return context.LayoutState is FixedRows layout ? layout.Measure(this, context, availableSize, window) : base.MeasureOverride(context, availableSize);
        }
        finally
        {
            // Runs even when the measure throws, so a failed pass still counts and the watchdog
            // still gets the finish mark.
            if (timing is not null)
            {
                timing.RecordMeasure(Stopwatch.GetElapsedTime(start).TotalMilliseconds, window, context.RecommendedAnchorIndex);
                UiStallWatchdog.Mark("image grid measure finished");
            }
        }
    }

    protected override Size ArrangeOverride(VirtualizingLayoutContext context, Size finalSize)
    {
        var timing = this.GetTiming?.Invoke();
        var start = timing is null ? 0 : Stopwatch.GetTimestamp();
        if (timing is not null)
        {
            UiStallWatchdog.Mark("image grid arrange started");
        }

        Size arranged;
        try
        {
            if (context.LayoutState is FixedRows layout)
            {
                // Uses the columns, cell size and steps stored by the last measure, so measure
                // must have run first; the full final size is reported as used.
                layout.Arrange();
                arranged = finalSize;
            }
            else
            {
                arranged = base.ArrangeOverride(context, finalSize);
            }
        }
        finally
        {
            if (timing is not null)
            {
                timing.RecordArrange(Stopwatch.GetElapsedTime(start).TotalMilliseconds);
                UiStallWatchdog.Mark("image grid arrange finished");
            }
        }

        this.Arranged?.Invoke();
        return arranged;
    }

    /// <summary>
    /// Holds the realized elements keyed by item index, plus the grid geometry computed in Measure;
    /// Arrange and ItemsChanged depend on that geometry and on the keys staying in step with the
    /// item collection.
    /// </summary>
    private sealed class FixedRows
    {
        private Dictionary<int, Layoutable> cards = new();
        private int columns;
        private Size cell;
        private double columnStep;
        private double rowStep;

        public Size Measure(GalleryGridLayout layout, VirtualizingLayoutContext context, Size available, Rect window)
        {
            var itemCount = context.ItemCount;
            this.columns = layout.GetColumnCount(available.Width, itemCount);
            var width = layout.MinItemWidth;
            // Fill spreads the leftover width over the columns, never going below the minimum:
            // width 500, 4 columns and spacing 10 give (500 - 30) / 4 = 117.5.
            if (layout.ItemsStretch == UniformGridLayoutItemsStretch.Fill && double.IsFinite(available.Width))
            {
                width = Math.Max(width, (available.Width - ((this.columns - 1) * layout.MinColumnSpacing)) / this.columns);
            }
            this.cell = new(width, layout.MinItemHeight);
            this.columnStep = width + layout.MinColumnSpacing;
            this.rowStep = this.cell.Height + layout.MinRowSpacing;
            // Ceiling division, so 10 items in 4 columns give 1 + 9 / 4 = 3 rows. The extent
            // leaves out the trailing spacing after the last column and the last row.
            var rows = itemCount == 0 ? 0 : 1 + ((itemCount - 1) / this.columns);
            var extent = itemCount == 0 ? default : new Size(this.columns * this.columnStep - layout.MinColumnSpacing, rows * this.rowStep - layout.MinRowSpacing);
            var first = 0;
            var last = 0;
            // An empty window, or one outside the content, leaves first and last at 0, so every
            // cached card except the anchor is recycled.
            if (window.Width > 0 && window.Height > 0 && window.Intersects(new(extent)))
            {
                // With row step 130 and a window from y 200 to 500, firstRow is floor(1.54) = 1
                // and lastRow is ceiling(3.85) = 4, clamped to 3 rows. With 10 items in 4 columns
                // that gives first 4 and last min(10, 12) = 10, so indices 4 to 9. The long
                // products avoid overflow before the clamp.
                var firstRow = (int)Math.Clamp(Math.Floor(window.Y / this.rowStep), 0d, rows);
                var lastRow = (int)Math.Clamp(Math.Ceiling(window.Bottom / this.rowStep), 0d, rows);
                first = (int)Math.Min(itemCount, (long)firstRow * this.columns);
                last = (int)Math.Min(itemCount, (long)lastRow * this.columns);
            }

            // After a scroll jump the recommended anchor can be far outside the viewport. Keeping and measuring
            // that one element satisfies ItemsRepeater's contract without storing every item between the two.
            var anchor = context.RecommendedAnchorIndex;
            // Drops cards that fell out of range and are not the anchor; each dropped card is
            // handed back to the context because auto-recycling is off.
            foreach (var (index, card) in this.cards)
            {
                if ((index < first || index >= last) && index != anchor)
                {
                    this.cards.Remove(index);
                    context.RecycleElement(card);
                }
            }
            for (var index = first; index < last; index++)
            {
                this.MeasureCard(context, index);
            }
            // Measured here only when it is a valid index outside the visible range, since cards
            // inside the range were already measured above.
            if (anchor >= 0 && anchor < itemCount && (anchor < first || anchor >= last))
            {
                this.MeasureCard(context, anchor);
            }
            return extent;
        }

        /// <summary>
        /// Reuses the cached element for the index, or creates one with auto-recycling suppressed
        /// so that the context never recycles it behind this cache; every card is measured at the
        /// same fixed cell size.
        /// </summary>
        private void MeasureCard(VirtualizingLayoutContext context, int index)
        {
            if (!this.cards.TryGetValue(index, out var card))
            {
                card = context.GetOrCreateElementAt(index, ElementRealizationOptions.SuppressAutoRecycle);
                this.cards.Add(index, card);
            }
            card.Measure(this.cell);
        }

        public void Arrange()
        {
            foreach (var (index, card) in this.cards)
            {
                // The column is the index modulo the column count and the row is integer division:
                // index 9 with 4 columns lands at column 1, row 2.
                card.Arrange(new(new Point(index % this.columns * this.columnStep, index / this.columns * this.rowStep), this.cell));
            }
        }

        public void ItemsChanged(VirtualizingLayoutContext context, NotifyCollectionChangedEventArgs args)
        {
            if (this.cards.Count == 0)
            {
                return;
            }

            // Add reports its position in NewStartingIndex, while Remove and Replace report theirs
            // in OldStartingIndex.
            var index = args.Action == NotifyCollectionChangedAction.Add ? args.NewStartingIndex : args.OldStartingIndex;
            // An unknown position, a move or a reset cannot be mapped to index shifts, so every
            // card is recycled and the next measure realizes afresh.
            if (index < 0 || args.Action is NotifyCollectionChangedAction.Move or NotifyCollectionChangedAction.Reset)
            {
                this.Clear(context);
                return;
            }

            var oldCount = args.OldItems?.Count ?? 0;
            var newCount = args.NewItems?.Count ?? 0;
            // Items appended at the end move no existing positions.
            if (args.Action == NotifyCollectionChangedAction.Add && index == context.ItemCount - newCount)
            {
                return;
            }
            // Cards before the changed span keep their key, cards after it shift by newCount -
            // oldCount, and cards inside a removed or replaced span are recycled. For example,
            // removing 2 items at index 5 moves card 8 to key 6 and recycles cards 5 and 6.
            var updated = new Dictionary<int, Layoutable>(this.cards.Count);
            foreach (var (position, card) in this.cards)
            {
                if (position < index)
                {
                    updated.Add(position, card);
                }
                else if (position >= index + oldCount)
                {
                    updated.Add(position - oldCount + newCount, card);
                }
                else
                {
                    context.RecycleElement(card);
                }
            }
            this.cards = updated;
        }

        public void Clear(VirtualizingLayoutContext context)
        {
            foreach (var card in this.cards.Values)
            {
                context.RecycleElement(card);
            }
            this.cards.Clear();
        }
    }
}
