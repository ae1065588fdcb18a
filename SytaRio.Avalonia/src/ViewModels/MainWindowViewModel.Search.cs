/*
 * Runs catalog searches and publishes their results, and manages the local filters and the engine
 * lease that decides whether a folder may be shown. A search cancels any earlier run, parses the
 * query, and pulls pages from a search session off the UI thread. It swaps the finished list into
 * searchResultItems, searchResultsByPath and searchResultEntries in one step, and records the
 * query in the recent list. Filter setters and badge or stock toggles change shared sets and then
 * call OnCatalogLocalFilterStateChanged. Opening a folder first reserves a lease through
 * engineCatalogSession. engineConnectionGeneration lets later steps drop results that arrived
 * after a disconnect, and any failure routes into BlockEngineCatalogView.
 */
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Results replace the old ones only after every page has arrived, so a cancelled or failed run
    /// leaves the previous results on screen. A parse error also returns before anything is
    /// cleared, so the last good results stay visible under the error.
    /// </summary>
    private async Task ExecuteSearchAsync(string? rawInput, CancellationToken externalToken)
    {
        // The earlier run still holds its own token copy, which is now cancelled. It returns at
        // its next cancellation check without publishing anything. The new source is linked to
        // externalToken, so either this method or the caller can stop the run.
        searchExecutionCts?.Cancel();
        searchExecutionCts?.Dispose();
        searchExecutionCts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
        var token = searchExecutionCts.Token;

        // A null input becomes empty, so null, empty and whitespace-only input all take the reset
        // branch below.
        var trimmed = rawInput?.Trim() ?? string.Empty;
        // Missing services are treated like an empty query: everything is reset and HasSearched
        // goes back to false.
        if (string.IsNullOrWhiteSpace(trimmed) || searchService is null || searchQueryParser is null)
        {
            ClearSearchResults();
            ClearSearchSyntaxError();
            HasSearched = false;
            IsSearching = false;
            ApplyPresentation();
            UpdateSearchResultsNode();
            return;
        }

        var parse = searchQueryParser.Parse(trimmed, null);
        // Only the first parse error is shown. IsSearching and HasSearched are not set to true on
        // this path.
        if (parse.ParseErrors.Count > 0)
        {
            ShowSearchSyntaxError(trimmed, parse.ParseErrors[0]);
            IsSearching = false;
            OnPropertyChanged(nameof(SearchStatusText));
            return;
        }

        ClearSearchSyntaxError();
        // The grouping is read now, and BuildSearchGroupKey and BuildSearchGroupLabel read
        // CurrentCatalogLocalGrouping again for each row. A change in grouping during the search
        // can therefore differ from the query's grouping.
        var query = new SearchQuery
        {
            Expression = parse.Expression,
            Grouping = CurrentCatalogLocalGrouping,
            Limit = SearchPageSize,
        };

        IsSearching = true;
        HasSearched = true;
        SearchAppliedFiltersText = SearchExpressionPrinter.Print(parse.Expression);
        OnPropertyChanged(nameof(SearchStatusText));

        // The set is published through activeSearchRemovedPaths before the first await, so path
        // removals recorded during streaming land in this run's set. Paths are compared with
        // PathStringComparer.
        var removedPaths = new HashSet<string>(PathStringComparer);
        activeSearchRemovedPaths = removedPaths;
        try
        {
            var entries = new List<LocalFilteredEntry>();
            var capped = false;
            SearchCompletenessInfo? completeness = null;
            // Task.Run keeps session start-up off the UI thread. ConfigureAwait(true) brings
            // execution back to the captured context, where the property changes below are raised.
            var session = await Task.Run(() => searchService.BeginSearchAsync(query, token), token).ConfigureAwait(true);
            try
            {
                while (true)
                {
                    // Each page is fetched off the UI thread. The cancellation check right after
                    // it exits without publishing, and the inner finally still disposes the
                    // session.
                    var page = await Task.Run(() => session.NextPageAsync(token), token).ConfigureAwait(true);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    completeness = page.Completeness;
                    foreach (var row in page.Items)
                    {
                        var item = CreateSearchResultItem(row);
                        entries.Add(new LocalFilteredEntry(item, BuildSearchGroupKey(row), BuildSearchGroupLabel(row)));
                    }

                    // The cap is checked only after a full page has been added, so entries can
                    // exceed SearchResultCap by up to one page. For example, with a cap of 500 and
                    // pages of 200 rows, the third page brings 600 entries before the loop stops.
                    if (!page.HasMore)
                    {
                        break;
                    }
                    if (page.NextCursor is null || entries.Count >= SearchResultCap)
                    {
                        // capped is true only when another page actually existed. When HasMore is
                        // set but the cursor is null, the loop ends without marking the results as
                        // capped.
                        capped = page.NextCursor is not null;
                        break;
                    }
                }

                if (token.IsCancellationRequested)
                {
                    return;
                }

                // A file moved or deleted while pages were still streaming may already
                // be in `entries`; drop it using the paths collected during this search.
                entries.RemoveAll(entry =>
                {
                    if (!removedPaths.Contains(entry.Item.FilePath))
                    {
                        return false;
                    }
                    entry.Item.Dispose();
                    return true;
                });
                // ClearSearchResults disposes the previous items before the new ones are added, so
                // old and new items never share the list.
                var items = entries.Select(entry => entry.Item).ToList();
                ClearSearchResults();
                searchResultItems.AddRange(items);
                foreach (var item in items)
                {
                    // The lookup key is the normalized path. Two rows that normalize to the same
                    // path stay as two list entries, but the dictionary keeps the later one.
                    searchResultsByPath[NormalizePath(item.FilePath)] = item;
                }
                searchResultEntries = entries;
                searchResultsCapped = capped;
                // Completeness is applied after ClearSearchResults, because that call resets the
                // warning fields.
                ApplySearchCompleteness(completeness);
                IsSearching = false;
                // The query is remembered only after a successful, uncancelled run. Failed or
                // syntax-error queries never enter the recent list.
                RememberRecentSearch(trimmed);
                ApplyPresentation();
                UpdateSearchResultsNode();
                OnPropertyChanged(nameof(SearchStatusText));

                // Thumbnails use the current thumbnail session token, not the search token, so
                // they keep loading after this method returns. With no session,
                // CancellationToken.None is used.
                QueueGalleryThumbnailLoading(items, thumbnailLoadCts?.Token ?? CancellationToken.None);
            }
            finally
            {
                if (session is not null)
                {
                    await session.DisposeAsync();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Ignore cancellation caused by a newer search request.
        }
        catch (Exception ex)
        {
            // The previous results are not cleared here and HasSearched stays true. The error text
            // goes to StatusMessage.
            Serilog.Log.Warning(ex, "Search execution failed for query '{Query}'.", trimmed);
            IsSearching = false;
            StatusMessage = Localizer.TrFormat("MainWindowVm_Status_SearchFailedFormat", ex.Message);
            OnPropertyChanged(nameof(SearchStatusText));
        }
        finally
        {
            // Only clear if a newer search has not already claimed the slot — a
            // superseded (cancelled) search's `finally` must not wipe the newer one's set.
            if (ReferenceEquals(activeSearchRemovedPaths, removedPaths))
            {
                activeSearchRemovedPaths = null;
            }
        }
    }

    /// <summary>
    /// Builds a bare card that holds only the path. The remaining Hydrate arguments are zero or
    /// default, and the card is sized with the current ThumbnailWidth and ItemHeight.
    /// </summary>
    private ImageFileItem CreateSearchResultItem(SearchResultItem row)
    {
        var item = new ImageFileItem();
        item.SetCardSize(ThumbnailWidth, ItemHeight);
        item.Hydrate(row.Path, 0, default, default, default);
        return item;
    }

    private void ShowSearchSyntaxError(string input, SearchParseError error)
    {
        // Splits the rendered output into the echoed query and the pointer line, and binds each
        // one separately.
        var pointer = SearchErrorPointer.Render(input, error, 56);
        SearchSyntaxErrorQuery = pointer.Query;
        SearchSyntaxErrorPointer = pointer.Pointer;
        _searchSyntaxErrorKind = error.Kind;
        // The resource key is built from the error kind, so every SearchParseError kind needs a
        // matching localization entry.
        SearchSyntaxErrorMessage = Localizer.Tr($"MainWindowVm_SearchError_{error.Kind}");
        HasSearchSyntaxError = true;
    }

    private void ClearSearchSyntaxError()
    {
        // Returning early when no error is shown avoids raising property-change notifications for
        // values that are already empty.
        if (!HasSearchSyntaxError)
        {
            return;
        }

        HasSearchSyntaxError = false;
        _searchSyntaxErrorKind = null;
        SearchSyntaxErrorQuery = string.Empty;
        SearchSyntaxErrorPointer = string.Empty;
        SearchSyntaxErrorMessage = string.Empty;
    }

    /// <summary>
    /// A null completeness value counts as complete. If IsComplete is false while both counts are
    /// zero, the warning flag is set but the warning text is empty.
    /// </summary>
    private void ApplySearchCompleteness(SearchCompletenessInfo? completeness)
    {
        if (completeness is not null && !completeness.IsComplete)
        {
            HasSearchCompletenessWarning = true;
            var parts = new List<string>();
            if (completeness.IncompleteCatalogCount > 0)
            {
                parts.Add(Localizer.TrFormat("MainWindowVm_Search_CatalogsNotIndexedFormat", completeness.IncompleteCatalogCount));
            }
            if (completeness.UnreadableCatalogCount > 0)
            {
                parts.Add(Localizer.TrFormat("MainWindowVm_Search_CatalogsUnreadableFormat", completeness.UnreadableCatalogCount));
            }

            // For example, 2 unindexed and 1 unreadable catalog give the two formatted messages
            // joined by a single space.
            SearchCompletenessWarningText = string.Join(" ", parts);
        }
        else
        {
            HasSearchCompletenessWarning = false;
            SearchCompletenessWarningText = string.Empty;
        }
    }

    /// <summary>
    /// Each item is disposed before the list is cleared, and the completeness warning is reset, so
    /// callers must reapply completeness afterwards.
    /// </summary>
    private void ClearSearchResults()
    {
        foreach (var item in searchResultItems)
        {
            item.Dispose();
        }

        searchResultItems.Clear();
        searchResultsByPath.Clear();
        searchResultEntries = null;
        searchResultsCapped = false;
        HasSearchCompletenessWarning = false;
        SearchCompletenessWarningText = string.Empty;
    }

    /// <summary>
    /// Keeps a most-recent-first list with no duplicates. With a limit of 3 and [b, a, c],
    /// searching a gives [a, b, c], and then searching d gives [d, a, b].
    /// </summary>
    private void RememberRecentSearch(string trimmedQuery)
    {
        var existingIndex = RecentSearches.IndexOf(trimmedQuery);
        if (existingIndex >= 0)
        {
            RecentSearches.RemoveAt(existingIndex);
        }

        RecentSearches.Insert(0, trimmedQuery);
        while (RecentSearches.Count > MaxRecentSearches)
        {
            RecentSearches.RemoveAt(RecentSearches.Count - 1);
        }

        OnPropertyChanged(nameof(HasRecentSearches));
    }

    /// <summary>
    /// A missing value maps to an empty key, so all rows without that attribute fall into one
    /// group. Any unlisted grouping mode puts every row into a single group.
    /// </summary>
    private string BuildSearchGroupKey(SearchResultItem row) => CurrentCatalogLocalGrouping switch
    {
        CatalogLocalGroupingMode.FileType => row.FileType ?? string.Empty,
        CatalogLocalGroupingMode.DateTaken => row.DateTaken ?? string.Empty,
        CatalogLocalGroupingMode.CameraModel => row.CameraModel ?? string.Empty,
        CatalogLocalGroupingMode.LensModel => row.LensModel ?? string.Empty,
        CatalogLocalGroupingMode.Iso => row.Iso?.ToString() ?? string.Empty,
        _ => string.Empty,
    };

    /// <summary>
    /// Labels are computed separately from keys. Blank values get fixed English fallback text, and
    /// file types are shown in upper case.
    /// </summary>
    private string BuildSearchGroupLabel(SearchResultItem row) => CurrentCatalogLocalGrouping switch
    {
        CatalogLocalGroupingMode.FileType => string.IsNullOrWhiteSpace(row.FileType) ? "Unknown type" : row.FileType.ToUpperInvariant(),
        CatalogLocalGroupingMode.DateTaken => string.IsNullOrWhiteSpace(row.DateTaken) ? "No date taken" : row.DateTaken,
        CatalogLocalGroupingMode.CameraModel => string.IsNullOrWhiteSpace(row.CameraModel) ? "Unknown camera" : row.CameraModel,
        CatalogLocalGroupingMode.LensModel => string.IsNullOrWhiteSpace(row.LensModel) ? "Unknown lens" : row.LensModel,
        CatalogLocalGroupingMode.Iso => row.Iso.HasValue ? $"ISO {row.Iso.Value}" : "ISO unknown",
        _ => "Results",
    };

    /// <summary>
    /// Blank input becomes null, which clears the filter; other input is trimmed, so "  Canon "
    /// becomes "Canon".
    /// </summary>
    private static string? NormalizeOptionalFilterValue(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public void SetCatalogLocalFilterFileTypeValue(string? value)
    {
        CatalogLocalFilterFileType = NormalizeOptionalFilterValue(value);
    }

    public void SetCatalogLocalFilterDateTakenValue(string? value)
    {
        CatalogLocalFilterDateTaken = NormalizeOptionalFilterValue(value);
    }

    public void SetCatalogLocalFilterCameraModelValue(string? value)
    {
        CatalogLocalFilterCameraModel = NormalizeOptionalFilterValue(value);
    }

    public void SetCatalogLocalFilterLensModelValue(string? value)
    {
        CatalogLocalFilterLensModel = NormalizeOptionalFilterValue(value);
    }

    public void SetCatalogLocalFilterIsoValue(int? value)
    {
        // Zero, negative and null ISO values all clear the filter.
        CatalogLocalFilterIso = value is > 0 ? value : null;
    }

    public void SetCatalogLocalFilterSubmissionReadinessValue(string? value)
    {
        // The value is trimmed and then lower-cased, so " Ready " is stored as "ready".
        CatalogLocalFilterSubmissionReadiness = NormalizeOptionalFilterValue(value)?.ToLowerInvariant();
    }

    /// <summary>
    /// Clears all attribute, badge and stock filters without changing sort.
    /// </summary>
    public void ClearCatalogLocalFilters()
    {
        // The flag is held while all ten resets run, and the finally clears it even if a setter
        // throws. One state-change notification follows, after the flag is cleared.
        isApplyingPresentation = true;
        try
        {
            CatalogLocalFilterFileType = null;
            CatalogLocalFilterDateTaken = null;
            CatalogLocalFilterCameraModel = null;
            CatalogLocalFilterLensModel = null;
            CatalogLocalFilterIso = null;
            CatalogLocalFilterSubmissionReadiness = null;
            includedBadgeFilterCodes.Clear();
            excludedBadgeFilterCodes.Clear();
            uploadedToStockFilterIds.Clear();
            notUploadedToStockFilterIds.Clear();
        }
        finally
        {
            isApplyingPresentation = false;
        }

        OnCatalogLocalFilterStateChanged();
    }

    private bool HasActiveBadgeFilters => includedBadgeFilterCodes.Count > 0 ||
                                          excludedBadgeFilterCodes.Count > 0;

    public bool IsIncludedBadgeFilterSelected(string? badgeCode)
    {
        // Normalize can return null for unrecognized input, and such a code is never reported as
        // selected.
        var normalized = CatalogBadgeFilterCatalog.Normalize(badgeCode);
        return normalized is not null && includedBadgeFilterCodes.Contains(normalized);
    }

    public bool IsExcludedBadgeFilterSelected(string? badgeCode)
    {
        var normalized = CatalogBadgeFilterCatalog.Normalize(badgeCode);
        return normalized is not null && excludedBadgeFilterCodes.Contains(normalized);
    }

    public void ToggleIncludedBadgeFilter(string? badgeCode)
        => ToggleBadgeFilter(badgeCode, includedBadgeFilterCodes, excludedBadgeFilterCodes);

    public void ToggleExcludedBadgeFilter(string? badgeCode)
        => ToggleBadgeFilter(badgeCode, excludedBadgeFilterCodes, includedBadgeFilterCodes);

    /// <summary>
    /// Flips one badge code in target. Removal succeeding means the code was on, so it is turned
    /// off. Otherwise it is added and removed from opposite, so a toggle never leaves a code in
    /// both sets. Toggling "video" as included while it is excluded moves it to included.
    /// </summary>
    private void ToggleBadgeFilter(
        string? badgeCode,
        HashSet<string> target,
        HashSet<string> opposite)
    {
        var normalized = CatalogBadgeFilterCatalog.Normalize(badgeCode);
        if (normalized is null)
        {
            return;
        }

        if (!target.Remove(normalized))
        {
            target.Add(normalized);
            opposite.Remove(normalized);
        }

        OnCatalogLocalFilterStateChanged();
    }

    /// <summary>
    /// Every failure, including cancellation, is caught here. The method then caches an empty
    /// platform list, sets a status message and returns the empty list instead of throwing.
    /// </summary>
    public async Task<IReadOnlyList<StockPlatformRecord>> GetStockPlatformsAsync(CancellationToken ct = default)
    {
        if (stockLibraryService is null)
        {
            return Array.Empty<StockPlatformRecord>();
        }

        try
        {
            var platforms = await stockLibraryService.GetStockPlatformsAsync(includeDeleted: false, ct).ConfigureAwait(true);
            LastStockPlatforms = platforms;
            return platforms;
        }
        catch (Exception ex)
        {
            StatusMessage = Localizer.TrFormat("MainWindowVm_Status_StockLoadFailedFormat", ex.Message);
            LastStockPlatforms = Array.Empty<StockPlatformRecord>();
            return LastStockPlatforms;
        }
    }

    public bool IsUploadedToStockFilterSelected(Guid stockPlatformId)
        => uploadedToStockFilterIds.Contains(stockPlatformId);

    public bool IsNotUploadedToStockFilterSelected(Guid stockPlatformId)
        => notUploadedToStockFilterIds.Contains(stockPlatformId);

    public void ToggleUploadedToStockFilter(Guid stockPlatformId)
        => ToggleStockFilter(stockPlatformId, uploadedToStockFilterIds, notUploadedToStockFilterIds);

    public void ToggleNotUploadedToStockFilter(Guid stockPlatformId)
        => ToggleStockFilter(stockPlatformId, notUploadedToStockFilterIds, uploadedToStockFilterIds);

    private string StockFilterNames(HashSet<Guid> ids)
    {
        // Each selected id is resolved against the last loaded platforms, and unknown ids or blank
        // display names are dropped.
        var names = ids.Select(id => LastStockPlatforms.FirstOrDefault(p => p.StockPlatformId == id)?.EffectiveDisplayName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Cast<string>()
            .ToList();
        // Names are joined only when every id resolved. Two ids with one unknown give "2
        // stock(s)", and an empty set gives "0 stock(s)".
        return names.Count == ids.Count && names.Count > 0
            ? string.Join(", ", names)
            : $"{ids.Count} stock(s)";
    }

    private void ToggleStockFilter(Guid stockPlatformId, HashSet<Guid> target, HashSet<Guid> opposite)
    {
        // The empty GUID is ignored, so it can never become a filter entry.
        if (stockPlatformId == Guid.Empty)
        {
            return;
        }

        // Same toggle rule as ToggleBadgeFilter: a second toggle turns the filter off, and turning
        // it on clears the opposite choice for that platform.
        if (!target.Remove(stockPlatformId))
        {
            target.Add(stockPlatformId);
            opposite.Remove(stockPlatformId);
        }

        OnCatalogLocalFilterStateChanged();
    }

    /// <summary>
    /// Included badges match if any one of them applies. Excluded badges reject the item if any one
    /// applies. With included {ai_error, video} and excluded {review_po}, a video without an
    /// out-of-focus issue passes.
    /// </summary>
    private bool MatchesActiveBadgeFilters(ImageFileItem item)
    {
        if (includedBadgeFilterCodes.Count > 0 &&
            !includedBadgeFilterCodes.Any(code => MatchesBadgeCode(item, code)))
        {
            return false;
        }

        return excludedBadgeFilterCodes.Count == 0 ||
               excludedBadgeFilterCodes.All(code => !MatchesBadgeCode(item, code));
    }

    /// <summary>
    /// The code is normalized again, so raw codes also match. ai_draft excludes items that also
    /// have an AI error, which keeps the two badges mutually exclusive. Unknown codes never match.
    /// </summary>
    private static bool MatchesBadgeCode(ImageFileItem item, string badgeCode)
        => CatalogBadgeFilterCatalog.Normalize(badgeCode) switch
        {
            "ai_error" => item.HasStoredAiError,
            "ai_draft" => item.HasStoredAiDraft && !item.HasStoredAiError,
            "metadata_draft" => item.HasStoredMetadataDraft,
            "review_po" => item.HasPossibleOutOfFocusIssue,
            "review_pc" => item.HasPossibleCorrectableCompositionIssue,
            "review_pi" => item.HasPossibleInvalidCompositionIssue,
            "video" => MediaFileSupport.IsVideoPath(item.FilePath),
            "release_ok" => item.ReleasePreviewBadgeCode == "release_ok",
            "release_editorial" => item.ReleasePreviewBadgeCode == "release_editorial",
            "release_warning" => item.ReleasePreviewBadgeCode == "release_warning",
            "release_review" => item.ReleasePreviewBadgeCode == "release_review",
            "release_pending" => item.ReleasePreviewBadgeCode == "release_pending",
            _ => false,
        };

    /// <summary>
    /// Starts a fresh thumbnail session. It clears the queues, cancels and replaces the linked
    /// token source, cancels loader work, and gives the loader a new incremented session id. The
    /// progress bar is reset and hidden.
    /// </summary>
    private void StartThumbnailSession(CancellationToken ct)
    {
        thumbnailRequestTimer?.Stop();
        pendingThumbnailRequests.Clear();
        thumbnailViewportItems.Clear();
        pendingReleaseStatusRequests.Clear();
        thumbnailLoadCts?.Cancel();
        thumbnailLoadCts?.Dispose();
        thumbnailLoadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        thumbnailLoader?.CancelAll();
        thumbnailSessionId++;
        thumbnailLoader?.SetActiveSession(thumbnailSessionId);
        Progress = 0;
        ProgressMaximum = 100;
        IsProgressVisible = false;
    }

    /// <summary>
    /// Cancellation and EngineCatalogBusyException propagate to the caller. Any other failure, or a
    /// missing catalog service, leaves the folder usable without a catalog by pointing the
    /// thumbnail service at the folder and returning null.
    /// </summary>
    private async Task<CatalogState?> OpenCatalogForFolderAsync(string folderPath, CancellationToken ct)
    {
        if (catalogService is null)
        {
            thumbnailService?.SetCatalogRoot(folderPath);
            return null;
        }

        try
        {
            return await catalogService.OpenAsync(folderPath, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (EngineCatalogBusyException)
        {
            throw;
        }
        catch (Exception ex)
        {
            StatusMessage = Localizer.TrFormat("MainWindowVm_Status_IndexingUnavailableFormat", ex.Message);
            thumbnailService?.SetCatalogRoot(folderPath);
            return null;
        }
    }

    /// <summary>
    /// Returns true when the folder view may proceed. That is the case when there is no engine
    /// session, when a lease from the current connection is already held, for UNC server paths, or
    /// when a new lease is granted and prepared. Any stale or superseded step returns false, and
    /// denials and errors block the view.
    /// </summary>
    private async Task<bool> TryOpenEngineCatalogViewAsync(string folderPath, long loadGeneration, CancellationToken ct)
    {
        if (engineCatalogSessionStopped)
        {
            return false;
        }

        if (engineCatalogSession is null)
        {
            IsCatalogViewBlocked = false;
            BlockedCatalogFolderPath = null;
            return true;
        }

        var normalizedFolder = NormalizePath(folderPath);
        engineRequestedFolderPath = normalizedFolder;
        // Captures the connection generation, which the Disconnected handler increments. Leases
        // recorded under an older generation are not reused, and results that arrive after a
        // disconnect are discarded.
        var connectionGeneration = Interlocked.Read(ref engineConnectionGeneration);
        try
        {
            if (engineLeaseGeneration == connectionGeneration &&
                engineCatalogLeases.ContainsKey(normalizedFolder))
            {
                await engineCatalogSession.PrepareForAccessAsync(normalizedFolder, ct).ConfigureAwait(true);
                if (!IsActiveFolderLoad(loadGeneration))
                {
                    return false;
                }

                IsCatalogViewBlocked = false;
                BlockedCatalogFolderPath = null;
                engineConnectionLost = false;
                OnPropertyChanged(nameof(CatalogViewBlockedMessage));
                return true;
            }

            // Holding any other lease means a different catalog is open. Background work is
            // stopped and the catalog drained before those leases are released.
            if (engineCatalogLeases.Count > 0)
            {
                folderWatcher?.Stop();
                localFilterReloadCts?.Cancel();
                selectedImageLoadCts?.Cancel();
                thumbnailLoadCts?.Cancel();
                thumbnailRequestTimer?.Stop();
                thumbnailLoader?.CancelAll();
                if (catalogService is not null)
                {
                    await catalogService.CloseAndDrainAsync(ct).ConfigureAwait(true);
                }

                // Distinct is needed because each lease is stored under both the requested and the
                // canonical path.
                var previousLeases = engineCatalogLeases.Values.Distinct().ToArray();
                foreach (var previousLease in previousLeases)
                {
                    await engineCatalogSession.ReleaseAsync(previousLease, ct).ConfigureAwait(true);
                    foreach (var pathKey in engineCatalogLeases
                        .Where(pair => pair.Value == previousLease)
                        .Select(pair => pair.Key)
                        .ToArray())
                    {
                        engineCatalogLeases.Remove(pathKey);
                    }
                }
            }

            // UNC server paths skip leasing entirely, but only after any previous leases have been
            // released above.
            if (IsUncServerPath(folderPath))
            {
                IsCatalogViewBlocked = false;
                BlockedCatalogFolderPath = null;
                return true;
            }

            var result = await engineCatalogSession.TryOpenAsync(normalizedFolder, ct).ConfigureAwait(true);
            // A disconnect or a stop during TryOpenAsync makes this result stale, so it is dropped
            // without blocking the view.
            if (engineCatalogSessionStopped ||
                connectionGeneration != Interlocked.Read(ref engineConnectionGeneration))
            {
                return false;
            }

            if (result.Granted &&
                result.LeaseId is { } leaseId &&
                leaseId != Guid.Empty)
            {
                // The lease is stored under both the requested and the canonical path, so a later
                // lookup by either form finds it. It is recorded even if this load has been
                // superseded.
                engineCatalogLeases[normalizedFolder] = leaseId;
                engineCatalogLeases[NormalizePath(result.CanonicalFolderPath)] = leaseId;
                engineLeaseGeneration = connectionGeneration;
                if (!IsActiveFolderLoad(loadGeneration))
                {
                    return false;
                }

                // Prepare the newly leased catalog before any item is shown.
                await engineCatalogSession.PrepareForAccessAsync(normalizedFolder, ct).ConfigureAwait(true);
                if (!IsActiveFolderLoad(loadGeneration))
                {
                    return false;
                }

                IsCatalogViewBlocked = false;
                BlockedCatalogFolderPath = null;
                engineConnectionLost = false;
                OnPropertyChanged(nameof(CatalogViewBlockedMessage));
                return true;
            }

            if (IsActiveFolderLoad(loadGeneration))
            {
                // The grant flag and the busy flag are passed through, so the blocked message can
                // tell a denial apart from a busy operation.
                BlockEngineCatalogView(normalizedFolder, result.Granted, result.IsOperationBusy);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of ct is rethrown. Any other OperationCanceledException reaches
            // the general catch and blocks the view as a lost connection.
            throw;
        }
        catch (EngineCatalogBusyException)
        {
            if (IsActiveFolderLoad(loadGeneration))
            {
                BlockEngineCatalogView(normalizedFolder, connectionLost: false);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not reserve catalog view for {FolderPath}.", normalizedFolder);
            if (IsActiveFolderLoad(loadGeneration))
            {
                BlockEngineCatalogView(normalizedFolder, connectionLost: true);
            }
        }

        return false;
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the generation is incremented atomically
    /// before posting. The posted work re-checks that no newer disconnect has happened and that no
    /// lease was granted under the new generation.
    /// </summary>
    private void EngineCatalogSession_Disconnected(object? sender, EventArgs e)
    {
        var generation = Interlocked.Increment(ref engineConnectionGeneration);
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // A stale disconnect callback must not invalidate a lease
            // granted after reconnection.
            if (engineCatalogSessionStopped ||
                generation != Interlocked.Read(ref engineConnectionGeneration) ||
                engineLeaseGeneration == generation)
            {
                return;
            }

            // Prefers the folder most recently requested from the engine, then the blocked folder,
            // then the current one.
            var folder = engineRequestedFolderPath ?? BlockedCatalogFolderPath ?? CurrentFolderPath;
            folderLoadCts?.Cancel();
            // In search mode the folder load is cancelled but the view is not blocked, so the
            // search results stay on screen.
            if (IsSearchMode)
            {
                return;
            }

            BlockEngineCatalogView(folder, connectionLost: true);
        });
    }

    /// <summary>
    /// Tears down every folder and search activity and clears the displayed content. It then marks
    /// the view as blocked for folderPath and starts watching for the catalog to become available.
    /// </summary>
    private void BlockEngineCatalogView(
        string folderPath,
        bool connectionLost,
        bool operationBusy = false)
    {
        engineConnectionLost = connectionLost;
        engineOperationBusy = operationBusy;
        folderWatcher?.Stop();
        openFolderLockService?.Release();
        localFilterReloadCts?.Cancel();
        selectedImageLoadCts?.Cancel();
        thumbnailLoadCts?.Cancel();
        thumbnailRequestTimer?.Stop();
        thumbnailLoader?.CancelAll();
        pendingThumbnailRequests.Clear();
        thumbnailViewportItems.Clear();
        pendingReleaseStatusRequests.Clear();
        // Any running search is cancelled before its results are cleared, so a late page cannot
        // republish into the blocked view.
        CancelSearch();
        IsSearchMode = false;
        ClearSearchResults();
        RemoveSearchResultsNode(false);
        ClearImages();
        ClearMetadataRows();
        SelectedImage = null;
        CurrentFolderPath = null;
        CurrentSubfolders.Clear();
        CurrentSubfolderCards.Clear();
        IsPreviewAreaBusy = false;
        IsProgressVisible = false;
        BlockedCatalogFolderPath = folderPath;
        IsCatalogViewBlocked = true;
        OnPropertyChanged(nameof(CatalogViewBlockedMessage));
        StatusMessage = CatalogViewBlockedMessage;
        RefreshNavigationCounters();
        StartCatalogAvailabilityWatch(folderPath);
    }

    /// <summary>
    /// Replaces any existing watch. No watch is started when the session is stopped or missing, or
    /// when the path is blank. The watcher runs without being awaited, using the folder load
    /// generation current at this moment.
    /// </summary>
    private void StartCatalogAvailabilityWatch(string folderPath)
    {
        StopCatalogAvailabilityWatch();
        if (engineCatalogSessionStopped ||
            engineCatalogSession is null ||
            string.IsNullOrWhiteSpace(folderPath))
        {
            return;
        }

        var cts = new CancellationTokenSource();
        engineCatalogAvailabilityCts = cts;
        _ = WatchCatalogAvailabilityAsync(
            folderPath,
            Interlocked.Read(ref folderLoadGeneration),
            cts);
    }

    private void StopCatalogAvailabilityWatch()
    {
        // The field is cleared before Cancel, so a watcher reacting to the cancellation sees no
        // active source. The source is not disposed here.
        var cts = engineCatalogAvailabilityCts;
        engineCatalogAvailabilityCts = null;
        cts?.Cancel();
    }
}
