/*
 * Checks FractionalRank.Between against ordinal string comparison. It covers single keys inside
 * open or closed bounds, two hundred inserts that keep shrinking the upper bound towards the same
 * lower one, a bulk call that returns fifty ascending keys, and bounds that must be refused.
 */
using SytaRio.Core.Ordering;
using Xunit;

namespace SytaRio.Tests.Core;

public class FractionalRankTests
{
    [Theory]
    [InlineData(null, null)]
    [InlineData(null, "05")]
    [InlineData("A", "B")]      // adjacent digits: a longer key is needed
    [InlineData("A", "AV")]     // upper bound extends the lower one
    [InlineData("zz", null)]    // open end after the last digit
    [InlineData("0", "01")]
    public void Between_returns_a_key_strictly_inside_the_bounds(string? lo, string? hi)
    {
        var rank = FractionalRank.Between(lo, hi);

        // A null bound is used by this data as an open end, so it gets no check.
        if (!string.IsNullOrEmpty(lo)) Assert.True(string.CompareOrdinal(lo, rank) < 0, $"{lo} < {rank}");
        if (!string.IsNullOrEmpty(hi)) Assert.True(string.CompareOrdinal(rank, hi) < 0, $"{rank} < {hi}");
    }

    [Fact]
    public void Repeated_insertion_at_the_same_place_keeps_finding_room()
    {
        // Inserting again and again just after the first item is the worst case for a fixed-width key.
        string lo = FractionalRank.Between(null, null), hi = FractionalRank.Between(lo, null);
        for (var i = 0; i < 200; i++)
        {
            var rank = FractionalRank.Between(lo, hi);
            Assert.True(string.CompareOrdinal(lo, rank) < 0 && string.CompareOrdinal(rank, hi) < 0);
            // Each new key becomes the upper bound, so the gap above lo narrows on every pass.
            hi = rank;
        }
    }

    [Fact]
    public void Bulk_ranks_are_ascending_distinct_and_inside_the_bounds()
    {
        var ranks = FractionalRank.Between("B", "C", 50);

        Assert.Equal(50, ranks.Count);
        Assert.True(string.CompareOrdinal("B", ranks[0]) < 0);
        Assert.True(string.CompareOrdinal(ranks[^1], "C") < 0);
        for (var i = 1; i < ranks.Count; i++)
        {
            Assert.True(string.CompareOrdinal(ranks[i - 1], ranks[i]) < 0, $"{ranks[i - 1]} < {ranks[i]}");
        }
    }

    [Theory]
    [InlineData("B", "B")]
    [InlineData("C", "B")]
    [InlineData("!", null)]
    public void Bounds_without_room_or_foreign_digits_are_refused(string lo, string? hi)
    {
        // Equal or reversed bounds leave no key between them, and "!" lies outside the key digits,
        // so each case must throw ArgumentException.
        Assert.Throws<ArgumentException>(() => FractionalRank.Between(lo, hi));
    }
}
