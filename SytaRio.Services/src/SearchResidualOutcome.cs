namespace SytaRio.Services;

/// <summary>
/// What filling the residual tables did: how many catalogs were scanned and how many could not
/// be read (their rows count as neither matching nor not matching).
/// </summary>
internal sealed record SearchResidualOutcome(int CatalogsScanned, int UnreadableCount)
{
    public static SearchResidualOutcome NothingToDo { get; } = new(0, 0);
}
