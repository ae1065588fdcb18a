namespace SytaRio.Core.Constants;

/// <summary>
/// Version markers for the catalog's search index.
/// </summary>
public static class SearchIndexConstants
{
    /// <summary>The version of an index that has not been built.</summary>
    public const int UNBUILT_SEARCH_INDEX_VERSION = 0;

    /// <summary>The index version this build produces.</summary>
    public const int CURRENT_SEARCH_INDEX_VERSION = 1;

    /// <summary>The version of an index that has not been built.</summary>
    public const int UnbuiltSearchIndexVersion = 0;

    /// <summary>The index version this build produces.</summary>
    public const int CurrentSearchIndexVersion = 1;
}
