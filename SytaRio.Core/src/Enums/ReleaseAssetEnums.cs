namespace SytaRio.Core.Enums;

/// <summary>The classes of document a release package carries.</summary>
public enum ReleaseDocumentKind
{
    /// <summary>An individual model release.</summary>
    Model,

    /// <summary>A property release, needed where a recognisable property appears.</summary>
    Property,

    /// <summary>A group release for visibly identifiable people.</summary>
    GroupModel,

    /// <summary>A generic, named ongoing-consent document.</summary>
    GenericConsent,
}

/// <summary>The lifecycle of a document revision (revocation never rewrites a package).</summary>
public enum ReleaseDocumentStatus
{
    /// <summary>Being worked on, not yet a real revision.</summary>
    Draft,

    /// <summary>The revision in force for the subject.</summary>
    Active,

    /// <summary>Replaced by a newer revision, which remains where a sync has already recorded it.</summary>
    Superseded,

    /// <summary>Revoked - disclosed to agencies rather than erased.</summary>
    Revoked,

    /// <summary>Retained for evidence but removed from day-to-day selection.</summary>
    Archived,
}

/// <summary>Whether a catalogued source image is still legally linked to a release document.</summary>
public enum ReleaseSourceState
{
    /// <summary>The image is present at its recorded location.</summary>
    Available,

    /// <summary>The link exists but the file is no longer where the catalog says it is. A successful
    /// move is <b>repaired</b> to <see cref="Available"/>, never surfaced as missing.</summary>
    Missing,

    /// <summary>The location is on a drive that is not connected; nothing has been judged yet.</summary>
    Unreachable,

    /// <summary>The document was imported, not authored here: its text travels with the release record
    /// but its signed page and any raster have no local source.</summary>
    ImportedOnly,
}

/// <summary>State of a derived document preview.</summary>
public enum ReleasePreviewState
{
    /// <summary>Nothing requested for this generation yet.</summary>
    None,

    /// <summary>A page rendering is running.</summary>
    Pending,

    /// <summary>A current preview exists.</summary>
    Ready,

    /// <summary>Rendering failed; the document text is unaffected.</summary>
    Failed,

    /// <summary>No preview has been built for the document yet (no preview assets).</summary>
    NotBuilt,

    /// <summary>A preview exists but belongs to an older generation of the document.</summary>
    Stale,

    MissingAssets = NotBuilt,
}
