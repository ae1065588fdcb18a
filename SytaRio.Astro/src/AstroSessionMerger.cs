using System;
using System.Collections.Generic;
using System.Linq;
using SytaRio.Core.Models;

namespace SytaRio.Astro;

/// <summary>
/// Gathers sessions that were merged into one night.
///
/// Each <see cref="AstroSessionMerge"/> naming at least two member sessions claims those
/// sessions; a session claimed by more than one merge belongs to the first. The sessions
/// are shown as they are, and right after the last member of each merge whose members
/// appear at least twice, a session holding all of their frames is added under the
/// merge's key. Frames are not moved between sessions, only gathered into that one.
/// </summary>
public static class AstroSessionMerger
{
    /// <summary>The sessions as they are shown, with each merged night added as a single session.</summary>
    public static IReadOnlyList<AstroFrameGroup> Apply(
        IReadOnlyList<AstroFrameGroup> groups,
        IReadOnlyList<AstroSessionMerge> merges)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(merges);
        if (merges.Count == 0 || groups.Count == 0)
        {
            return groups;
        }

        // Session keys are compared ordinally, so keys differing only in case are different
        // sessions.
        Dictionary<string, AstroSessionMerge> claimed = new(StringComparer.Ordinal);
        foreach (AstroSessionMerge merge in merges)
        {
            // A merge naming fewer than two members claims nothing.
            if (merge.MemberKeys.Count >= 2)
            {
                foreach (string key in merge.MemberKeys)
                {
                    // TryAdd keeps the earliest claim, so a session named by two merges belongs to
                    // the first.
                    claimed.TryAdd(key, merge);
                }
            }
        }

        if (claimed.Count == 0)
        {
            return groups;
        }

        Dictionary<string, List<AstroFrameGroup>> byNight = new(StringComparer.Ordinal);
        Dictionary<string, int> leaderAt = new(StringComparer.Ordinal);
        for (int i = 0; i < groups.Count; i++)
        {
            if (claimed.TryGetValue(groups[i].SessionKey, out AstroSessionMerge? merge))
            {
                if (!byNight.TryGetValue(merge.MergedKey, out List<AstroFrameGroup>? runs))
                {
                    runs = [];
                    byNight[merge.MergedKey] = runs;
                }

                runs.Add(groups[i]);
                // Overwritten on each hit, this ends as the index of the night's last member
                // shown, where the merged session is placed.
                leaderAt[merge.MergedKey] = i;
            }
        }

        List<AstroFrameGroup> shown = new(groups.Count + byNight.Count);
        for (int i = 0; i < groups.Count; i++)
        {
            shown.Add(groups[i]);
            foreach ((string night, List<AstroFrameGroup> runs) in byNight)
            {
                // A night with only one member present adds nothing; that member shows alone.
                if (leaderAt[night] != i || runs.Count < 2)
                {
                    continue;
                }

                // The night's frames in the order they were observed, undated frames
                // last, ties by path.
                List<AstroFrameDescriptor> frames = runs.SelectMany(m => m.Frames)
                    .OrderBy(f => f.Observed ?? DateTime.MaxValue)
                    .ThenBy(f => f.RelativePath, StringComparer.Ordinal)
                    .ToList();
                // The members stay shown above; this session shares their frames under the merge
                // key.
                shown.Add(new AstroFrameGroup(night, AstroSessionGroupingSource.Monitored, frames));
            }
        }

        return shown;
    }
}
