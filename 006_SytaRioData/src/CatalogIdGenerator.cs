namespace SytaRio.Data;

/// <summary>New catalogue ids: time-ordered, so registry rows sort roughly by creation.</summary>
internal static class CatalogIdGenerator
{
    public static Guid Generate() => Guid.CreateVersion7();
}
