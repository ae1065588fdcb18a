/*
 * Shows a read-only summary of the current license. The constructor looks up the licensing service
 * from the app's service provider. Build turns the service's state and current license into
 * localized strings, flags and one row per entitled module. The window then becomes its own
 * DataContext, so bindings read values that are already set. Pressing the left button on the title
 * bar drags the window, and the close button closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

using Microsoft.Extensions.DependencyInjection;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Detail panel for the licensing status: the state, license type, issued /
/// valid-until dates, grace-window length and eval version, plus the
/// entitled module set with each module's effective "Valid until" date —
/// all human strings resolved at window construction.
/// </summary>
public partial class LicenseInfoWindow : Window
{
    /// <summary>
    /// Human label key per entitlement code. The grid shows only the codes
    /// listed here that the licensing service reports as entitled.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ModuleLabelKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ai.tagging"]  = "SettingsWindow_License_Module_AiTagging",
            ["ai.analysis"] = "SettingsWindow_License_Module_AiAnalysis",
            ["ai.upscale"]  = "SettingsWindow_License_Module_AiUpscale",
            ["geo"]         = "SettingsWindow_License_Module_Geo",
            ["astro"]       = "SettingsWindow_License_Module_Astro",
        };

    public string StateText { get; private set; } = string.Empty;
    public string TypeText { get; private set; } = string.Empty;
    public string IssuedAtText { get; private set; } = string.Empty;
    public string ValidUntilText { get; private set; } = string.Empty;
    public string GraceText { get; private set; } = string.Empty;
    public string EvalVersionText { get; private set; } = string.Empty;
    public string LicenseIdText { get; private set; } = string.Empty;
    public string KeyIdText { get; private set; } = string.Empty;
    public string ActivationIdText { get; private set; } = string.Empty;
    public IReadOnlyList<LicenseModuleRow> Modules { get; private set; } = Array.Empty<LicenseModuleRow>();

    public LicenseInfoWindow()
    {
        InitializeComponent();
        // App.Services may be null. In that case Build gets null, the state text falls back to the
        // "None" label, and every other text and the module list stay empty.
        Build(App.Services?.GetService<ILicensingService>());
        // Set only after Build so that the first binding pass sees the filled-in properties.
        DataContext = this;
    }

    /// <summary>
    /// False means Build returned early and the text properties stay empty; NoLicense is the
    /// negated form for bindings.
    /// </summary>
    public bool HasLicense { get; private set; }
    public bool NoLicense => !HasLicense;
    public bool HasEvalVersion => !string.IsNullOrEmpty(EvalVersionText);
    public bool HasActivationId => !string.IsNullOrEmpty(ActivationIdText);

    // True while a "core" entitlement is present and not yet expired; the
    // modules section then shows a plain "full access" marker.
    public bool HasFullAccess { get; private set; }

    private void Build(ILicensingService? licensing)
    {
        var state = licensing?.State ?? LicenseState.None;
        StateText = state switch
        {
            LicenseState.Active  => Tr("SettingsWindow_License_State_Active"),
            LicenseState.Expired => Tr("SettingsWindow_License_State_Expired"),
            LicenseState.Revoked => Tr("SettingsWindow_License_State_Revoked"),
            _                    => Tr("SettingsWindow_License_State_None"),
        };

        var license = licensing?.Current;
        HasLicense = license != null;
        // An early return leaves Modules empty and HasFullAccess false.
        if (license == null) return;

        TypeText = license.Type;
        IssuedAtText = FormatDate(license.IssuedAt);
        // The fixed ValidUntil date wins over the evaluation window's end, and the perpetual label
        // appears only when both are null.
        ValidUntilText = license.ValidUntil is { } until
            ? FormatDate(until)
            : license.EvalWindowUntil is { } evalUntil
                ? FormatDate(evalUntil)
                : Tr("SettingsWindow_License_Perpetual");
        GraceText = Localizer.TrFormat("LicenseInfoWindow_GraceDaysFormat", license.GraceDays);
        EvalVersionText = license.EvalVersion ?? string.Empty;
        LicenseIdText = license.LicId.ToString();
        KeyIdText = license.KeyId;
        ActivationIdText = license.ActivationId?.ToString() ?? string.Empty;

        // Only codes mapped in ModuleLabelKeys can appear, kept when IsEntitled says so and sorted
        // ordinally: ai.analysis, ai.tagging, ai.upscale, astro, geo. The null-forgiving operator
        // holds because a non-null license came from licensing?.Current.
        Modules = ModuleLabelKeys.Keys
            .Where(module => licensing!.IsEntitled(module))
            .OrderBy(module => module, StringComparer.Ordinal)
            .Select(module => new LicenseModuleRow(
                ModuleLabel(module),
                UntilLabel(EffectiveUntil(license, module))))
            .ToList();

        // A core entry counts while it has no Until or Until is not yet past, comparing instants
        // against UtcNow.
        HasFullAccess = license.Entitlements.Any(e =>
            string.Equals(e.Module, "core", StringComparison.Ordinal)
            && (e.Until is not { } eu || DateTimeOffset.UtcNow <= eu));
    }

    /// <summary>
    /// Falls back to the raw code when no label key is mapped.
    /// </summary>
    private static string ModuleLabel(string module) =>
        ModuleLabelKeys.TryGetValue(module, out var key) ? Localizer.Tr(key) : module;

    /// <summary>
    /// Per-module entitlement expiry: the module's own entitlement "until",
    /// else the catch-all "core" entitlement's.
    /// </summary>
    private static DateTimeOffset? EffectiveUntil(LicenseInfo license, string module)
    {
        // The module's own entry is taken even if it has expired; the "core" entry is consulted
        // only when none exists. For example, "geo" with no entry of its own gets core's date, and
        // a null result becomes the perpetual label.
        var entry = license.Entitlements.FirstOrDefault(e =>
                        string.Equals(e.Module, module, StringComparison.Ordinal))
                    ?? license.Entitlements.FirstOrDefault(e =>
                        string.Equals(e.Module, "core", StringComparison.Ordinal));
        return entry?.Until;
    }

    private static string UntilLabel(DateTimeOffset? until) => until is { } date
        ? Localizer.TrFormat("LicenseInfoWindow_Module_Until_Format", FormatDate(date))
        : Localizer.Tr("LicenseInfoWindow_Module_Perpetual");

    /// <summary>
    /// Local-zone calendar date of the instant.
    /// </summary>
    private static string FormatDate(DateTimeOffset value) =>
        value.ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture);

    internal static string Tr(string key) => Localizer.Tr(key);

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts the drag, so other buttons on the title bar do nothing
        // here.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();
}
