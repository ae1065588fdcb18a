/*
 * A window that shows the idle indexer service's state and lets the user change it. It sets its
 * own DataContext to itself, so the XAML binds to its properties. RefreshAsync reads a snapshot
 * and the excluded folders from the service, then rebuilds both observable collections and the
 * status properties. Each user action calls a service method, then refreshes, and shows any
 * exception in a modal dialog built in code. Service StateChanged events queue a refresh on the UI
 * thread until the window closes. While the _isRefreshing flag is set, refreshes cannot overlap
 * and checkbox handlers ignore the values the refresh itself writes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

public partial class IdleIndexerWindow : Window, INotifyPropertyChanged
{
	private readonly IIdleIndexerService _idleIndexerService;
	/// <summary>
	/// Set only while RefreshAsync runs. CanStartRebuildAll and CanRemoveExcludedFolder read it,
	/// but no setter raises a change for it, so RefreshAsync raises those two itself when it
	/// finishes.
	/// </summary>
	private bool _isRefreshing;
	private bool _isRebuildAllActive;
	private bool _hasCatalogsAvailable;
	/// <summary>
	/// Placeholder text shown until the first refresh completes.
	/// </summary>
	private string _currentFolderText = Localizer.Tr("IdleIndexerWindowCb_CurrentIdle");
	private string _statusText = Localizer.Tr("IdleIndexerWindowCb_StatusIdle");
	private string _rebuildAllProgressText = string.Empty;
	private ExcludedFolderItem? _selectedExcludedFolder;

	public IdleIndexerWindow(IIdleIndexerService idleIndexerService)
	{
		InitializeComponent();
		_idleIndexerService = idleIndexerService;
		// Bindings in the XAML resolve against this window's own properties.
		DataContext = this;
		Opened += IdleIndexerWindow_Opened;
		Closed += IdleIndexerWindow_Closed;
		// The subscription is removed in the Closed handler. Without that, the service would keep
		// a reference to the closed window and keep queueing refreshes for it.
		_idleIndexerService.StateChanged += IdleIndexerService_StateChanged;
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	public ObservableCollection<IdleIndexerResourceItem> IdleIndexerResources { get; } = new();
	public ObservableCollection<ExcludedFolderItem> ExcludedFolders { get; } = new();

	public string CurrentFolderText
	{
		get => _currentFolderText;
		private set => SetField(ref _currentFolderText, value);
	}

	public string StatusText
	{
		get => _statusText;
		private set => SetField(ref _statusText, value);
	}

	public bool IsRebuildAllActive
	{
		get => _isRebuildAllActive;
		private set
		{
			// SetField returns false for an unchanged value, so the dependent notification is
			// skipped too.
			if (!SetField(ref _isRebuildAllActive, value))
			{
				return;
			}

			// CanStartRebuildAll is computed, so bindings re-read it only when a change is raised
			// for it here.
			OnPropertyChanged(nameof(CanStartRebuildAll));
		}
	}

	public bool HasCatalogsAvailable
	{
		get => _hasCatalogsAvailable;
		private set
		{
			if (!SetField(ref _hasCatalogsAvailable, value))
			{
				return;
			}

			OnPropertyChanged(nameof(CanStartRebuildAll));
		}
	}

	/// <summary>
	/// All three conditions must hold. For example, while a refresh is running the value is false,
	/// even when catalogs exist and no rebuild is active.
	/// </summary>
	public bool CanStartRebuildAll =>
		HasCatalogsAvailable &&
		!IsRebuildAllActive &&
		!_isRefreshing;

	public string RebuildAllProgressText
	{
		get => _rebuildAllProgressText;
		private set
		{
			if (!SetField(ref _rebuildAllProgressText, value))
			{
				return;
			}

			OnPropertyChanged(nameof(IsRebuildAllProgressVisible));
		}
	}

	/// <summary>
	/// RefreshAsync sets the progress text to empty when no rebuild is active, which hides the
	/// progress area.
	/// </summary>
	public bool IsRebuildAllProgressVisible => !string.IsNullOrWhiteSpace(RebuildAllProgressText);

	public ExcludedFolderItem? SelectedExcludedFolder
	{
		get => _selectedExcludedFolder;
		set
		{
			if (!SetField(ref _selectedExcludedFolder, value))
			{
				return;
			}

			OnPropertyChanged(nameof(CanRemoveExcludedFolder));
		}
	}

	public bool CanRemoveExcludedFolder => SelectedExcludedFolder != null && !_isRefreshing;

	/// <summary>
	/// An async void event handler, so exceptions are caught here and shown rather than left
	/// unhandled.
	/// </summary>
	private async void IdleIndexerWindow_Opened(object? sender, EventArgs e)
	{
		try
		{
			await RefreshAsync();
		}
		catch (Exception ex)
		{
			await ShowInfoAsync(ex.Message);
		}
	}

	private void IdleIndexerWindow_Closed(object? sender, EventArgs e)
	{
		_idleIndexerService.StateChanged -= IdleIndexerService_StateChanged;
	}

	private void IdleIndexerService_StateChanged(object? sender, EventArgs e)
	{
		// Refresh touches controls and collections, so it is moved onto the UI thread. If a
		// refresh is already running, the queued one returns at once.
		global::Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = RefreshAsync());
	}

	private async Task RefreshAsync()
	{
		// A call that arrives while another refresh is awaiting returns without doing anything, so
		// that update is dropped rather than queued.
		if (_isRefreshing)
		{
			return;
		}

		try
		{
			_isRefreshing = true;
			var snapshot = await _idleIndexerService.GetSnapshotAsync();
			// Setting IsChecked fires the checkbox changed handler. Because _isRefreshing is set,
			// that handler returns without calling SetEnabledAsync again.
			ServiceEnabledCheckBox.IsChecked = snapshot.IsEnabled;
			// True if any resource has a CatalogId. An empty resource list gives false, which
			// blocks a rebuild-all.
			HasCatalogsAvailable = snapshot.Resources.Any(resource => resource.CatalogId.HasValue);
			IsRebuildAllActive = snapshot.RebuildAllActive;
			// Three cases: no active rebuild gives an empty string (hidden); an active rebuild
			// with no current path gives the waiting message; otherwise the message names the
			// catalog path.
			RebuildAllProgressText = snapshot.RebuildAllActive
				? string.IsNullOrWhiteSpace(snapshot.CurrentSearchRebuildCatalogPath)
					? "Waiting for idle window to continue rebuilding search indexes..."
					: $"Rebuilding search index: {snapshot.CurrentSearchRebuildCatalogPath}"
				: string.Empty;
			CurrentFolderText = string.IsNullOrWhiteSpace(snapshot.CurrentFolderPath)
				? Localizer.Tr("IdleIndexerWindowCb_CurrentIdle")
				: Localizer.TrFormat("IdleIndexerWindowCb_CurrentFormat", snapshot.CurrentFolderPath);
			StatusText = snapshot.IsBusy
				? $"Status: running | Last cycle: {FormatDate(snapshot.LastCycleUtc)}"
				: $"Status: idle | Last cycle: {FormatDate(snapshot.LastCycleUtc)}";

			// The lists are cleared and refilled with new item objects on every refresh, so a
			// selection held by reference would point at a stale item.
			IdleIndexerResources.Clear();
			foreach (var resource in snapshot.Resources)
			{
				IdleIndexerResources.Add(new IdleIndexerResourceItem(resource));
			}

			var excludedFolders = await _idleIndexerService.GetExcludedFoldersAsync();
			ExcludedFolders.Clear();
			foreach (var folder in excludedFolders)
			{
				ExcludedFolders.Add(new ExcludedFolderItem(folder));
			}

			// The selection is restored by matching paths case-insensitively, so "C:\Data" matches
			// "c:\data". If the folder is gone, FirstOrDefault returns null and the selection
			// clears.
			if (SelectedExcludedFolder != null)
			{
				SelectedExcludedFolder = ExcludedFolders.FirstOrDefault(item =>
					string.Equals(item.Path, SelectedExcludedFolder.Path, StringComparison.OrdinalIgnoreCase));
			}
		}
		finally
		{
			// Runs even if a service call throws, so the flag cannot stay set. The two computed
			// properties are then raised because they depend on the flag.
			_isRefreshing = false;
			OnPropertyChanged(nameof(CanStartRebuildAll));
			OnPropertyChanged(nameof(CanRemoveExcludedFolder));
		}
	}

	private async void ServiceEnabledCheckBox_Changed(object? sender, RoutedEventArgs e)
	{
		// Skips events fired while the window is still loading, and changes that RefreshAsync
		// itself makes.
		if (!IsLoaded || _isRefreshing)
		{
			return;
		}

		try
		{
			// IsChecked is a nullable bool; only true enables the service, while null or false
			// disables it.
			await _idleIndexerService.SetEnabledAsync(ServiceEnabledCheckBox.IsChecked == true);

			await RefreshAsync();
		}
		catch (Exception ex)
		{
			await ShowInfoAsync(ex.Message);
		}
	}

	private async void RefreshButton_Click(object? sender, RoutedEventArgs e)
	{
		try
		{
			await RefreshAsync();
		}
		catch (Exception ex)
		{
			await ShowInfoAsync(ex.Message);
		}
	}

	private async void RunNowButton_Click(object? sender, RoutedEventArgs e)
	{
		try
		{
			// Awaited before refreshing, so the snapshot is read only after the run call has
			// returned.
			await _idleIndexerService.RunOnceAsync();
			await RefreshAsync();
		}
		catch (Exception ex)
		{
			await ShowInfoAsync(ex.Message);
		}
	}

	private async void RebuildAllSearchIndexesCheckBox_Checked(object? sender, RoutedEventArgs e)
	{
		// Acts only when the box has just become checked and a rebuild may start; any other change
		// returns without a service call.
		if (!IsLoaded || _isRefreshing || !CanStartRebuildAll || RebuildAllSearchIndexesCheckBox.IsChecked != true)
		{
			return;
		}

		try
		{
			await _idleIndexerService.StartRebuildAllSearchIndexesAsync();
			await RefreshAsync();
		}
		catch (Exception ex)
		{
			await ShowInfoAsync(ex.Message);
		}
	}

	private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
	{
		// Only a left-button press starts moving the window from the custom title bar.
		if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
		{
			BeginMoveDrag(e);
		}
	}

	private void CloseButton_Click(object? sender, RoutedEventArgs e)
	{
		Close();
	}

	private async void ToggleResourceButton_Click(object? sender, RoutedEventArgs e)
	{
		// Each row's button carries its row item in Tag; a sender without one is ignored.
		if (sender is not Control { Tag: IdleIndexerResourceItem resource })
		{
			return;
		}

		try
		{
			// Sends the opposite of the enabled state captured at the last refresh.
			await _idleIndexerService.SetResourceEnabledAsync(resource.FolderPath, !resource.IsEnabled);
			await RefreshAsync();
		}
		catch (Exception ex)
		{
			await ShowInfoAsync(ex.Message);
		}
	}

	private async void AddExcludedFolderButton_Click(object? sender, RoutedEventArgs e)
	{
		var storageProvider = StorageProvider;
		var picker = new FolderPickerOpenOptions
		{
			Title = Localizer.Tr("IdleIndexerWindowCb_SelectFolder_Title"),
			AllowMultiple = false
		};
		var result = await storageProvider.OpenFolderPickerAsync(picker);
		// A cancelled picker gives an empty result, and TryGetLocalPath can return null for a
		// non-local item. Either way the handler stops without calling the service.
		var folderPath = result.Count > 0 ? result[0].TryGetLocalPath() : null;
		if (string.IsNullOrWhiteSpace(folderPath))
		{
			return;
		}

		try
		{
			// The impact check runs first. An already excluded folder shows a notice and stops. An
			// indexed catalog needs confirmation, and cancelling stops; confirming passes
			// removeIndexedCatalog as true.
			var impact = await _idleIndexerService.GetExcludeFolderImpactAsync(folderPath);
			if (impact.IsAlreadyExcluded)
			{
				await ShowInfoAsync("This folder is already excluded.");
				return;
			}

			var removeIndexedCatalog = false;
			if (impact.IsIndexedCatalog)
			{
				var confirmed = await ShowConfirmAsync(
					Localizer.Tr("IdleIndexerWindow_Dialog_RemoveIndexedCatalog_Message"));
				if (!confirmed)
				{
					return;
				}

				removeIndexedCatalog = true;
			}

			await _idleIndexerService.AddExcludedFolderAsync(folderPath, removeIndexedCatalog);
			await RefreshAsync();
		}
		catch (Exception ex)
		{
			await ShowInfoAsync(ex.Message);
		}
	}

	private async void RemoveExcludedFolderButton_Click(object? sender, RoutedEventArgs e)
	{
		if (SelectedExcludedFolder == null)
		{
			return;
		}

		try
		{
			await _idleIndexerService.RemoveExcludedFolderAsync(SelectedExcludedFolder.Path);
			await RefreshAsync();
		}
		catch (Exception ex)
		{
			await ShowInfoAsync(ex.Message);
		}
	}

	private static string FormatDate(DateTime? value)
	{
		// A null date shows "-". The UTC value is converted to local time and formatted with a
		// fixed day.month.year pattern.
		return value?.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture) ?? "-";
	}

	/// <summary>
	/// Shared with the row item classes. Looks up the key for the current theme variant, and
	/// returns a new solid brush of the fallback color when there is no application, the key is
	/// missing, or the resource is not a brush.
	/// </summary>
	internal static IBrush ResolveBrush(string key, Color fallback)
	{
		return Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var resource) == true &&
			resource is IBrush brush
				? brush
				: new SolidColorBrush(fallback);
	}

	private Task ShowInfoAsync(string message)
	{
		return ShowMessageDialogAsync(message, confirm: false);
	}

	private Task<bool> ShowConfirmAsync(string message)
	{
		return ShowMessageDialogAsync(message, confirm: true);
	}

	/// <summary>
	/// The button lambdas capture dialog before it is assigned; it is set before the dialog is
	/// shown, so no click can see null. Only the confirm OK button sets result to true.
	/// </summary>
	private async Task<bool> ShowMessageDialogAsync(string message, bool confirm)
	{
		var result = false;
		Window? dialog = null;

		var buttons = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right,
			Spacing = 8
		};
		if (confirm)
		{
			// Cancel is marked IsCancel so Escape returns false; OK is IsDefault so Enter
			// confirms.
			buttons.Children.Add(MakeButton("Cancel", () => dialog!.Close(), isCancel: true));
			buttons.Children.Add(MakeButton("OK", () => { result = true; dialog!.Close(); }, isDefault: true));
		}
		else
		{
			// In info mode a single OK button is both default and cancel, so Enter or Escape
			// dismisses it. The false result goes unused by ShowInfoAsync callers.
			buttons.Children.Add(MakeButton("OK", () => dialog!.Close(), isDefault: true, isCancel: true));
		}

		dialog = new Window
		{
			Title = Localizer.Tr("IdleIndexerWindowCb_Title"),
			Width = 440,
			SizeToContent = SizeToContent.Height,
			CanResize = false,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			Background = ResolveBrush("AppWindowBackgroundBrush", Color.FromRgb(35, 35, 38))
		};
		dialog.Content = new StackPanel
		{
			Margin = new Thickness(18),
			Spacing = 16,
			Children =
			{
				new TextBlock
				{
					Text = message,
					TextWrapping = TextWrapping.Wrap
				},
				buttons
			}
		};

		// Modal to this window; closing through the dialog's own title bar leaves result false.
		await dialog.ShowDialog(this);
		return result;
	}

	private static Button MakeButton(string text, Action onClick, bool isDefault = false, bool isCancel = false)
	{
		var button = new Button
		{
			Content = text,
			MinWidth = 96,
			Padding = new Thickness(14, 6),
			IsDefault = isDefault,
			IsCancel = isCancel
		};
		button.Click += (_, _) => onClick();
		return button;
	}

	private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}

	/// <summary>
	/// Uses default equality: strings compare by value, while ExcludedFolderItem, which has no
	/// Equals override, compares by reference. The caller's member name becomes the raised property
	/// name.
	/// </summary>
	private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
		{
			return false;
		}

		field = value;
		OnPropertyChanged(propertyName);
		return true;
	}

	/// <summary>
	/// An immutable row model. All display text and brushes are worked out once in the constructor
	/// from a single resource snapshot.
	/// </summary>
	public sealed class IdleIndexerResourceItem
	{
		public IdleIndexerResourceItem(IdleIndexerResourceSnapshot snapshot)
		{
			var accentBrush = ResolveBrush("AppSelectionBorderBrush", Color.FromRgb(120, 183, 255));
			var secondaryBrush = ResolveBrush("AppSecondaryForegroundBrush", Color.FromRgb(184, 184, 189));
			var disabledBrush = new SolidColorBrush(Color.FromRgb(224, 108, 117));
			FolderPath = snapshot.FolderPath;
			IsEnabled = snapshot.IsEnabled;
			EnabledText = snapshot.IsEnabled ? "Yes" : "No";
			LastAttemptText = FormatDate(snapshot.LastAttemptUtc);
			LastSuccessText = FormatDate(snapshot.LastSuccessUtc);
			ActionText = snapshot.IsEnabled ? "Disable" : "Enable";
			SearchIndexProgressPercent = snapshot.SearchIndexProgressPercent;
			// A total of zero gives "Preparing..."; 40 of 200 processed gives "40/200 files".
			SearchIndexProgressText = snapshot.SearchIndexTotalFiles > 0
				? $"{snapshot.SearchIndexProcessedFiles}/{snapshot.SearchIndexTotalFiles} files"
				: "Preparing...";
			// The progress bar shows only in the Building state.
			IsSearchIndexProgressVisible = snapshot.SearchIndexState == CatalogSearchIndexState.Building;
			switch (snapshot.SearchIndexState)
			{
				case CatalogSearchIndexState.Missing:
				case CatalogSearchIndexState.Outdated:
					SearchIndexStatusText = Localizer.Tr("IdleIndexerWindowCb_NeedsRebuild");
					SearchIndexStatusBrush = accentBrush;
					break;
				case CatalogSearchIndexState.Building:
					// A percentage of zero shows just "Updating"; 35 shows "Updating 35%".
					SearchIndexStatusText = snapshot.SearchIndexProgressPercent > 0
						? $"Updating {snapshot.SearchIndexProgressPercent}%"
						: "Updating";
					SearchIndexStatusBrush = accentBrush;
					break;
				case CatalogSearchIndexState.Ready:
					SearchIndexStatusText = Localizer.Tr("IdleIndexerWindowCb_Ready");
					SearchIndexStatusBrush = secondaryBrush;
					break;
				default:
					SearchIndexStatusText = "-";
					SearchIndexStatusBrush = secondaryBrush;
					break;
			}

			// Order of checks: disabled first (its reason, or "Disabled"), then the last error,
			// then ready if it ever succeeded, otherwise waiting for the first run. A disabled
			// resource that also has an error shows the disabled text.
			if (!snapshot.IsEnabled)
			{
				StatusText = snapshot.DisabledReason ?? "Disabled";
				StatusBrush = disabledBrush;
			}
			else if (!string.IsNullOrWhiteSpace(snapshot.LastError))
			{
				StatusText = snapshot.LastError;
				StatusBrush = disabledBrush;
			}
			else if (snapshot.LastSuccessUtc.HasValue)
			{
				StatusText = Localizer.Tr("IdleIndexerWindowCb_Ready");
				StatusBrush = secondaryBrush;
			}
			else
			{
				StatusText = Localizer.Tr("IdleIndexerWindowCb_WaitingFirstRun");
				StatusBrush = secondaryBrush;
			}
		}

		public string FolderPath { get; }
		public bool IsEnabled { get; }
		public string EnabledText { get; }
		public string LastAttemptText { get; }
		public string LastSuccessText { get; }
		public string StatusText { get; }
		public IBrush StatusBrush { get; }
		public string SearchIndexStatusText { get; }
		public IBrush SearchIndexStatusBrush { get; }
		public int SearchIndexProgressPercent { get; }
		public string SearchIndexProgressText { get; }
		public bool IsSearchIndexProgressVisible { get; }
		public string ActionText { get; }
	}

	/// <summary>
	/// A row for one excluded folder. Its creation time uses the same local-time pattern as
	/// FormatDate.
	/// </summary>
	public sealed class ExcludedFolderItem
	{
		public ExcludedFolderItem(ExcludedFolderRecord record)
		{
			Path = record.Path;
			CreatedUtcText = record.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture);
		}

		public string Path { get; }
		public string CreatedUtcText { get; }
	}
}
