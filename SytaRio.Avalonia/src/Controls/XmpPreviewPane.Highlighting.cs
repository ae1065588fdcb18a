/*
 * Splits text into alternating runs of word and non-word characters, counts Latin, Cyrillic and
 * other letters in each word run, and, when one script holds a strict majority of all letters,
 * flags every word run that contains a letter from another script. Analyze drives the pass:
 * Tokenize builds the runs, CreateToken counts their letters through GetScriptBucket, and
 * TokenContainsMinorityLetters decides each flag. Segments keep every run in input order, so
 * joining their texts reproduces the input. When nothing qualifies, the shared Empty instance is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Models;
using Microsoft.Extensions.DependencyInjection;
using SytaRio.Services;

namespace SytaRio.App.Avalonia.Controls;

internal sealed class MinorityScriptHighlightResult(
    IReadOnlyList<HighlightSegment> segments,
    ScriptBucket dominantScript,
    bool hasHighlighting)
{
    public IReadOnlyList<HighlightSegment> Segments { get; } = segments;

    public ScriptBucket DominantScript { get; } = dominantScript;

    public bool HasHighlighting { get; } = hasHighlighting;

    /// <summary>
    /// One shared instance with no segments, dominant script None and no highlighting, returned for
    /// every input that yields nothing to mark.
    /// </summary>
    public static MinorityScriptHighlightResult Empty { get; } = new([], ScriptBucket.None, false);
}

internal static class MinorityScriptTextAnalyzer
{
    public static MinorityScriptHighlightResult Analyze(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return MinorityScriptHighlightResult.Empty;
        }

        var tokens = Tokenize(text);
        if (tokens.Count == 0)
        {
            return MinorityScriptHighlightResult.Empty;
        }

        // Only these three buckets are totalled; word tokens never hold letters outside them.
        var totals = new Dictionary<ScriptBucket, int>
        {
            [ScriptBucket.Latin] = 0,
            [ScriptBucket.Cyrillic] = 0,
            [ScriptBucket.Other] = 0,
        };

        foreach (var token in tokens)
        {
            totals[ScriptBucket.Latin] += token.LatinLetters;
            totals[ScriptBucket.Cyrillic] += token.CyrillicLetters;
            totals[ScriptBucket.Other] += token.OtherLetters;
        }

        var total = totals[ScriptBucket.Latin] + totals[ScriptBucket.Cyrillic] + totals[ScriptBucket.Other];
        if (total == 0)
        {
            return MinorityScriptHighlightResult.Empty;
        }

        // Ties never reach highlighting: two or three equal leading counts each hold at most half
        // of the total, so the next check rejects them.
        var dominant = totals.OrderByDescending(pair => pair.Value).First();
        var minority = total - dominant.Value;
        // Requires a strict majority plus at least one minority letter. For 6 Latin and 3 Cyrillic
        // letters, 12 > 9 passes; for 5 and 5, 10 <= 10 returns Empty, as does single-script text
        // where minority is 0.
        if (dominant.Value == 0 || minority == 0 || dominant.Value * 2 <= total)
        {
            return MinorityScriptHighlightResult.Empty;
        }

        var segments = new List<HighlightSegment>(tokens.Count);
        var hasHighlighting = false;
        foreach (var token in tokens)
        {
            // One foreign letter is enough, so a mostly Latin word with a single Cyrillic
            // look-alike is flagged. Digit-only runs such as "42" have no letters and stay plain.
            var shouldHighlight = token.IsWord
                && token.TotalLetters > 0
                && TokenContainsMinorityLetters(token, dominant.Key);

            segments.Add(new HighlightSegment(token.Text, shouldHighlight));
            hasHighlighting |= shouldHighlight;
        }

        if (!hasHighlighting)
        {
            return MinorityScriptHighlightResult.Empty;
        }

        return new MinorityScriptHighlightResult(
            new ReadOnlyCollection<HighlightSegment>(segments),
            dominant.Key,
            true);
    }

    /// <summary>
    /// Unexpected dominant values such as None mark nothing.
    /// </summary>
    private static bool TokenContainsMinorityLetters(Token token, ScriptBucket dominantScript)
        => dominantScript switch
        {
            ScriptBucket.Latin => token.CyrillicLetters > 0 || token.OtherLetters > 0,
            ScriptBucket.Cyrillic => token.LatinLetters > 0 || token.OtherLetters > 0,
            ScriptBucket.Other => token.LatinLetters > 0 || token.CyrillicLetters > 0,
            _ => false,
        };

    private static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        if (string.IsNullOrEmpty(text))
        {
            return tokens;
        }

        var buffer = new StringBuilder();
        var bufferIsWord = IsWordCharacter(text[0]);

        foreach (var ch in text)
        {
            var isWord = IsWordCharacter(ch);
            // A run ends when the character class flips, so "ab, cd" becomes "ab", ", " and "cd".
            if (buffer.Length > 0 && isWord != bufferIsWord)
            {
                tokens.Add(CreateToken(buffer.ToString(), bufferIsWord));
                buffer.Clear();
            }

            buffer.Append(ch);
            bufferIsWord = isWord;
        }

        // Flushes the last run, which has no following class change to trigger it.
        if (buffer.Length > 0)
        {
            tokens.Add(CreateToken(buffer.ToString(), bufferIsWord));
        }

        return tokens;
    }

    private static Token CreateToken(string text, bool isWord)
    {
        if (!isWord)
        {
            // Separator runs carry zero counts, so they never affect the totals or get
            // highlighted.
            return new Token(text, false, 0, 0, 0);
        }

        var latin = 0;
        var cyrillic = 0;
        var other = 0;

        foreach (var ch in text)
        {
            // Digits and joiners such as apostrophes or hyphens belong to word runs but are not
            // counted.
            if (!char.IsLetter(ch))
            {
                continue;
            }

            switch (GetScriptBucket(ch))
            {
                case ScriptBucket.Latin:
                    latin++;
                    break;
                case ScriptBucket.Cyrillic:
                    cyrillic++;
                    break;
                case ScriptBucket.Other:
                    other++;
                    break;
            }
        }

        return new Token(text, true, latin, cyrillic, other);
    }

    private static bool IsWordCharacter(char ch)
        => char.IsLetterOrDigit(ch) || ch is '\'' or '’' or '-' or '_' or '/';

    /// <summary>
    /// Works per UTF-16 char. Greek, Arabic, CJK and every other script fall into Other. Letters
    /// outside the Basic Multilingual Plane arrive as surrogate halves, which char.IsLetter
    /// rejects, so they are never counted here.
    /// </summary>
    private static ScriptBucket GetScriptBucket(char ch)
    {
        // Basic Latin, Latin-1 letters, Latin Extended-A/B and Latin Extended Additional.
        if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '\u00C0' && ch <= '\u024F')
            || (ch >= '\u1E00' && ch <= '\u1EFF'))
        {
            return ScriptBucket.Latin;
        }

        // Cyrillic, Cyrillic Supplement and Cyrillic Extended-A/B/C.
        if ((ch >= '\u0400' && ch <= '\u052F') || (ch >= '\u1C80' && ch <= '\u1C8F')
            || (ch >= '\u2DE0' && ch <= '\u2DFF') || (ch >= '\uA640' && ch <= '\uA69F'))
        {
            return ScriptBucket.Cyrillic;
        }

        return ScriptBucket.Other;
    }

    /// <summary>
    /// Counts only letters; Text keeps the exact characters so segments can rebuild the input.
    /// </summary>
    private sealed record Token(string Text, bool IsWord, int LatinLetters, int CyrillicLetters, int OtherLetters)
    {
        public int TotalLetters => LatinLetters + CyrillicLetters + OtherLetters;
    }
}
