/*
 * Holds the astro session window's state and its scan, analyse, register, join and separate
 * actions. The window is its own DataContext. ReloadAsync runs when the window opens, reads every
 * session with its frames, frame analyses and registrations into view models, and restores the
 * selection. Each button handler passes RunAsync a title and a callback that maps the service's
 * progress to done, total and file name, and returns a finished message or null. Setting
 * SelectedSession or IsBusy raises the command-state and summary properties that depend on them.
 * Closing the window cancels whatever token source _running holds.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using SytaRio.Data.Repositories;
using SytaRio.Services.Astro;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// The window's state: the catalogue it works on, the services and stores it reads and writes, the
/// sessions with the selected one, and the busy/progress/status values its controls bind to.
/// </summary>
public partial class AstroSessionWindow
{
    private readonly string _catalogFolder;
    private readonly IAstroSessionService _sessions;
    private readonly IAstroCatalogAnalysisService _analysis;
    private readonly IAstroRegistrationService _registration;
    private readonly IAstroIntegrationService _integration;
    private readonly AstroSessionRepository _sessionRepository;
    private readonly AstroFrameAnalysisRepository _analysisRepository;
    private readonly AstroRegistrationRepository _registrationRepository;
    private readonly AstroIntegrationRepository _integrationRepository;
    /// <summary>
    /// Read and cleared by the first ReloadAsync that sees it, so a frame is revealed at most once,
    /// however often the window reloads.
    /// </summary>
    private string? _revealFramePath;
    private CancellationTokenSource? _running;
    private AstroSessionViewModel? _selectedSession;
    private bool _isBusy;
    private bool _isIndeterminate;
    private double _progress;
    private string _statusText = string.Empty;
    private string _explanationText = string.Empty;
    private bool _hasSelection;

    public AstroSessionWindow(
        string catalogFolder,
        IAstroSessionService sessions,
        IAstroCatalogAnalysisService analysis,
        IAstroRegistrationService registration,
        IAstroIntegrationService integration,
        AstroSessionRepository sessionRepository,
        AstroFrameAnalysisRepository analysisRepository,
        AstroRegistrationRepository registrationRepository,
        AstroIntegrationRepository integrationRepository,
        string? revealFramePath = null)
    {
        _catalogFolder = catalogFolder;
        _sessions = sessions;
        _analysis = analysis;
        _registration = registration;
        _integration = integration;
        _sessionRepository = sessionRepository;
        _analysisRepository = analysisRepository;
        _registrationRepository = registrationRepository;
        _integrationRepository = integrationRepository;
        _revealFramePath = revealFramePath;
        InitializeComponent();
        DataContext = this;
        // The handler awaits ReloadAsync and catches nothing itself. Errors are caught inside
        // ReloadAsync and written to StatusText.
        Opened += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        // Closing while work runs stops the work; what was finished stays in the catalogue.
        Closing += (_, _) => _running?.Cancel();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<AstroSessionViewModel> Sessions { get; } = [];

    public AstroSessionViewModel? SelectedSession
    {
        get => _selectedSession;
        set
        {
            // Reference equality is used, so a new view model with the same session key still
            // counts as a change. ReloadAsync relies on this after rebuilding the list.
            if (ReferenceEquals(_selectedSession, value))
                return;
            _selectedSession = value;
            Raise();
            // Frames depends on the selection, so the grid has to be told its source changed.
            Raise(nameof(Frames));
            RaiseCommandStates();
            RaiseSummary();
        }
    }

    /// <summary>
    /// With no selection, the grid gets an empty list instead of null.
    /// </summary>
    public IReadOnlyList<AstroFrameRowViewModel> Frames =>
        _selectedSession?.Frames ?? (IReadOnlyList<AstroFrameRowViewModel>)Array.Empty<AstroFrameRowViewModel>();

    public bool HasNoSessions => Sessions.Count == 0;

    public bool CanScan => !IsBusy;

    /// <summary>
    /// While IsBusy, every selection-based command reads false, even with a session selected.
    /// </summary>
    public bool HasSelectedSession => !IsBusy && _selectedSession is not null;

    /// <summary>Another session is needed to join the selected one to.</summary>
    public bool CanAddSession => HasSelectedSession && Sessions.Count > 1;

    /// <summary>Only a session the user joined by hand can be taken apart again.</summary>
    public bool CanSeparateSession => HasSelectedSession && _selectedSession!.IsJoined;

    public bool CanIntegrate => !IsBusy && _selectedSession?.CanIntegrate == true;

    public string IntegrationBlockedReason => _selectedSession?.IntegrationBlockedReason ?? string.Empty;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy == value)
                return;
            _isBusy = value;
            Raise();
            RaiseCommandStates();
            RaiseSummary();
        }
    }

    public bool IsIndeterminate { get => _isIndeterminate; private set => Set(ref _isIndeterminate, value); }

    public double Progress { get => _progress; private set => Set(ref _progress, value); }

    /// <summary>
    /// A null status is stored as empty text, so bindings never see null.
    /// </summary>
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value ?? string.Empty); }

    public string ExplanationText { get => _explanationText; private set => Set(ref _explanationText, value ?? string.Empty); }

    /// <summary>Whether any frame row is selected; the keep/reject buttons follow it.</summary>
    public bool HasSelection { get => _hasSelection; private set => Set(ref _hasSelection, value); }

    /// <summary>
    /// Skips the store and the event when the value is unchanged. CallerMemberName fills in the
    /// calling property's name, so Progress raises "Progress".
    /// </summary>
    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        Raise(name);
    }

    /// <summary>
    /// Only these four are raised here; SelectedSession and IsBusy also call RaiseSummary.
    /// </summary>
    private void RaiseCommandStates()
    {
        Raise(nameof(CanScan));
        Raise(nameof(HasSelectedSession));
        Raise(nameof(CanAddSession));
        Raise(nameof(CanSeparateSession));
    }

    private Control BuildSessionListItem() => NameAndTypicalTemplate.Build(null)!;

    /// <summary>
    /// Reads the sessions, their frames, measurements and registrations from the catalogue again,
    /// keeping the selected session (by key) where it still exists. A frame to reveal selects its
    /// session and row once.
    /// </summary>
    private async Task ReloadAsync()
    {
        // The key is taken before the list is replaced, because the old view model objects are
        // discarded.
        var selectedKey = _selectedSession?.SessionKey;
        try
        {
            // The database path is resolved with createIfMissing set, and each session's analyses
            // and registrations are read from it by session key.
            var database = CatalogStoragePathResolver.ResolveDatabasePath(_catalogFolder, createIfMissing: true);
            var loaded = new List<AstroSessionViewModel>();
            // Sessions are loaded one after another, and each one costs three further reads before
            // the next is started.
            foreach (var session in await _sessions.GetSessionsAsync(_catalogFolder).ConfigureAwait(true))
            {
                var frames = await _sessions.GetFramesAsync(_catalogFolder, session.SessionId).ConfigureAwait(true);
                var analyses = await _analysisRepository.GetBySessionAsync(database, session.SessionKey).ConfigureAwait(true);
                var registrations = await _registrationRepository.GetBySessionAsync(database, session.SessionKey).ConfigureAwait(true);
                loaded.Add(new AstroSessionViewModel(session, analyses, registrations, frames));
            }

            // The visible list is replaced only after every session has loaded. If a read throws,
            // the old list and selection stay as they were.
            Sessions.Clear();
            foreach (var session in loaded)
                Sessions.Add(session);
            Raise(nameof(HasNoSessions));

            AstroFrameRowViewModel? revealRow = null;
            AstroSessionViewModel? selected = null;
            if (_revealFramePath is { } reveal)
            {
                _revealFramePath = null;
                // For example, catalogue folder C:\Cat and frame C:\Cat\N1\f1.fits give
                // N1\f1.fits, which is matched against RelativePath without regard to case.
                var relative = Path.GetRelativePath(_catalogFolder, reveal);
                foreach (var session in Sessions)
                {
                    revealRow = session.Frames.FirstOrDefault(f => string.Equals(f.RelativePath, relative, StringComparison.OrdinalIgnoreCase));
                    if (revealRow is not null)
                    {
                        selected = session;
                        break;
                    }
                }
            }

            // The session holding the revealed frame wins. Otherwise the session with the earlier
            // key is chosen, then the first session. An empty list leaves no selection.
            selected ??= Sessions.FirstOrDefault(s => string.Equals(s.SessionKey, selectedKey, StringComparison.Ordinal))
                ?? Sessions.FirstOrDefault();
            // The list is new, so the old selection object is gone even when the key is the same.
            _selectedSession = null;
            SelectedSession = selected;
            if (revealRow is not null)
            {
                // The row is selected and scrolled into view only after SelectedSession has
                // switched the grid to that session's frames.
                FramesGrid.SelectedItem = revealRow;
                FramesGrid.ScrollIntoView(revealRow, null);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[ASTRO] The sessions of {Folder} could not be read.", _catalogFolder);
            // A failed read keeps the earlier list and shows the exception's message as status.
            StatusText = ex.Message;
        }
    }

    private async void ScanButton_Click(object? sender, RoutedEventArgs e)
    {
        await RunAsync(Localizer.Tr("Astro_Action_Scan"),
            async (progress, ct) =>
            {
                // The scan covers the whole catalogue, not just the selected session, and reports
                // examined and total file counts.
                var result = await _sessions.RescanAsync(_catalogFolder,
                    new Progress<AstroSessionScanProgress>(p => progress(p.Examined, p.Total, p.CurrentFileName ?? string.Empty, null)),
                    ct).ConfigureAwait(true);
                return string.Format(CultureInfo.CurrentCulture, Localizer.Tr("Astro_Done_Scan_Format"),
                    result.SessionsWritten, result.FramesExamined);
            }).ConfigureAwait(true);
    }

    private async void AnalyseButton_Click(object? sender, RoutedEventArgs e)
    {
        // The selection is captured before the run, so changing it during the run does not switch
        // which session is analysed.
        var session = _selectedSession;
        if (session is null) return;
        await RunAsync(Localizer.Tr("Astro_Action_Analyse"),
            async (progress, ct) =>
            {
                var result = await _analysis.AnalyzeAsync(_catalogFolder,
                    new Progress<AstroAnalysisProgress>(p => progress(p.Analyzed + p.Skipped, p.Total, p.CurrentFileName ?? string.Empty, null)),
                    force: false, sessionKey: session.SessionKey, ct: ct).ConfigureAwait(true);
                return string.Format(CultureInfo.CurrentCulture, Localizer.Tr("Astro_Done_Analyse_Format"),
                    result.FramesAnalyzed, result.FramesSkipped, result.FramesUnreadable);
            }).ConfigureAwait(true);
    }

    private async void RegisterButton_Click(object? sender, RoutedEventArgs e)
    {
        var session = _selectedSession;
        if (session is null) return;
        await RunAsync(Localizer.Tr("Astro_Action_Register"),
            async (progress, ct) =>
            {
                // Progress counts registered frames only, against the total.
                var result = await _registration.RegisterAsync(_catalogFolder,
                    new Progress<AstroRegistrationProgress>(p => progress(p.Registered, p.Total, p.CurrentFileName ?? string.Empty, null)),
                    force: false, sessionKey: session.SessionKey, ct: ct).ConfigureAwait(true);
                return string.Format(CultureInfo.CurrentCulture, Localizer.Tr("Astro_Done_Register_Format"),
                    result.FramesRegistered, result.FramesFailed);
            }).ConfigureAwait(true);
    }

    /// <summary>Joins another session the user picks to the selected one.</summary>
    private async void AddSessionButton_Click(object? sender, RoutedEventArgs e)
    {
        var session = _selectedSession;
        if (session is null) return;
        // The dialog is offered every session except the selected one.
        var dialog = new AstroAddSessionDialog(session, Sessions.Where(s => !ReferenceEquals(s, session)));
        // Goes on only when the dialog returns true and a session was chosen. Closing it any other
        // way changes nothing.
        if (await dialog.ShowDialog<bool>(this).ConfigureAwait(true) is not true || dialog.Chosen is not { } chosen)
            return;
        await RunAsync(Localizer.Tr("Astro_Action_AddSession"),
            async (progress, ct) =>
            {
                // The selected session's key comes first in the keys passed to the merge, followed
                // by the chosen one.
                await _sessions.MergeSessionsAsync(_catalogFolder, [session.SessionKey, chosen.SessionKey],
                    new Progress<AstroSessionScanProgress>(p => progress(p.Examined, p.Total, p.CurrentFileName ?? string.Empty, null)),
                    ct).ConfigureAwait(true);
                // No finished message is returned for a merge.
                return null;
            }).ConfigureAwait(true);
    }

    /// <summary>Takes a session the user joined back apart into the sessions it was made of.</summary>
    private async void SeparateSessionButton_Click(object? sender, RoutedEventArgs e)
    {
        var session = _selectedSession;
        // IsJoined is checked again here, in addition to CanSeparateSession, before the separation
        // starts.
        if (session is null || !session.IsJoined) return;
        await RunAsync(Localizer.Tr("Astro_Action_SeparateSession"),
            async (progress, ct) =>
            {
                await _sessions.SeparateSessionAsync(_catalogFolder, session.SessionKey,
                    new Progress<AstroSessionScanProgress>(p => progress(p.Examined, p.Total, p.CurrentFileName ?? string.Empty, null)),
                    ct).ConfigureAwait(true);
                return null;
            }).ConfigureAwait(true);
    }
}
