namespace SytaRio.Core.Interfaces;

/// <summary>
/// The outcome of <see cref="IAtomicFilePublisher.PublishAndVerifyAsync"/>: whether the preserved
/// original survived to disk. A <see cref="TheCopyIsKept"/> verdict is the load-bearing promise - the
/// edit is published AND the original is intact - while <see cref="CustodyVerdict.PublishedWithoutTheCopy"/>
/// is reported plainly, never buried under an improvised consumer-side fallback.
/// </summary>
public enum CustodyVerdict
{
    /// <summary>The replaced content is published at the target AND the preserved copy carries the
    /// original bytes to disk - the custody outcome the keep-the-original law is kept for.</summary>
    TheCopyIsKept,

    /// <summary>The replaced content is published but NO copy was held - the keep-the-original law was waived
    /// under the serialised PUBLISHING EXCEPTION (the waiver header on <see cref="IAtomicFilePublisher"/>).
    /// Reported plainly; nothing improvises a fallback over it.</summary>
    PublishedWithoutTheCopy,

    /// <summary>Nothing was publishable (a no-op stream); nothing held, nothing published.</summary>
    NothingWasHeld,
}
