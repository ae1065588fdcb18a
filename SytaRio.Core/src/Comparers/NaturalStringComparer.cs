/*
 * Orders strings so that runs of digits compare by numeric value while other characters compare
 * one at a time, optionally ignoring case. Compare walks both strings in step and hands each pair
 * of digit runs to CompareNumericRuns, which moves both indices past the runs through its ref
 * parameters so the main loop resumes just after them.
 */
namespace SytaRio.Core.Comparers;

/// <summary>
/// Compares strings so that runs of digits are ordered by their numeric value ("img2" before "img10").
/// </summary>
public sealed class NaturalStringComparer : IComparer<string>
{
    private readonly bool _ignoreCase;

    /// <summary>Creates a comparer, by default ignoring the case of non-digit characters.</summary>
    public NaturalStringComparer(bool ignoreCase = true)
    {
        _ignoreCase = ignoreCase;
    }

    /// <summary>A shared case-insensitive instance.</summary>
    public static NaturalStringComparer OrdinalIgnoreCase { get; } = new(true);

    /// <inheritdoc />
    public int Compare(string? x, string? y)
    {
        // The same reference, including both null, is equal; after this, null sorts before any
        // string.
        if (ReferenceEquals(x, y))
        {
            return 0;
        }

        if (x is null)
        {
            return -1;
        }

        if (y is null)
        {
            return 1;
        }

        var indexX = 0;
        var indexY = 0;
        var lengthX = x.Length;
        var lengthY = y.Length;

        while (indexX < lengthX && indexY < lengthY)
        {
            var charX = x[indexX];
            var charY = y[indexY];

            if (IsDigit(charX) && IsDigit(charY))
            {
                // For "img2" against "img10", the runs "2" and "10" have 1 and 2 significant
                // digits, so the result is negative and "img2" sorts first.
                var numericResult = CompareNumericRuns(x, ref indexX, lengthX, y, ref indexY, lengthY);
                if (numericResult != 0)
                {
                    return numericResult;
                }
            }
            else
            {
                var charResult = CompareChar(charX, charY);
                if (charResult != 0)
                {
                    return charResult;
                }

                indexX++;
                indexY++;
            }
        }

        // Once either string runs out, the one with fewer characters left sorts first: "a" against
        // "ab" gives 0 - 1 = -1.
        return (lengthX - indexX) - (lengthY - indexY);
    }

    private int CompareChar(char cx, char cy)
    {
        if (_ignoreCase)
        {
            cx = char.ToUpperInvariant(cx);
            cy = char.ToUpperInvariant(cy);
        }

        return cx.CompareTo(cy);
    }

    private static int CompareNumericRuns(string x, ref int ix, int lenX, string y, ref int iy, int lenY)
    {
        var leadingZerosX = 0;
        var leadingZerosY = 0;

        while (ix < lenX && x[ix] == '0')
        {
            ix++;
            leadingZerosX++;
        }

        while (iy < lenY && y[iy] == '0')
        {
            iy++;
            leadingZerosY++;
        }

        var startX = ix;
        var startY = iy;

        while (ix < lenX && IsDigit(x[ix]))
        {
            ix++;
        }

        while (iy < lenY && IsDigit(y[iy]))
        {
            iy++;
        }

        var digitsX = ix - startX;
        var digitsY = iy - startY;

        // Leading zeros were skipped, so a longer run of significant digits is always the larger
        // number.
        if (digitsX != digitsY)
        {
            return digitsX - digitsY;
        }

        for (var offset = 0; offset < digitsX; offset++)
        {
            var difference = x[startX + offset] - y[startY + offset];
            if (difference != 0)
            {
                return difference;
            }
        }

        // Equal values are ordered by their count of leading zeros, so "01" against "1" gives 1 -
        // 0 = 1.
        return leadingZerosX - leadingZerosY;
    }

    /// <summary>
    /// Only ASCII 0-9 count, so other Unicode digits compare as ordinary characters.
    /// </summary>
    private static bool IsDigit(char c) => c >= '0' && c <= '9';
}
