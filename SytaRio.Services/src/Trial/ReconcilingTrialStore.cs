/*
 * Keeps the same trial record in several slots and reconciles them on read, so one lost or stale
 * slot does not reset the state. Read decodes what each slot holds and merges only the records
 * with the highest version ordinal; Write protects one blob and pushes it to every slot.
 */
namespace SytaRio.Services.Trial;

/// <summary>
/// Reads every slot and merges the decoded records: the highest version ordinal wins, with the
/// earliest install time and latest last-seen time among those records.
/// </summary>
public sealed class ReconcilingTrialStore : ITrialStore
{
    private readonly IReadOnlyList<ITrialSlot> slots;

    public ReconcilingTrialStore(IReadOnlyList<ITrialSlot> slots)
    {
        this.slots = slots;
    }

    public TrialRecord? Read()
    {
        var decoded = new List<TrialRecord>(slots.Count);
        foreach (ITrialSlot slot in slots)
        {
            byte[]? blob;
            try
            {
                // A slot that throws is skipped; a record that fails to decode is dropped.
                blob = slot.TryRead();
            }
            catch
            {
                continue;
            }
            TrialRecord? rec = TrialRecord.Deserialize(TrialCrypto.Unprotect(blob));
            if (rec is not null)
                decoded.Add(rec);
        }

        if (decoded.Count == 0)
            return null;

        // With ordinals 5, 7 and 7, only the two 7 records set install and last-seen, even if the
        // 5 record has an earlier install.
        long maxVersion = decoded.Max(r => r.VersionOrdinal);
        var winners = decoded.Where(r => r.VersionOrdinal == maxVersion).ToList();
        DateTime install = winners.Min(r => r.InstallUtc);
        DateTime lastSeen = winners.Max(r => r.LastSeenUtc);

        return new TrialRecord
        {
            InstallUtc = install,
            VersionOrdinal = maxVersion,
            LastSeenUtc = lastSeen,
        };
    }

    public void Write(TrialRecord record)
    {
        byte[] blob;
        try
        {
            // If serializing or protecting fails, no slot is written at all.
            blob = TrialCrypto.Protect(record.Serialize());
        }
        catch
        {
            return;
        }

        foreach (ITrialSlot slot in slots)
        {
            try
            {
                // Every slot gets the same blob; one slot failing does not stop the rest.
                slot.TryWrite(blob);
            }
            catch
            {
                // best effort per slot
            }
        }
    }
}
