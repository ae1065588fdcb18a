using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Astro;

namespace SytaRio.App.Avalonia.Views;

// <summary>"Add more frames" — pick a compatible session to add frames from.</summary>
// <remarks>
// Every candidate has already passed <see cref="AstroSessionJoin"/>, so the only
// decision left to the user is which one. A turned session is flagged here so the
// user can see it coming.
// </remarks>
public partial class AstroAddSessionDialog : Window, INotifyPropertyChanged
{
    private AstroAddSessionCandidate? _selected;

    public ObservableCollection<AstroAddSessionCandidate> Candidates { get; } = [];
    public string TargetHeader { get; private set; } = string.Empty;

    // <summary>Only what XAML parses.</summary>
    public AstroAddSessionDialog()
    {
        InitializeComponent();
        DataContext = this;
    }

    public AstroAddSessionDialog(AstroSessionViewModel target, IEnumerable<AstroSessionViewModel> others) : this()
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(others);
        TargetHeader = string.Format(
            CultureInfo.CurrentCulture,
            Localization.Localizer.Tr("Astro_AddSession_Target_Format"),
            target.DisplayName);
        Raise(nameof(TargetHeader));

        foreach (var other in others)
        {
            if (AstroSessionJoin.CanJoin(target.Record, target.FramePaths, other.Record, other.FramePaths) != AstroJoinRefusal.None)
            {
                continue;
            }

            Candidates.Add(new AstroAddSessionCandidate(
                other.SessionKey, other.DisplayName, Describe(other), Turned(target, other)));
        }

        // Sorted rather than left in the given order, so the turned ones are not
        // scattered between upright ones the user is meant to be comparing.
        var ordered = Candidates.OrderByDescending(c => c.IsTurned).ThenBy(c => c.DisplayName, StringComparer.CurrentCulture).ToList();
        // Refilled in place because the list is already bound to this collection and the property
        // has no setter to announce a new one.
        Candidates.Clear();
        foreach (var candidate in ordered)
        {
            Candidates.Add(candidate);
        }

        // Preselects the first row so Add is ready at once. With no candidates this is null and
        // Add stays disabled.
        Selected = Candidates.FirstOrDefault();
        Raise(nameof(HasNothingToOffer));
    }

    public bool HasNothingToOffer => Candidates.Count == 0;

    public AstroAddSessionCandidate? Chosen { get; private set; }

    public AstroAddSessionCandidate? Selected
    {
        get => _selected;
        set
        {
            // The two-way binding writes back the value it just read, so an unchanged selection
            // must not raise again.
            if (ReferenceEquals(_selected, value))
            {
                return;
            }

            _selected = value;
            Raise();
            Raise(nameof(HasSelection));
        }
    }

    public bool HasSelection => _selected is not null;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private static string Describe(AstroSessionViewModel session)
    {
        // A session without a start time shows "-".
        var started = session.Started?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "-";
        return string.Format(
            CultureInfo.CurrentCulture,
            Localization.Localizer.Tr("Astro_AddSession_Detail_Format"),
            session.FrameCount, session.Width, session.Height, started);
    }

    /// <summary>
    /// Counts as turned only when the two frame sizes are swapped, e.g. 6000×4000 against
    /// 4000×6000. A square size swapped equals itself, so squares are never flagged, and a zero or
    /// negative width or height never is either.
    /// </summary>
    private static bool Turned(AstroSessionViewModel a, AstroSessionViewModel b)
        => a.Width > 0 && a.Height > 0 && a.Width == b.Height && a.Height == b.Width && a.Width != a.Height;

    private void AddButton_Click(object? sender, RoutedEventArgs e)
    {
        // Double-tapping reaches here even with nothing selected, bypassing the disabled Add
        // button.
        if (_selected is null)
        {
            return;
        }

        // Chosen is set only on this path. Cancel and Close leave it null.
        Chosen = _selected;
        Close(true);
    }

    // <summary>Double-clicking a row answers the question, the same as Add.</summary>
    private void List_DoubleTapped(object? sender, TappedEventArgs e) => AddButton_Click(sender, e);

    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Close(false);

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close(false);

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
