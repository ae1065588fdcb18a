using System;
using System.Collections.Generic;

namespace SytaRio.Services.Metadata.Tiff;

/// <summary>
/// Builder carrying the set/remove mutations for a structural patch, keyed by the
/// target IFD directory path.
/// </summary>
public sealed class TiffPatchPlan
{
    /// <summary>
    /// Ordinal comparison makes directory paths that differ only in case separate keys.
    /// </summary>
    public Dictionary<string, List<TiffTagWrite>> Sets { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, HashSet<ushort>> Removes { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Directory keys can stay behind with empty collections after Set and Remove cancel each
    /// other, so this checks counts rather than key presence.
    /// </summary>
    public bool IsEmpty
    {
        get
        {
            foreach (var set in Sets.Values) if (set.Count > 0) return false;
            foreach (var rem in Removes.Values) if (rem.Count > 0) return false;
            return true;
        }
    }

    /// <summary>Set or replace a tag on <paramref name="directory"/>. Any prior set or remove for the same tag is overridden.</summary>
    public void Set(string directory, TiffTagWrite write)
    {
        if (!Sets.TryGetValue(directory, out var list))
            Sets[directory] = list = new List<TiffTagWrite>();
        // Replace existing set for this tag, if any.
        list.RemoveAll(w => w.Tag == write.Tag);
        // Each list holds at most one write per tag, and the latest Set goes last.
        list.Add(write);
        // Overriding a prior remove with a set: drop the remove.
        if (Removes.TryGetValue(directory, out var removes))
            removes.Remove(write.Tag);
    }

    /// <summary>Remove a tag on <paramref name="directory"/>. Any prior set for the same tag is dropped.</summary>
    public void Remove(string directory, ushort tag)
    {
        if (!Removes.TryGetValue(directory, out var removes))
            Removes[directory] = removes = new HashSet<ushort>();
        removes.Add(tag);
        if (Sets.TryGetValue(directory, out var sets))
            sets.RemoveAll(w => w.Tag == tag);
    }
}

/// <summary>
/// Result of a structural patch. <see cref="LengthBefore"/> and <see cref="LengthAfter"/> give
/// the length of the data before and after the patch.
/// </summary>
public sealed record TiffPatchResult(
    long LengthBefore,
    long LengthAfter,
    IReadOnlyList<string> DirectoriesRebuilt)
{
    /// <summary>
    /// This is negative when the patch shrinks the data. For example, 1000 bytes before and 1200
    /// after gives 200.
    /// </summary>
    public long BytesAppended => LengthAfter - LengthBefore;
}
