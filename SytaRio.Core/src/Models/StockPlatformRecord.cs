namespace SytaRio.Core.Models;

/// <summary>
/// One stock platform / portfolio the user has registered. Drives the
/// "Stock: platforms" filter dropdown.
///
/// Platform names and the associated portfolio URL are private local
/// data and stay on this device.
/// </summary>
public sealed class StockPlatformRecord
{
    public Guid StockPlatformId { get; set; }

    /// <summary>
    /// May be empty or whitespace; read EffectiveDisplayName for display, which trims and
    /// substitutes a placeholder.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Public URL for this stock's portfolio / artist page (e.g.
    /// https://www.shutterstock.com/g/yourname). Optional —
    /// <c>null</c> when the user didn't enter one.
    /// </summary>
    public string? PublicPortfolioUrl { get; set; }

    public DateTime CreatedUtc { get; set; }

    public DateTime UpdatedUtc { get; set; }

    // Soft-delete fields. A registered platform can become inactive
    // later; the storage principle is to never hard-delete a row that
    // may be referenced by assets, submission profiles or history.
    // When IsDeleted = true, the platform is treated as inactive but
    // kept around intact for everything that still references it.
    public bool IsDeleted { get; set; }

    /// <summary>
    /// This class does not keep it in step with IsDeleted; both are set separately.
    /// </summary>
    public DateTime? DeletedUtc { get; set; }

    /// <summary>
    /// DisplayName, with a fallback to a friendly placeholder when the
    /// user has registered an empty name. Always non-empty.
    /// </summary>
    public string EffectiveDisplayName
        => string.IsNullOrWhiteSpace(DisplayName)
            ? "(Unnamed stock)"
            : DisplayName.Trim();

    /// <summary>
    /// A whitespace-only name still renders as text wherever the record is shown as a string,
    /// because this returns the placeholder.
    /// </summary>
    public override string ToString() => EffectiveDisplayName;
}
