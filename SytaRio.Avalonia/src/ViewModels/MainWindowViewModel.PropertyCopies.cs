/*
 * Holds the main window's bindable state for the breadcrumb, metadata panel, subfolder strip,
 * thumbnails, sorting, catalog-local grouping and filters, search, and progress. Each public
 * property wraps one private field and uses one of two setter patterns. Simple display values go
 * through the base class's SetProperty. The rest use an explicit setter that skips unchanged
 * values, raises the changing notification, stores the value, runs a matching partial hook, and
 * then raises the changed notification. Any other part of this partial class can implement a hook
 * to react before bindings see the change.
 */
using SytaRio.App.Avalonia.Models;
using SytaRio.Core.Models;
using SytaRio.Services.Settings;
using System.Collections.Generic;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Has no initializer, so it starts as null, unlike the other string fields here, which start
    /// as string.Empty.
    /// </summary>
    private string editableBreadcrumbPath;
    private bool isMetadataPanelVisible = true;
    private bool isMetadataPanelCollapsed;
    /// <summary>
    /// Starting width of the metadata panel; the setter stores whatever value it is given, with no
    /// minimum or maximum enforced here.
    /// </summary>
    private double metadataPanelWidth = 260;
    private bool isSubfolderStripExpanded;
    private FolderCardIconSize subfolderIconSize = FolderCardIconSize.Medium;
    /// <summary>
    /// Seeds the thumbnail width from the settings default rather than a literal, so both start
    /// from the same value.
    /// </summary>
    private double thumbnailWidth = AppSettings.DefaultThumbnailWidth;
    private FileSortField currentSortField = FileSortField.FileName;
    private bool isSortDescending;
    private bool isActiveSortEnabled = true;
    /// <summary>
    /// Grouping and the six filter fields below start in their neutral state: no grouping, empty
    /// strings, and a null ISO.
    /// </summary>
    private CatalogLocalGroupingMode currentCatalogLocalGrouping = CatalogLocalGroupingMode.None;
    private string catalogLocalFilterFileType = string.Empty;
    private string catalogLocalFilterDateTaken = string.Empty;
    private string catalogLocalFilterCameraModel = string.Empty;
    private string catalogLocalFilterLensModel = string.Empty;
    /// <summary>
    /// Nullable, so "no ISO value" (null) is kept apart from 0; the comparer in the setter treats
    /// null and 0 as different values.
    /// </summary>
    private int? catalogLocalFilterIso;
    private string catalogLocalFilterSubmissionReadiness = string.Empty;
    private bool isSearchMode;
    private string searchQuery = string.Empty;
    private bool isSearching;
    private bool hasSearched;
    private string searchAppliedFiltersText = string.Empty;
    private bool hasSearchCompletenessWarning;
    private string searchCompletenessWarningText = string.Empty;
    private bool hasSearchSyntaxError;
    private string searchSyntaxErrorQuery = string.Empty;
    private string searchSyntaxErrorPointer = string.Empty;
    private string searchSyntaxErrorMessage = string.Empty;
    /// <summary>
    /// Initial indicator text shown before any code assigns a new value through
    /// SearchIndexIndicatorText.
    /// </summary>
    private string searchIndexIndicatorText = "●";
    private bool isProgressVisible;
    private double progress;
    /// <summary>
    /// Progress starts at 0 against a maximum of 100, and neither setter clamps Progress to this
    /// maximum.
    /// </summary>
    private double progressMaximum = 100;
    private bool isPreviewAreaBusy;

    /// <summary>
    /// Uses the base class's SetProperty, with no hook, so code outside the property cannot react
    /// to this change except through the change notification itself.
    /// </summary>
    public string EditableBreadcrumbPath
    {
        get => editableBreadcrumbPath;
        set => SetProperty(ref editableBreadcrumbPath, value);
    }

    public bool IsMetadataPanelVisible
    {
        get => isMetadataPanelVisible;
        set => SetProperty(ref isMetadataPanelVisible, value);
    }

    public bool IsMetadataPanelCollapsed
    {
        get => isMetadataPanelCollapsed;
        set => SetProperty(ref isMetadataPanelCollapsed, value);
    }

    public double MetadataPanelWidth
    {
        get => metadataPanelWidth;
        set => SetProperty(ref metadataPanelWidth, value);
    }

    /// <summary>
    /// First of the properties with an explicit setter and a partial hook; every explicit setter
    /// below follows the same order of steps.
    /// </summary>
    public bool IsSubfolderStripExpanded
    {
        get => isSubfolderStripExpanded;
        set
        {
            // Unchanged values return at once, so the hook and both notifications run only on a
            // real change; assigning true twice runs them once.
            if (!EqualityComparer<bool>.Default.Equals(isSubfolderStripExpanded, value))
            {
                OnPropertyChanging();
                isSubfolderStripExpanded = value;
                // The hook runs after the field holds the new value and before PropertyChanged is
                // raised. A hook that reads the property sees the new value, and anything it
                // updates is already in place when bindings refresh.
                OnIsSubfolderStripExpandedChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public FolderCardIconSize SubfolderIconSize
    {
        get => subfolderIconSize;
        set
        {
            if (!EqualityComparer<FolderCardIconSize>.Default.Equals(subfolderIconSize, value))
            {
                OnPropertyChanging();
                subfolderIconSize = value;
                OnSubfolderIconSizeChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public double ThumbnailWidth
    {
        get => thumbnailWidth;
        set
        {
            // EqualityComparer<double>.Default uses double.Equals, under which NaN equals NaN and
            // 0.0 equals -0.0. Setting NaN twice, or switching from 0.0 to -0.0, therefore
            // triggers nothing.
            if (!EqualityComparer<double>.Default.Equals(thumbnailWidth, value))
            {
                OnPropertyChanging();
                thumbnailWidth = value;
                OnThumbnailWidthChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public FileSortField CurrentSortField
    {
        get => currentSortField;
        set
        {
            if (!EqualityComparer<FileSortField>.Default.Equals(currentSortField, value))
            {
                OnPropertyChanging();
                currentSortField = value;
                // The hook receives the new sort field; for example, switching from FileName to
                // another field calls it once with that field.
                OnCurrentSortFieldChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public bool IsSortDescending
    {
        get => isSortDescending;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isSortDescending, value))
            {
                OnPropertyChanging();
                isSortDescending = value;
                OnIsSortDescendingChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public bool IsActiveSortEnabled
    {
        get => isActiveSortEnabled;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isActiveSortEnabled, value))
            {
                OnPropertyChanging();
                isActiveSortEnabled = value;
                OnIsActiveSortEnabledChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public CatalogLocalGroupingMode CurrentCatalogLocalGrouping
    {
        get => currentCatalogLocalGrouping;
        set
        {
            // Reaching the hook requires a different enum value; reassigning None while grouping
            // is None does nothing.
            if (!EqualityComparer<CatalogLocalGroupingMode>.Default.Equals(currentCatalogLocalGrouping, value))
            {
                OnPropertyChanging();
                currentCatalogLocalGrouping = value;
                OnCurrentCatalogLocalGroupingChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public string CatalogLocalFilterFileType
    {
        get => catalogLocalFilterFileType;
        set
        {
            // String equality here is ordinal and case-sensitive. "JPG" replacing "jpg" counts as
            // a change, and so does null replacing string.Empty, so both call the hook.
            if (!EqualityComparer<string>.Default.Equals(catalogLocalFilterFileType, value))
            {
                OnPropertyChanging();
                catalogLocalFilterFileType = value;
                OnCatalogLocalFilterFileTypeChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public string CatalogLocalFilterDateTaken
    {
        get => catalogLocalFilterDateTaken;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(catalogLocalFilterDateTaken, value))
            {
                OnPropertyChanging();
                catalogLocalFilterDateTaken = value;
                OnCatalogLocalFilterDateTakenChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public string CatalogLocalFilterCameraModel
    {
        get => catalogLocalFilterCameraModel;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(catalogLocalFilterCameraModel, value))
            {
                OnPropertyChanging();
                catalogLocalFilterCameraModel = value;
                OnCatalogLocalFilterCameraModelChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public string CatalogLocalFilterLensModel
    {
        get => catalogLocalFilterLensModel;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(catalogLocalFilterLensModel, value))
            {
                OnPropertyChanging();
                catalogLocalFilterLensModel = value;
                OnCatalogLocalFilterLensModelChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public int? CatalogLocalFilterIso
    {
        get => catalogLocalFilterIso;
        set
        {
            // For int?, null equals null, and two values match only if both hold the same number.
            // Going from null to 100 or from 100 to null calls the hook.
            if (!EqualityComparer<int?>.Default.Equals(catalogLocalFilterIso, value))
            {
                OnPropertyChanging();
                catalogLocalFilterIso = value;
                OnCatalogLocalFilterIsoChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public string CatalogLocalFilterSubmissionReadiness
    {
        get => catalogLocalFilterSubmissionReadiness;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(catalogLocalFilterSubmissionReadiness, value))
            {
                OnPropertyChanging();
                catalogLocalFilterSubmissionReadiness = value;
                OnCatalogLocalFilterSubmissionReadinessChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public bool IsSearchMode
    {
        get => isSearchMode;
        set
        {
            // Same check-notify-hook sequence as the other explicit setters; turning search mode
            // on and off runs the hook once per real flip.
            if (!EqualityComparer<bool>.Default.Equals(isSearchMode, value))
            {
                OnPropertyChanging();
                isSearchMode = value;
                OnIsSearchModeChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public string SearchQuery
    {
        get => searchQuery;
        set
        {
            // Each distinct query string, even one that differs only by a trailing space, calls
            // OnSearchQueryChanged.
            if (!EqualityComparer<string>.Default.Equals(searchQuery, value))
            {
                OnPropertyChanging();
                searchQuery = value;
                OnSearchQueryChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public bool IsSearching
    {
        get => isSearching;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isSearching, value))
            {
                OnPropertyChanging();
                isSearching = value;
                OnIsSearchingChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public bool HasSearched
    {
        get => hasSearched;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(hasSearched, value))
            {
                OnPropertyChanging();
                hasSearched = value;
                OnHasSearchedChanged(value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// This and the six properties after it use SetProperty and have no hook. They are plain
    /// display values set by other code, and setting them here triggers no further logic.
    /// </summary>
    public string SearchAppliedFiltersText
    {
        get => searchAppliedFiltersText;
        set => SetProperty(ref searchAppliedFiltersText, value);
    }

    public bool HasSearchCompletenessWarning
    {
        get => hasSearchCompletenessWarning;
        set => SetProperty(ref hasSearchCompletenessWarning, value);
    }

    public string SearchCompletenessWarningText
    {
        get => searchCompletenessWarningText;
        set => SetProperty(ref searchCompletenessWarningText, value);
    }

    public bool HasSearchSyntaxError
    {
        get => hasSearchSyntaxError;
        set => SetProperty(ref hasSearchSyntaxError, value);
    }

    public string SearchSyntaxErrorQuery
    {
        get => searchSyntaxErrorQuery;
        set => SetProperty(ref searchSyntaxErrorQuery, value);
    }

    /// <summary>
    /// Holds its own string, separate from the query and message. Nothing in this file relates its
    /// content to SearchSyntaxErrorQuery.
    /// </summary>
    public string SearchSyntaxErrorPointer
    {
        get => searchSyntaxErrorPointer;
        set => SetProperty(ref searchSyntaxErrorPointer, value);
    }

    public string SearchSyntaxErrorMessage
    {
        get => searchSyntaxErrorMessage;
        set => SetProperty(ref searchSyntaxErrorMessage, value);
    }

    /// <summary>
    /// Unlike the neighbouring display strings, this one has a hook, so a change to the indicator
    /// text can trigger further logic, not only a binding refresh.
    /// </summary>
    public string SearchIndexIndicatorText
    {
        get => searchIndexIndicatorText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(searchIndexIndicatorText, value))
            {
                OnPropertyChanging();
                searchIndexIndicatorText = value;
                OnSearchIndexIndicatorTextChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public bool IsProgressVisible
    {
        get => isProgressVisible;
        set => SetProperty(ref isProgressVisible, value);
    }

    /// <summary>
    /// Progress and ProgressMaximum are independent properties. Setting the maximum neither
    /// rescales nor resets Progress.
    /// </summary>
    public double Progress
    {
        get => progress;
        set => SetProperty(ref progress, value);
    }

    public double ProgressMaximum
    {
        get => progressMaximum;
        set => SetProperty(ref progressMaximum, value);
    }

    public bool IsPreviewAreaBusy
    {
        get => isPreviewAreaBusy;
        set => SetProperty(ref isPreviewAreaBusy, value);
    }

    /// <summary>
    /// Partial methods without a body. Under C# rules, if no other part of the class implements
    /// one, the compiler removes every call to it along with the argument expressions, so the
    /// setter still notifies but does no extra work.
    /// </summary>
    partial void OnIsSubfolderStripExpandedChanged(bool value);
    partial void OnSubfolderIconSizeChanged(FolderCardIconSize value);
    partial void OnThumbnailWidthChanged(double value);
    partial void OnCurrentSortFieldChanged(FileSortField value);
    partial void OnIsSortDescendingChanged(bool value);
    partial void OnIsActiveSortEnabledChanged(bool value);
    partial void OnCurrentCatalogLocalGroupingChanged(CatalogLocalGroupingMode value);
    partial void OnCatalogLocalFilterFileTypeChanged(string value);
    partial void OnCatalogLocalFilterDateTakenChanged(string value);
    partial void OnCatalogLocalFilterCameraModelChanged(string value);
    partial void OnCatalogLocalFilterLensModelChanged(string value);
    partial void OnCatalogLocalFilterIsoChanged(int? value);
    partial void OnCatalogLocalFilterSubmissionReadinessChanged(string value);
    partial void OnIsSearchModeChanged(bool value);
    partial void OnSearchQueryChanged(string value);
    partial void OnIsSearchingChanged(bool value);
    partial void OnHasSearchedChanged(bool value);
    partial void OnSearchIndexIndicatorTextChanged(string value);
}
