using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SytaRio.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace SytaRio.Data;

/// <summary>
/// Directed duplicate filtering rules in user data. Excluded directories keep their participating images singular;
/// included directories punch descendant exception holes into that rule so matching duplicates remain actionable.
/// </summary>
public sealed class DuplicateImageResourceExclusions
{
    private readonly Rule[] rules;
    private readonly Lazy<Rule[]> canonicalRules;
    private readonly IStoragePathCanonicalizer? canonicalizer;
    private readonly bool hasExclusions;
    private readonly bool hasInclusions;

    // Windows paths are case-insensitive but may use / or \; ordinal comparison would store duplicate equivalent rules.
    private static readonly StringComparison Comparison = OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;
    private static readonly StringComparer Comparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;
    public DuplicateImageResourceExclusions(IEnumerable<string> paths, IStoragePathCanonicalizer? canonicalizer = null, IEnumerable<string>? includedPaths = null)
    {
        this.canonicalizer = canonicalizer;
        // Excluded rules come first, so index i in rules and canonicalRules refers to the same
        // rule.
        rules = CreateRules(paths, excluded: true)
            .Concat(CreateRules(includedPaths, excluded: false))
            .ToArray();
        hasExclusions = rules.Any(static rule => rule.Excluded);
        hasInclusions = rules.Any(static rule => !rule.Excluded);
        // Canonicalize only when a raw path misses.
        canonicalRules = new(() => rules
            .Select(rule => rule with { Path = Canonicalize(rule.Path, canonicalizer) })
            .ToArray());
    }

    public bool Contains(string path)
    {
        // No exclusions: skip the Path.GetFullPath work entirely for this hot, per-file query.
        if (!hasExclusions) return false;
        string? normalized = NormalizePath(path);
        return normalized is not null && ContainsNormalized(normalized);
    }

    /// <summary>
    /// Returns the resolved target so different names for one store compare as the same exclusion identity.
    /// </summary>
    public static string? GetCanonicalPath(string path)
    {
        string? normalized = NormalizePath(path);
        return normalized is null ? null : Canonicalize(normalized, canonicalizer: null);
    }

    internal bool ContainsNormalized(string path)
    {
        // No exclusions: skip rule matching and canonicalization entirely.
        if (!hasExclusions) return false;
        RuleMatch? rawMatch = ClosestRule(path, rules);
        // With no inclusion rules any raw match is final, since nothing can override it and the
        // canonical pass is skipped.
        if (!hasInclusions && rawMatch.HasValue) return true;
        // A raw miss or a raw match that an inclusion might override falls through here, so a rule
        // written under another name for the same store still applies.
        RuleMatch? canonicalMatch = ClosestRule(Canonicalize(path, canonicalizer), canonicalRules.Value);
        RuleMatch? closestMatch = Closer(rawMatch, canonicalMatch);
        // No matching rule at all means the file is not excluded.
        return closestMatch?.Excluded == true;
    }
    internal bool ExcludesSubtreeNormalized(string path)
    {
        if (!ContainsNormalized(path)) return false;
        if (!hasInclusions) return true;
        string canonicalPath = Canonicalize(path, canonicalizer);
        Rule[] canonicalRules = this.canonicalRules.Value;
        for (int index = 0; index < rules.Length; index++)
        {
            Rule rule = rules[index];
            // Skips an inclusion rule that lies outside the queried subtree, raw and canonical, or
            // that is itself still excluded; only an inclusion inside the subtree that takes
            // effect proves the subtree is not wholly excluded.
            if (rule.Excluded || !IsWithin(MatchPath(path), MatchPath(rule.Path))
                && !IsWithin(MatchPath(canonicalPath), MatchPath(canonicalRules[index].Path))
                || ContainsNormalized(rule.Path))
                continue;
            return false;
        }
        return true;
    }
    /// <summary>
    /// Invalid paths are dropped and duplicates under the platform comparison collapse; a null list
    /// gives no rules.
    /// </summary>
    private static IEnumerable<Rule> CreateRules(IEnumerable<string>? paths, bool excluded) => (paths ?? [])
        .Select(NormalizePath)
        .OfType<string>()
        .Distinct(Comparer)
        .Select(path => new Rule(path, excluded));
    private static RuleMatch? ClosestRule(string path, Rule[] rules)
    {
        ReadOnlySpan<char> value = MatchPath(path);
        RuleMatch? result = null;
        foreach (Rule rule in rules)
        {
            ReadOnlySpan<char> prefix = MatchPath(rule.Path);
            // Span slicing preserves ordinal separator semantics while avoiding substring allocations;
            // the closest matching rule wins.
            if (IsWithin(prefix, value))
                result = Closer(result, new RuleMatch(value.Length - prefix.Length, rule.Excluded));
        }
        return result;
    }
    /// <summary>
    /// On equal distance the excluded match wins, so one path listed as both excluded and included
    /// stays excluded.
    /// </summary>
    private static RuleMatch? Closer(RuleMatch? current, RuleMatch? candidate) => (candidate, current) switch
    {
        (null, _) => current,
        (_, null) => candidate,
        (RuleMatch value, RuleMatch known) => value.Distance < known.Distance
            || (value.Distance == known.Distance && value.Excluded) ? value : known
    };
    /// <summary>
    /// Trims trailing separators so a root such as "/" becomes empty and every absolute path counts
    /// as within it.
    /// </summary>
    private static ReadOnlySpan<char> MatchPath(string path) => path.AsSpan()
        .TrimEnd(Path.DirectorySeparatorChar);

    // Exact path match or directory-boundary child. Avoids the "z:\a" prefixing "z:\ab" trap of a naive StartsWith.
    private static bool IsWithin(ReadOnlySpan<char> prefix, ReadOnlySpan<char> candidate) =>
        candidate.Equals(prefix, Comparison)
        || (candidate.Length > prefix.Length && candidate[prefix.Length] == Path.DirectorySeparatorChar
            && candidate.StartsWith(prefix, Comparison));

    // Resolves a path to its canonical storage identity; failures other than OutOfMemoryException fall back to the raw path.
    private static string Canonicalize(string path, IStoragePathCanonicalizer? canonicalizer)
    {
        try
        {
            string? canonical = canonicalizer is null
                ? Connection.CatalogStoragePathResolver.CanonicalizeForKey(path)
                : canonicalizer.TryCanonicalize(path);
            // An unchanged result keeps the already normalized input; a null or unparseable result
            // falls back to the raw path.
            return canonical == path ? path : NormalizePath(canonical) ?? path;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return path;
        }
    }

    internal static string? NormalizePath(string? path)
    {
        // Null, empty or blank input yields null, and the caller treats it as no match or no rule.
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Turns / into the platform separator and drops a trailing one, so matching only needs to
        // check DirectorySeparatorChar.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)); }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException) { return null; }
    }
    private readonly record struct Rule(
        string Path,
        bool Excluded);
    private readonly record struct RuleMatch(
        int Distance,
        bool Excluded);
}
