/*
 * Provides a window for managing a library of stock platforms. When it opens, it loads the
 * platforms from IStockLibraryService into StockPlatforms. Selecting a platform copies its name
 * and URL into draft properties that the view binds to, with the window acting as its own
 * DataContext. Save and Delete send the drafts or the selected id to the service, then reload the
 * list and raise LibraryChanged. Validation messages and exception messages from the service are
 * shown in StatusText and not rethrown.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

public partial class StockManagerWindow : Window, INotifyPropertyChanged
{
    private readonly IStockLibraryService _stockLibraryService;
    private StockPlatformRecord? _selectedStockPlatform;
    private string _stockNameDraft = string.Empty;
    private string _publicPortfolioUrlDraft = string.Empty;
    private string _statusText = Localizer.Tr("StockManagerWindowCb_LibraryLoaded");
    /// <summary>
    /// Set only while SyncDraftFromSelection writes the drafts, so a nested call during that write
    /// returns at once.
    /// </summary>
    private bool _suppressDraftUpdates;

    /// <summary>
    /// Loading waits for the Opened event, so the service is not queried until the window is shown.
    /// </summary>
    public StockManagerWindow(IStockLibraryService stockLibraryService)
    {
        InitializeComponent();
        DataContext = this;
        _stockLibraryService = stockLibraryService;
        Opened += StockManagerWindow_Opened;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? LibraryChanged;

    public ObservableCollection<StockPlatformRecord> StockPlatforms { get; } = [];

    /// <summary>
    /// Uses reference equality, so assigning the same instance does nothing. A reloaded object with
    /// the same id still counts as a change and overwrites the drafts.
    /// </summary>
    public StockPlatformRecord? SelectedStockPlatform
    {
        get => _selectedStockPlatform;
        set
        {
            if (ReferenceEquals(_selectedStockPlatform, value))
            {
                return;
            }

            _selectedStockPlatform = value;
            OnPropertyChanged();
            SyncDraftFromSelection();
        }
    }

    public string StockNameDraft
    {
        get => _stockNameDraft;
        set
        {
            if (_stockNameDraft != value)
            {
                _stockNameDraft = value;
                OnPropertyChanged();
            }
        }
    }

    public string PublicPortfolioUrlDraft
    {
        get => _publicPortfolioUrlDraft;
        set
        {
            if (_publicPortfolioUrlDraft != value)
            {
                _publicPortfolioUrlDraft = value;
                OnPropertyChanged();
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set
        {
            if (_statusText != value)
            {
                _statusText = value;
                OnPropertyChanged();
            }
        }
    }

    private async void StockManagerWindow_Opened(object? sender, EventArgs e)
    {
        try
        {
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
    }

    /// <summary>
    /// Refills the existing collection in place, because StockPlatforms is get-only and bound by
    /// the view. If selectId is given but not found, the selection becomes null. Without selectId,
    /// the first item is selected.
    /// </summary>
    private async Task ReloadAsync(Guid? selectId = null)
    {
        var platforms = await _stockLibraryService.GetStockPlatformsAsync(false);
        StockPlatforms.Clear();
        foreach (var platform in platforms)
        {
            StockPlatforms.Add(platform);
        }

        SelectedStockPlatform = selectId != null
            ? StockPlatforms.FirstOrDefault(item => item.StockPlatformId == selectId.Value)
            : StockPlatforms.FirstOrDefault();

        // Drafts are cleared here because the setter skips SyncDraftFromSelection when the
        // selection was already null.
        if (SelectedStockPlatform == null)
        {
            StockNameDraft = string.Empty;
            PublicPortfolioUrlDraft = string.Empty;
        }
    }

    /// <summary>
    /// Overwrites both drafts from the current selection and uses empty strings when nothing is
    /// selected.
    /// </summary>
    private void SyncDraftFromSelection()
    {
        if (_suppressDraftUpdates)
        {
            return;
        }

        _suppressDraftUpdates = true;
        try
        {
            StockNameDraft = SelectedStockPlatform?.DisplayName ?? string.Empty;
            PublicPortfolioUrlDraft = SelectedStockPlatform?.PublicPortfolioUrl ?? string.Empty;
        }
        finally
        {
            _suppressDraftUpdates = false;
        }
    }

    private void RaiseLibraryChanged()
    {
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only a left-button press on the title bar starts dragging the window.
    /// </summary>
    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// A null selection makes the next save build a new record. The drafts are cleared directly
    /// because the setter returns early if nothing was selected.
    /// </summary>
    private void NewButton_Click(object? sender, RoutedEventArgs e)
    {
        SelectedStockPlatform = null;
        StockNameDraft = string.Empty;
        PublicPortfolioUrlDraft = string.Empty;
        StatusText = Localizer.Tr("StockManagerWindowCb_NewDraft");
    }

    private async void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        // The name is checked for blank input but saved untrimmed. The URL is trimmed and must be
        // absolute when present. For example, "  " passes as no URL, but "example" fails.
        if (string.IsNullOrWhiteSpace(StockNameDraft))
        {
            StatusText = Localizer.Tr("StockManagerWindowCb_NameEmpty");
            return;
        }

        var url = PublicPortfolioUrlDraft.Trim();
        if (!string.IsNullOrWhiteSpace(url) && !Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            StatusText = Localizer.Tr("StockManagerWindowCb_UrlInvalid");
            return;
        }

        try
        {
            // Copies the selected record rather than editing the listed instance, so a failed save
            // leaves the displayed item unchanged.
            var updated = SelectedStockPlatform == null
                ? new StockPlatformRecord()
                : new StockPlatformRecord
                {
                    StockPlatformId = SelectedStockPlatform.StockPlatformId,
                    DisplayName = SelectedStockPlatform.DisplayName,
                    PublicPortfolioUrl = SelectedStockPlatform.PublicPortfolioUrl,
                    CreatedUtc = SelectedStockPlatform.CreatedUtc,
                    UpdatedUtc = SelectedStockPlatform.UpdatedUtc,
                    IsDeleted = SelectedStockPlatform.IsDeleted,
                    DeletedUtc = SelectedStockPlatform.DeletedUtc
                };

            updated.DisplayName = StockNameDraft;
            // A blank URL is stored as null instead of an empty string.
            updated.PublicPortfolioUrl = string.IsNullOrWhiteSpace(url) ? null : url;

            var saved = await _stockLibraryService.SaveStockPlatformAsync(updated);
            // Reloading by the saved id reselects the saved record, which refreshes the drafts
            // from what the service returned.
            await ReloadAsync(saved.StockPlatformId);
            StatusText = Localizer.TrFormat("StockManagerWindowCb_SavedFormat", saved.EffectiveDisplayName);
            RaiseLibraryChanged();
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
    }

    private async void DeleteButton_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedStockPlatform == null)
        {
            return;
        }

        // The name is captured before deleting because ReloadAsync replaces the selection. After
        // deletion, the first remaining item becomes selected.
        var displayName = SelectedStockPlatform.EffectiveDisplayName;

        try
        {
            await _stockLibraryService.DeleteStockPlatformAsync(SelectedStockPlatform.StockPlatformId);
            await ReloadAsync();
            StatusText = Localizer.TrFormat("StockManagerWindowCb_DeletedFormat", displayName);
            RaiseLibraryChanged();
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so each setter can call this with no
    /// argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
