/*
 * A dialog that attaches one chosen release document to a fixed list of image file paths. The
 * constructor builds three scope choices, binds the window to itself and waits until the window
 * opens to load documents. LoadDocumentsAsync fills the document list and preselects the first
 * entry. The attach button sends the paths, document id and scope code to the image release
 * service and closes with true on success, while cancel and close close with false. Setters go
 * through SetField so bindings refresh, and computed properties such as ScopeDescription and
 * CanAttach are raised by hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

public partial class ReleaseBatchAttachWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// One scope choice: Code is the string handed to the attach call, and ToString returns
    /// DisplayName so a list can show it without a template.
    /// </summary>
    public sealed class ScopeOption
    {
        public required string Code { get; init; }
        public required string DisplayName { get; init; }
        public required string Description { get; init; }
        public override string ToString() => DisplayName;
    }

    private readonly IReleaseLibraryService _library;
    private readonly IImageReleaseService _imageRelease;
    private readonly IReadOnlyList<string> _filePaths;
    private ScopeOption _selectedScope;
    private ReleaseDocumentRecord? _selectedReleaseDocument;

    public ObservableCollection<ScopeOption> Scopes { get; } = new();
    public ObservableCollection<ReleaseDocumentRecord> AvailableReleaseDocuments { get; } = new();

    private string _selectionSummary = string.Empty;
    private string _statusText = string.Empty;

    public ReleaseBatchAttachWindow(
        IReleaseLibraryService library,
        IImageReleaseService imageRelease,
        IReadOnlyList<string> filePaths)
    {
        InitializeComponent();

        _library = library;
        _imageRelease = imageRelease;
        _filePaths = filePaths;

        // Filled before DataContext is set, so the first binding pass already sees all three
        // entries; "image" comes first because the next lines select Scopes[0] as the default.
        Scopes = new ObservableCollection<ScopeOption>
        {
            new() { Code = "image", DisplayName = "Per image", Description = "Attach independently to each selected image." },
            new() { Code = "batch", DisplayName = "Batch", Description = "Attach as one batch covering the selection." },
            new() { Code = "all", DisplayName = "All (catalog-wide)", Description = "Mark the document as covering all images." },
        };
        DataContext = this;
        SelectedScope = Scopes[0];
        SelectionSummary = $"{_filePaths.Count} image(s) selected.";

        // Documents load only once the window is shown; the handler is effectively async void, so
        // LoadDocumentsAsync catches its own errors and reports them through StatusText.
        Opened += async (_, _) => await LoadDocumentsAsync();
    }

    public string SelectionSummary
    {
        get => _selectionSummary;
        private set => SetField(ref _selectionSummary, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public ScopeOption SelectedScope
    {
        get => _selectedScope;
        set
        {
            // SetField returns true only on a real change, so the computed ScopeDescription is
            // re-raised just then, since it has no setter of its own.
            if (SetField(ref _selectedScope, value))
                OnPropertyChanged(nameof(ScopeDescription));
        }
    }

    public string ScopeDescription => SelectedScope?.Description ?? string.Empty;

    public ReleaseDocumentRecord? SelectedReleaseDocument
    {
        get => _selectedReleaseDocument;
        set
        {
            // CanAttach depends on this value, so a changed selection must also notify CanAttach
            // for the attach button's binding to update.
            if (SetField(ref _selectedReleaseDocument, value))
                OnPropertyChanged(nameof(CanAttach));
        }
    }

    /// <summary>
    /// Both conditions must hold: with zero paths this stays false even when a document is
    /// selected.
    /// </summary>
    public bool CanAttach => SelectedReleaseDocument != null && _filePaths.Count > 0;

    private async Task LoadDocumentsAsync()
    {
        try
        {
            var docs = await _library.GetReleaseDocumentsAsync();
            AvailableReleaseDocuments.Clear();
            foreach (var d in docs)
                AvailableReleaseDocuments.Add(d);
            // FirstOrDefault yields null when the list is empty, which keeps CanAttach false.
            SelectedReleaseDocument = AvailableReleaseDocuments.FirstOrDefault();
            if (AvailableReleaseDocuments.Count == 0)
                StatusText = Localizer.Tr("ReleaseBatchAttachWindowCb_NoDocuments");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load release documents for batch attach.");
            StatusText = Localizer.TrFormat("ReleaseBatchAttachWindowCb_LoadFailedFormat", ex.Message);
        }
    }

    private async void AttachButton_Click(object? sender, RoutedEventArgs e)
    {
        var doc = SelectedReleaseDocument;
        // Repeats the CanAttach checks, so a click that reaches the handler without a document or
        // paths does nothing.
        if (doc == null || _filePaths.Count == 0) return;
        // Falls back to the "image" code when no scope is selected.
        var scope = SelectedScope?.Code ?? "image";

        try
        {
            StatusText = Localizer.Tr("ReleaseBatchAttachWindowCb_Attaching");
            await _imageRelease.AttachReleaseToPathsAsync(
                _filePaths,
                doc.ReleaseDocumentId,
                scope,
                null,
                null,
                null);
            // Reached only after the service call completes; on an exception the window stays open
            // and shows the error, so the user can try again.
            Close(true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Batch release attach failed.");
            StatusText = Localizer.TrFormat("ReleaseBatchAttachWindowCb_AttachFailedFormat", ex.Message);
        }
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag from the custom title bar.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value returns false without raising PropertyChanged, which also stops the
        // dependent notifications above.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
