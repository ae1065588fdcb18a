/*
 * Wraps one frame's analysis and optional registration result as a review row, exposing raw
 * measurements as numbers beside culture-formatted text, with non-finite values shown as a dash.
 * The user's choice (Auto, Keep, Reject) is seeded from the stored session inclusion and mapped
 * back through Inclusion. DiffersFromCatalogue compares that mapping with the last stored value
 * until MarkSaved records the new one. Changing Choice raises change notifications for the
 * properties computed from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;
using System.Globalization;

namespace SytaRio.App.Avalonia.ViewModels;

// Ligne de l'examen d'une poursuite : une image source, ses mesures, statut.
// Les valeurs sont présentées, jamais remplacées par un verdict.
// Le choix de l'utilisateur devient un état de la session
// à sa confirmation ; d'ici là il se défait.
public partial class AstroFrameRowViewModel : ObservableObject
{
    private readonly AstroFrameAnalysis _analysis;
    private readonly AstroRegistration? _registration;

    [ObservableProperty]
    private AstroFrameChoice choice;

    /// <summary>
    /// Baseline inclusion as last loaded or saved; Inclusion is compared against it to detect an
    /// unsaved edit.
    /// </summary>
    private AstroSessionInclusion _stored = AstroSessionInclusion.Automatic;

    public AstroFrameRowViewModel(AstroFrameAnalysis analysis , AstroRegistration? registration, AstroSessionInclusion inclusion)
    {
        _analysis = analysis;
        _registration = registration;
        _stored = inclusion;
        // Any stored inclusion other than Keep or Reject, Automatic included, starts the row on
        // Auto.
        choice = inclusion switch
        {
            AstroSessionInclusion.Keep => AstroFrameChoice.Keep,
            AstroSessionInclusion.Reject => AstroFrameChoice.Reject,
            _ => AstroFrameChoice.Auto
        };
    }

    public string RelativePath => _analysis.RelativePath;

    public string FileName => Path.GetFileName(_analysis.RelativePath);

    public AstroFrameRecommendation Recommendation => _analysis.Quality.Recommendation;

    /// <summary>
    /// The localization key is built from the enum member's name appended to the prefix, so each
    /// recommendation value needs a matching resource entry.
    /// </summary>
    public string RecommendationText =>
        Localizer.Instance["Astro_Recommendation_" + _analysis.Quality.Recommendation];

    public string Explanation
    {
        get
        {
            // Builds the text as the quality explanation, then one localized line per reason
            // except None, then the registration failure reason when registration failed with a
            // non-blank message; with no extra lines the explanation is returned alone.
            var reasons = _analysis.Quality.Reasons
                .Where(r => r != AstroQualityReason.None)
                .Select(r => Localizer.Instance["Astro_Reason_" + r])
                .ToList();
            if (_registration is { Status: AstroRegistrationStatus.Failed } failed
                && !string.IsNullOrWhiteSpace(failed.FailureReason))
            {
                reasons.Add(failed.FailureReason!);
            }

            var result = _analysis.Quality.Explanation;
            return reasons.Count == 0
                ? result
                : result + Environment.NewLine + string.Join(Environment.NewLine, reasons);
        }
    }

    public double Confidence => _analysis.Quality.Confidence;

    public string ConfidenceText => Percent(_analysis.Quality.Confidence);

    public double Weight => _analysis.Quality.Weight;

    public string WeightText => Percent(_analysis.Quality.Weight);

    public double Fwhm => _analysis.Measurements.FwhmMedian;

    public string FwhmText => Pixels(_analysis.Measurements.FwhmMedian);

    public double Eccentricity => _analysis.Measurements.EccentricityMedian;

    public string EccentricityText => Number(_analysis.Measurements.EccentricityMedian, "0.00");

    public double ElongationCoherence => _analysis.Measurements.ElongationCoherence;

    public string ElongationCoherenceText => Number(_analysis.Measurements.ElongationCoherence, "0.00");

    public int StarCount => _analysis.Measurements.StarCount;

    public int Width => _analysis.Measurements.Width;

    public int Height => _analysis.Measurements.Height;

    public double Background => _analysis.Measurements.BackgroundMedian;

    public string BackgroundText => Number(_analysis.Measurements.BackgroundMedian, "0");

    public double BackgroundSigma => _analysis.Measurements.BackgroundSigma;

    public double Snr => _analysis.Measurements.SnrMedian;

    public string SnrText => Number(_analysis.Measurements.SnrMedian, "0.0");

    public double GradientFraction => _analysis.Measurements.GradientFraction;

    public string GradientText => Percent(_analysis.Measurements.GradientFraction);

    public AstroRegistrationStatus RegistrationStatus =>
        _registration?.Status ?? AstroRegistrationStatus.NotRegistered;

    public bool IsReference => RegistrationStatus == AstroRegistrationStatus.Reference;

    /// <summary>
    /// Length of the displacement the transform gives at the image centre; for a 1000×800 frame it
    /// is evaluated at (500, 400), and dx = 3, dy = 4 yield 5. NaN when there is no registration or
    /// the transform is invalid, which Pixels renders as a dash.
    /// </summary>
    public double Shift
    {
        get
        {
            if (_registration is null || !_registration.Transform.IsValid)
            {
                return double.NaN;
            }
            var (dx, dy) = _registration.Transform.DisplacementAt(
                _analysis.Measurements.Width / 2.0,
                _analysis.Measurements.Height / 2.0);
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }

    public string ShiftText => Pixels(Shift);

    public double RotationDegrees =>
        _registration is { Transform.IsValid: true } value ? value.Transform.RotationDegrees : double.NaN;

    public string RotationText => Number(RotationDegrees, "0.000") + "°";

    public double ResidualRms => _registration?.ResidualRms ?? double.NaN;

    public string ResidualText => Pixels(ResidualRms);

    public int InlierCount => _registration?.InlierCount ?? 0;

    /// <summary>
    /// Keep and Auto give the same answer, included only when registered or the reference, so Keep
    /// cannot bring in a frame that failed registration; Reject always excludes.
    /// </summary>
    public bool WillBeIncluded => Choice switch
    {
        AstroFrameChoice.Keep => RegistrationStatus is AstroRegistrationStatus.Registered or AstroRegistrationStatus.Reference,
        AstroFrameChoice.Reject => false,
        _ => RegistrationStatus is AstroRegistrationStatus.Registered or AstroRegistrationStatus.Reference
    };

    public bool IsOverridden => Choice != AstroFrameChoice.Auto;

    public bool DiffersFromCatalogue => Inclusion != _stored;

    /// <summary>
    /// Makes the current inclusion the new baseline, so DiffersFromCatalogue reads false until
    /// Choice changes again.
    /// </summary>
    public void MarkSaved() => _stored = Inclusion;

    public AstroSessionInclusion Inclusion => Choice switch
    {
        AstroFrameChoice.Keep => AstroSessionInclusion.Keep,
        AstroFrameChoice.Reject => AstroSessionInclusion.Reject,
        _ => AstroSessionInclusion.Automatic
    };

    /// <summary>
    /// Auto yields an empty label so only manual overrides are marked in the row.
    /// </summary>
    public string ChoiceText => Choice == AstroFrameChoice.Auto
        ? string.Empty
        : Localizer.Instance["Astro_Choice_" + Choice];

    /// <summary>
    /// These helpers return an em dash for NaN or infinity, which is how a missing registration
    /// value is displayed.
    /// </summary>
    private static string Number(double value, string format) => double.IsFinite(value)
        ? value.ToString(format, CultureInfo.CurrentCulture)
        : "—";

    private static string Pixels(double value) => double.IsFinite(value)
        ? string.Format(CultureInfo.CurrentCulture, "{0:0.00} px", value)
        : "—";

    /// <summary>
    /// Expects a fraction and scales it by 100 with no decimals: 0.873 becomes "87%" in the current
    /// culture.
    /// </summary>
    private static string Percent(double value) => double.IsFinite(value)
        ? string.Format(CultureInfo.CurrentCulture, "{0:0}%", value * 100)
        : "—";

    /// <summary>
    /// Called by the generated Choice setter; the listed properties are computed from Choice and
    /// would not refresh in bindings without these notifications.
    /// </summary>
    partial void OnChoiceChanged(AstroFrameChoice value)
    {
        OnPropertyChanged(nameof(WillBeIncluded));
        OnPropertyChanged(nameof(IsOverridden));
        OnPropertyChanged(nameof(Inclusion));
        OnPropertyChanged(nameof(ChoiceText));
    }
}
