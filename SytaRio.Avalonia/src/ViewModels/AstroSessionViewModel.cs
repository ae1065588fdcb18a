/*
 * Builds one row view model per session frame by joining the stored analyses, registrations and
 * inclusion choices on each frame's relative path. It then derives the session's counts, exposure,
 * typical quality and whether the session can be integrated. Inclusion changes reach the session
 * in two ways: a row raising WillBeIncluded, or SetChoice and ClearChoices, which both call
 * RaiseCounts so bound views refresh the inclusion-dependent properties.
 */
using SytaRio.Core.Models;
using SytaRio.App.Avalonia.Localization;
using System.Collections.ObjectModel;

namespace SytaRio.App.Avalonia.ViewModels;

public class AstroSessionViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly AstroSessionRecord _session;
    private const int MinimumFramesToStack = 2;

    public AstroSessionViewModel(AstroSessionRecord session,
        IReadOnlyList<AstroFrameAnalysis> analyses, IReadOnlyList<AstroRegistration> registrations,
        IReadOnlyList<AstroSessionFrame> frames)
    {
        _session = session;

        // Lookups ignore case, so paths differing only in case count as one key; ToDictionary
        // throws ArgumentException if such duplicates appear in any input list.
        var registrationByPath = registrations.ToDictionary(r => r.RelativePath, StringComparer.OrdinalIgnoreCase);
        var choiceByPath = frames.ToDictionary(f => f.RelativePath, f => f.Inclusion, StringComparer.OrdinalIgnoreCase);
        var analysisByPath = analyses.ToDictionary(a => a.RelativePath, StringComparer.OrdinalIgnoreCase);
        var rows = new ObservableCollection<AstroFrameRowViewModel>();
        // Rows are sorted ordinally by path, so their order is case-sensitive even though the
        // lookups are not.
        foreach (var path in frames.OrderBy(f => f.RelativePath, StringComparer.Ordinal))
        {
            // A frame without an analysis still gets a row, backed by a blank analysis that
            // carries only its path.
            var analysis = analysisByPath.GetValueOrDefault(path.RelativePath) ??
                           new AstroFrameAnalysis { RelativePath = path.RelativePath };
            var row = new AstroFrameRowViewModel(analysis,
                registrationByPath.GetValueOrDefault(path.RelativePath),
                choiceByPath.GetValueOrDefault(path.RelativePath, AstroSessionInclusion.Auto));
            // Any row's inclusion change re-raises the session totals, so the counts stay in step
            // with per-row edits.
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AstroFrameRowViewModel.WillBeIncluded))
                {
                    RaiseCounts();
                }
            };
            rows.Add(row);
        }

        Frames = rows;
    }

    public ObservableCollection<AstroFrameRowViewModel> Frames { get; }

    public string SessionKey => _session.SessionKey;

    public Guid SessionId => _session.SessionId;

    public string DisplayName => string.IsNullOrWhiteSpace(_session.DisplayName)
        ? _session.SessionKey
        : _session.DisplayName!;

    public AstroFrameType FrameType => _session.FrameType;

    public DateTime? Started => _session.Started;

    public int Width => _session.Width;

    public int Height => _session.Height;

    /// <summary>
    /// A session counts as joined only when its grouping was made manually.
    /// </summary>
    public bool IsJoined => _session.GroupingSource == AstroSessionGroupingSource.Manual;

    public AstroSessionRecord Record => _session;

    public IReadOnlyList<string> FramePaths => Frames.Select(f => f.RelativePath).ToList();

    public int FrameCount => Frames.Count;

    public int IncludedCount => Frames.Count(f => f.WillBeIncluded);

    public int RejectedCount => Frames.Count(f => f.Recommendation == AstroFrameRecommendation.Reject);

    /// <summary>
    /// Both NotRegistered and NoUsableStars count as unregistered.
    /// </summary>
    public int UnregisteredCount => Frames.Count(f =>
        f.RegistrationStatus is AstroRegistrationStatus.NotRegistered
            or AstroRegistrationStatus.NoUsableStars);

    /// <summary>
    /// A frame counts as analysed only when its FWHM is a finite number.
    /// </summary>
    public int AnalysedCount => Frames.Count(f => double.IsFinite(f.Fwhm));

    /// <summary>Exposure the accepted frames add up to, in seconds.</summary>
    public double IncludedExposureSeconds =>
        (_session.ExposureSeconds ?? 0) * IncludedCount;

    /// <summary>
    /// Formats the included exposure: 5400 s gives "1h 30m", 754 s gives "12m 34s", and zero, or an
    /// unknown per-frame exposure, gives a dash.
    /// </summary>
    public string IncludedExposureText
    {
        get
        {
            var seconds = IncludedExposureSeconds;
            if (seconds <= 0)
            {
                return "—";
            }

            var span = TimeSpan.FromSeconds(seconds);
            return span.TotalHours >= 1
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0}h {1:00}m",
                    Math.Floor(span.TotalHours), span.Minutes)
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0}m {1:00}s",
                    Math.Floor(span.TotalMinutes), span.Seconds);
        }
    }

    public string TypicalText
    {
        get
        {
            var measured = Frames.Where(f => double.IsFinite(f.Fwhm)).ToList();
            if (measured.Count == 0)
            {
                return Localizer.Instance["Astro_Session_NotAnalysed"];
            }

            // The two lists are sorted independently, so the reported FWHM and star count may come
            // from different frames.
            var typicalFwhm = measured.Select(f => f.Fwhm).Order().ToList();
            var typicalStars = measured.Select(f => f.StarCount).Order().ToList();
            // Index Count / 2 picks the upper middle value, e.g. sorted FWHMs 2.1, 2.5, 3.0, 3.4
            // give 3.0.
            return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Localizer.Instance["Astro_Session_Typical"],
                typicalFwhm[typicalFwhm.Count / 2], typicalStars[typicalStars.Count / 2]);
        }
    }

    /// <summary>
    /// Needs at least two included frames, every frame analysed, and at least one registered frame.
    /// </summary>
    public bool CanIntegrate => IncludedCount >= MinimumFramesToStack
                                && AnalysedCount == FrameCount
                                && Frames.Any(f => f.RegistrationStatus == AstroRegistrationStatus.Registered);

    /// <summary>
    /// Tests the same conditions as CanIntegrate in priority order and returns the first failing
    /// reason; it is empty only when integration is allowed.
    /// </summary>
    public string IntegrationBlockedReason
    {
        get
        {
            if (AnalysedCount < FrameCount)
            {
                return Localizer.Instance["Astro_Blocked_NotAnalysed"];
            }

            if (!Frames.Any(f => f.RegistrationStatus == AstroRegistrationStatus.Registered))
            {
                return Localizer.Instance["Astro_Blocked_NotRegistered"];
            }

            if (IncludedCount == 0)
            {
                return Localizer.Instance["Astro_Blocked_NoFrames"];
            }

            if (IncludedCount < MinimumFramesToStack)
            {
                return Localizer.Instance["Astro_Blocked_TooFewFrames"];
            }

            return string.Empty;
        }
    }

    /// <summary>Applies a choice to the selected frames and refreshes the counts.</summary>
    public void SetChoice(IEnumerable<AstroFrameRowViewModel> rows, AstroFrameChoice choice)
    {
        // Sets each row's Choice directly; each row decides for itself what its WillBeIncluded
        // becomes.
        foreach (var row in rows)
        {
            row.Choice = choice;
        }

        // Raised once more after the loop, so totals refresh even when no row reports a
        // WillBeIncluded change.
        RaiseCounts();
    }

    public void ClearChoices()
    {
        foreach (var row in Frames)
        {
            row.Choice = AstroFrameChoice.Auto;
        }

        RaiseCounts();
    }

    /// <summary>
    /// Raises only the properties that depend on inclusion; the analysis and registration counts
    /// and TypicalText are not re-raised here.
    /// </summary>
    private void RaiseCounts()
    {
        OnPropertyChanged(nameof(IncludedCount));
        OnPropertyChanged(nameof(IncludedExposureSeconds));
        OnPropertyChanged(nameof(IncludedExposureText));
        OnPropertyChanged(nameof(CanIntegrate));
        OnPropertyChanged(nameof(IntegrationBlockedReason));
    }
}
