namespace SytaRio.Core.Interfaces;

/// <summary>
/// Loader for the bundled, versioned Stock Rule Catalogue. There is no
/// compiled-in rule fallback: the JSON file below
/// SytaRio.Core/StockRuleProfiles is the only source of rule truth.
/// A catalogue file that is missing, oversized, malformed,
/// or self-inconsistent is an installation fault reported via
/// StockRuleCatalogueException.
///
/// DISTINCT from every platform rule-PROFILE type: this models the catalogue
/// document itself, it is not a rule profile.
/// </summary>
public interface IStockRuleCatalog
{
    /// <summary>
    /// The one loaded catalogue for this process (parsed, schema- and
    /// bounds-validated, internally cross-checked — including every platform's
    /// OWN terms_version against the document version). Cached after the first
    /// request; throws StockRuleCatalogueException when the bundled file is
    /// absent, oversized, malformed, or self-inconsistent.
    /// </summary>
    Task<StockRuleCatalogue> GetAsync(CancellationToken ct = default);
}
