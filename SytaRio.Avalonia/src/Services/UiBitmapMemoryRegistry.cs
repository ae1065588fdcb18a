/*
 * Tracks which UI owners hold which Avalonia bitmaps in which slots, without keeping owners or
 * bitmaps alive, and turns that into estimated memory readings. SetSlot records or clears a slot
 * under a per-owner state and a per-bitmap state, both kept in weak tables. RecordDisposal and
 * ReleaseOwner only set flags, which later calls act on. A list of weak, generation-tagged
 * registrations lets GetMemorySnapshots walk the live owners; stale entries are pruned on each
 * reading and after every 256 slot changes. Every public method runs under one lock.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media.Imaging;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Services;

internal sealed class UiBitmapMemoryRegistry
{
    private const int EstimatedBytesPerPixel = 4;
    /// <summary>
    /// The component's integer value is used both as an index into this array and as a bit position
    /// in the masks below, so it must fall within 0..3.
    /// </summary>
    private static readonly string[] Names = ["grid.thumbnails", "grid.previews", "viewer", "duplicates"];

    private readonly object _gate = new();
    private readonly ConditionalWeakTable<object, OwnerState> _ownerStates = new();
    private readonly ConditionalWeakTable<Bitmap, BitmapState> _bitmaps = new();
    /// <summary>
    /// Each entry holds its owner state weakly, together with the generation that was current when
    /// it was added.
    /// </summary>
    private readonly List<OwnerRegistration> _registrations = [];
    private int _changesSincePrune;

    public void SetSlot(object owner, UiBitmapComponent component, UiBitmapSlot slot, Bitmap? bitmap)
    {
        lock (_gate)
        {
            // Released owners are never removed from the table, so later calls for them stop here
            // until the owner itself is collected.
            var state = _ownerStates.GetValue(owner, static key => new OwnerState(key));
            if (state.Released)
                return;
            if (bitmap is null)
                state.Slots.Remove(slot);
            else
            {
                // A bitmap's state is built once per instance. If its size could not be read, the
                // state is already marked disposed and the slot is cleared instead.
                var bitmapState = _bitmaps.GetValue(bitmap, static value => new BitmapState(value));
                if (bitmapState.Disposed)
                    state.Slots.Remove(slot);
                else
                    state.Slots[slot] = new OwnedSlot(component, bitmapState);
            }

            // An owner with no slots left is dropped from the table and unlisted, which marks its
            // registration stale for the next prune.
            if (state.Slots.Count == 0)
            {
                state.Listed = false;
                _ownerStates.Remove(owner);
            }
            else if (!state.Listed)
            {
                state.Listed = true;
                // Example: a reading unlists an owner whose bitmaps all died, but keeps its state
                // in the table. A later SetSlot re-lists it as generation 2, so any leftover
                // generation 1 entry fails the generation check.
                state.Registration++;
                _registrations.Add(new OwnerRegistration(new WeakReference<OwnerState>(state), state.Registration));
            }

            // An ownerless Avalonia Bitmap can be dropped by UI code without a disposal callback. Batch
            // compaction keeps long-running slot churn from growing the weak list before the next reading.
            if (++_changesSincePrune >= 256)
            {
                PruneRegistrations();
                _changesSincePrune = 0;
            }
        }
    }

    public void RecordDisposal(Bitmap bitmap)
    {
        // Only bitmaps already seen by SetSlot are flagged. Flagged bitmaps are dropped from slots
        // at the next reading and refused by later SetSlot calls.
        lock (_gate)
            if (_bitmaps.TryGetValue(bitmap, out var state))
                state.Disposed = true;
    }

    public void ReleaseOwner(object owner)
    {
        lock (_gate)
        {
            if (!_ownerStates.TryGetValue(owner, out var state))
                return;

            // The state stays in the table so later SetSlot calls return early; its registration
            // becomes stale at once.
            state.Released = true;
            state.Listed = false;
            state.Slots.Clear();
        }
    }

    public IReadOnlyList<MemoryComponentSnapshot> GetMemorySnapshots()
    {
        lock (_gate)
        {
            PruneRegistrations();
            var bitmaps = new Dictionary<BitmapState, Observation>();
            var owners = new long[Names.Length];
            var slotCounts = new long[Names.Length];
            // Walking backwards keeps RemoveAt from shifting entries that have not been visited
            // yet.
            for (var index = _registrations.Count - 1; index >= 0; index--)
            {
                var registration = _registrations[index];
                if (!registration.State.TryGetTarget(out var ownerState)
                    || registration.Generation != ownerState.Registration
                    || !ownerState.Listed
                    || ownerState.Released
                    || !ownerState.Owner.TryGetTarget(out _))
                {
                    _registrations.RemoveAt(index);
                    continue;
                }

                var categoryMask = 0;
                // The copy allows dead slots to be removed while iterating.
                foreach (var slot in ownerState.Slots.ToArray())
                {
                    var ownedSlot = slot.Value;
                    if (ownedSlot.Bitmap.Disposed || !ownedSlot.Bitmap.Reference.TryGetTarget(out _))
                    {
                        ownerState.Slots.Remove(slot.Key);
                        continue;
                    }

                    var categoryIndex = (int)ownedSlot.Component;
                    // The mask counts an owner once per category. Example: two slots at index 0
                    // and one at index 2 add 2 and 1 to the slot counts, but 1 owner each.
                    categoryMask |= 1 << categoryIndex;
                    slotCounts[categoryIndex]++;
                    // Observations gather each bitmap across all owners: which categories
                    // reference it, and through how many slots in total.
                    if (!bitmaps.TryGetValue(ownedSlot.Bitmap, out var observation))
                        bitmaps.Add(ownedSlot.Bitmap, observation = new Observation());
                    observation.Categories |= 1 << categoryIndex;
                    observation.Slots++;
                }

                for (var categoryIndex = 0; categoryIndex < Names.Length; categoryIndex++)
                    if ((categoryMask & (1 << categoryIndex)) != 0)
                        owners[categoryIndex]++;

                // An owner whose bitmaps have all gone is unlisted and deregistered, but keeps its
                // table entry.
                if (ownerState.Slots.Count == 0)
                {
                    ownerState.Listed = false;
                    _registrations.RemoveAt(index);
                }
            }

            var bytes = new long[Names.Length];
            var referenced = new long[Names.Length];
            var shared = new long[Names.Length];
            var owningBitmaps = new long[Names.Length];
            long totalBytes = 0;
            long sharedBitmaps = 0;
            foreach (var observation in bitmaps)
            {
                // Each observed bitmap has at least one category bit set, so firstOwner is always
                // set before it is used below.
                var firstOwner = -1;
                var record = observation.Value;
                if (record.Slots > 1)
                    sharedBitmaps++;
                for (var categoryIndex = 0; categoryIndex < Names.Length; categoryIndex++)
                {
                    if ((record.Categories & (1 << categoryIndex)) == 0)
                        continue;
                    if (firstOwner < 0)
                        firstOwner = categoryIndex;
                    referenced[categoryIndex]++;
                    if (record.Slots > 1)
                        shared[categoryIndex]++;
                }

                // Bytes are charged only to the lowest-indexed category, so shared bitmaps are
                // counted once. Example: a bitmap in categories 1 and 3 through three slots counts
                // as referenced and shared in both, but its bytes go to category 1 only.
                bytes[firstOwner] = AddSaturated(bytes[firstOwner], observation.Key.EstimatedBytes);
                owningBitmaps[firstOwner]++;
                totalBytes = AddSaturated(totalBytes, observation.Key.EstimatedBytes);
            }

            // The extra entry is for the summary.
            var components = new List<MemoryComponentSnapshot>(Names.Length + 1);
            for (var index = 0; index < Names.Length; index++)
                components.Add(new MemoryComponentSnapshot(
                    Names[index], MemoryMeasurementKind.Estimated, bytes[index], owningBitmaps[index],
                    new Dictionary<string, long>
                    {
                        ["owners"] = owners[index],
                        ["owned_slots"] = slotCounts[index],
                        ["referenced_bitmaps"] = referenced[index],
                        ["shared_bitmaps"] = shared[index],
                        ["estimated_bytes_per_pixel"] = EstimatedBytesPerPixel
                    }));

            // The summary reports no byte value of its own. Its estimated total equals the sum of
            // per-category bytes unless saturation occurred.
            components.Add(new MemoryComponentSnapshot(
                "ui.bitmaps", MemoryMeasurementKind.Upper, null, bitmaps.Count,
                new Dictionary<string, long>
                {
                    ["unique_bitmaps"] = bitmaps.Count,
                    ["shared_bitmaps"] = sharedBitmaps,
                    ["owned_slots"] = slotCounts.Sum(),
                    ["estimated_total_bytes"] = totalBytes
                }));
            return components;
        }
    }

    /// <summary>
    /// Inputs here are never negative. Example: left = MaxValue - 10 and right = 20 gives MaxValue
    /// instead of wrapping around.
    /// </summary>
    private static long AddSaturated(long left, long right)
        => right <= long.MaxValue - left ? left + right : long.MaxValue;

    /// <summary>
    /// An entry is stale if its state was collected, re-registered under a newer generation,
    /// unlisted or released, or if the owner was collected.
    /// </summary>
    private void PruneRegistrations() => _registrations.RemoveAll(registration =>
        !registration.State.TryGetTarget(out var state)
        || registration.Generation != state.Registration
        || !state.Listed
        || state.Released
        || !state.Owner.TryGetTarget(out _));

    private sealed class OwnerState(object owner)
    {
        /// <summary>
        /// The owner is held weakly so that readings can tell whether it is still alive.
        /// </summary>
        public WeakReference<object> Owner { get; } = new(owner);
        public Dictionary<UiBitmapSlot, OwnedSlot> Slots { get; } = [];
        public bool Listed;
        public bool Released;
        /// <summary>
        /// Generation counter, incremented each time the state is listed again.
        /// </summary>
        public long Registration;
    }

    private sealed class BitmapState
    {
        public BitmapState(Bitmap bitmap)
        {
            Reference = new WeakReference<Bitmap>(bitmap);
            try
            {
                var size = bitmap.PixelSize;
                // Estimated at four bytes per pixel; a product that would overflow saturates at long.MaxValue.
                var pixels = Math.Max(0L, size.Width) * Math.Max(0L, size.Height);
                // The check against MaxValue / 4 happens before multiplying. Example: 1920 by 1080
                // gives 2,073,600 pixels and 8,294,400 bytes.
                EstimatedBytes = pixels > long.MaxValue / EstimatedBytesPerPixel ? long.MaxValue : pixels * EstimatedBytesPerPixel;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A bitmap whose size cannot be read is treated as disposed, with an estimate of
                // 0.
                Disposed = true;
            }
        }

        public WeakReference<Bitmap> Reference { get; }
        public long EstimatedBytes { get; }
        public bool Disposed;
    }

    private sealed record OwnedSlot(UiBitmapComponent Component, BitmapState Bitmap);
    private sealed record OwnerRegistration(WeakReference<OwnerState> State, long Generation);
    /// <summary>
    /// Categories is a bitmask of category indices; Slots counts every slot referencing the bitmap
    /// across all owners.
    /// </summary>
    private sealed class Observation
    {
        public int Categories;
        public int Slots;
    }
}
