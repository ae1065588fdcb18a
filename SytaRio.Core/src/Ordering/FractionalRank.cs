using System;
using System.Collections.Generic;

namespace SytaRio.Core.Ordering;

/// <summary>
/// Base-62 fractional ranks: string keys that sort ordinally and always leave room for a new key
/// between any two existing ones.
/// </summary>
public static class FractionalRank
{
    /// <summary>
    /// Digits are listed in ascending ordinal order, so ordinal string comparison matches the order
    /// of the digit sequences.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

    private static int DigitIndex(char c)
    {
        var index = Alphabet.IndexOf(c);
        if (index < 0)
        {
            throw new ArgumentException($"'{c}' is not a valid fractional-rank digit.");
        }

        return index;
    }

    /// <summary>
    /// Returns a rank strictly between <paramref name="lo"/> and <paramref name="hi"/>.
    /// </summary>
    /// <param name="lo">The lower bound rank (open start when <c>null</c> or empty).</param>
    /// <param name="hi">The upper bound rank (open end when <c>null</c> or empty).</param>
    /// <returns>The newly generated rank value.</returns>
    public static string Between(string? lo, string? hi)
    {
        // A null or empty bound is an open end. Equal or inverted bounds are rejected because no
        // key fits between them.
        if (!string.IsNullOrEmpty(lo) && !string.IsNullOrEmpty(hi) && string.CompareOrdinal(lo, hi) >= 0)
        {
            throw new ArgumentException($"Lower rank '{lo}' must be strictly less than upper rank '{hi}'.");
        }

        return Midpoint(lo ?? string.Empty, string.IsNullOrEmpty(hi) ? null : hi);
    }

    private static string Midpoint(string lo, string? hi)
    {
        if (hi is not null)
        {
            var shared = 0;
            // A missing lo digit counts as '0'. For lo "" and hi "05" the shared prefix is "0",
            // giving "02".
            while (shared < hi.Length && (shared < lo.Length ? lo[shared] : Alphabet[0]) == hi[shared])
            {
                shared++;
            }

            if (shared > 0)
            {
                var loSuffix = shared < lo.Length ? lo.Substring(shared) : string.Empty;
                return hi.Substring(0, shared) + Midpoint(loSuffix, hi.Substring(shared));
            }
        }

        var digitLo = lo.Length > 0 ? DigitIndex(lo[0]) : 0;
        // An open upper end acts as one past the last digit (62), so Between(null, null) returns
        // "V" (index 31).
        var digitHi = hi is not null ? DigitIndex(hi[0]) : Alphabet.Length;

        if (digitHi - digitLo > 1)
        {
            var mid = (digitLo + digitHi) / 2;
            return Alphabet[mid].ToString();
        }

        // Adjacent first digits: hi cut to its first digit is still above lo and, as a proper
        // prefix, below hi.
        if (hi is not null && hi.Length > 1)
        {
            return hi.Substring(0, 1);
        }

        var loSuffixRest = lo.Length > 1 ? lo.Substring(1) : string.Empty;
        // Keep lo's first digit and recurse with an open upper end. For example, Between("A", "B")
        // returns "AV".
        return Alphabet[digitLo] + Midpoint(loSuffixRest, null);
    }

    /// <summary>
    /// Distributes <paramref name="count"/> ranks strictly between <paramref name="lo"/> and <paramref name="hi"/>,
    /// in ascending order, by recursive bisection.
    /// </summary>
    public static IReadOnlyList<string> Between(string? lo, string? hi, int count)
    {
        if (count <= 0)
        {
            return Array.Empty<string>();
        }

        if (count == 1)
        {
            return new[] { Between(lo, hi) };
        }

        var mid = Between(lo, hi);
        // The middle key is placed first and the halves are filled around it. This keeps keys
        // short compared with chaining each key after the previous one.
        var leftCount = count / 2;
        var result = new List<string>(count);
        result.AddRange(Between(lo, mid, leftCount));
        result.Add(mid);
        result.AddRange(Between(mid, hi, count - leftCount - 1));
        return result;
    }
}
