/*
 * Checks NaturalStringComparer, which orders strings by the numeric value of their digit runs. It
 * covers a file-name sort, pairwise rules checked in both directions, and the case-sensitive
 * instance.
 */
using SytaRio.Core.Comparers;
using Xunit;

namespace SytaRio.Tests.Core;

public class NaturalStringComparerTests
{
    [Fact]
    public void Sorting_file_names_orders_numbered_files_by_their_number()
    {
        // img_2.jpg is lower case, so under OrdinalIgnoreCase only its number decides where it
        // lands among the upper-case names.
        var names = new List<string> { "IMG_10.jpg", "img_2.jpg", "IMG_1.jpg", "IMG_100.jpg", "IMG_20.jpg" };

        names.Sort(NaturalStringComparer.OrdinalIgnoreCase);

        Assert.Equal(new[] { "IMG_1.jpg", "img_2.jpg", "IMG_10.jpg", "IMG_20.jpg", "IMG_100.jpg" }, names);
    }

    [Theory]
    [InlineData("img2", "img10", -1)]                                      // digit runs compare by value
    [InlineData("a99999999999999999999999", "a100000000000000000000000", -1)] // longer than any integer type
    [InlineData("7", "07", -1)]                                            // equal values: less padding first
    [InlineData("photo", "PHOTO", 0)]                                      // case ignored by default
    [InlineData("a1", "a1b", -1)]                                          // shorter remainder first
    [InlineData(null, "a", -1)]                                            // null before every string
    [InlineData("a", null, 1)]
    [InlineData("1a", "a1", -1)]                                           // digit against letter: plain characters
    public void Compare_follows_the_natural_order_rules(string? x, string? y, int expectedSign)
    {
        // Only the sign is compared because Compare may return any magnitude, and swapping the
        // arguments must flip that sign, which catches a rule that is not symmetric.
        Assert.Equal(expectedSign, Math.Sign(NaturalStringComparer.OrdinalIgnoreCase.Compare(x, y)));
        Assert.Equal(-expectedSign, Math.Sign(NaturalStringComparer.OrdinalIgnoreCase.Compare(y, x)));
    }

    [Fact]
    public void Case_sensitive_comparer_tells_letters_of_different_case_apart()
    {
        // The same pair compares equal under OrdinalIgnoreCase, so a non-zero result here can come
        // only from case.
        Assert.NotEqual(0, new NaturalStringComparer(ignoreCase: false).Compare("photo", "PHOTO"));
    }
}
