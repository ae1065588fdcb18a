using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;

namespace SytaRio.App.Avalonia.Views;

internal static class OriginalsChangeNotice
{
    /// <summary>
    /// Confirms the user has accepted that tagging and find fixes rewrite the original photo. Shows the
    /// notice the first time they are about to do either; acknowledging it is remembered and never asked
    /// again. When it cannot be told whether it was acknowledged, the notice is skipped.
    /// Returns false when they stop short of accepting, which the caller turns into a quiet no.
    /// </summary>
    public static async Task<bool> EnsureAcknowledgedAsync(Window? owner)
    {
        var state = App.Services?.GetService<SytaRio.Services.OriginalsChangeNoticeState>();
        // Without the service or an owner to centre on, the work goes on without asking.
        if (state is null || owner is null) return true;

        var acknowledged = await TryReadAsync(state);
        // Only a definite false shows the notice; a null from an unreadable answer skips it just
        // as true does.
        if (acknowledged is not false) return true;

        var answer = await new OriginalsChangeNoticeWindow().ShowDialog<bool?>(owner);
        // Closing the window without a button gives null, so it counts as Cancel along with false.
        if (answer != true) return false;

        // A failed write still lets the work go on, but the notice will be shown again next time.
        try { await state.AcknowledgeAsync(); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "The originals notice was acknowledged but that could not be recorded."); }
        return true;
    }

    /// <summary>
    /// Reads whether the notice was already acknowledged without ever showing it; null when that
    /// cannot be told.
    /// </summary>
    public static async Task<bool?> TryReadAcknowledgedAsync()
    {
        var state = App.Services?.GetService<SytaRio.Services.OriginalsChangeNoticeState>();
        return state is not null ? await TryReadAsync(state) : null;
    }

    private static async Task<bool?> TryReadAsync(SytaRio.Services.OriginalsChangeNoticeState state)
    {
        // Any failure becomes null, so callers never see an exception from the read.
        try { return await state.IsAcknowledgedAsync(); }
        catch (Exception ex) { Serilog.Log.Debug(ex, "Could not read whether the originals notice was acknowledged."); return null; }
    }
}

public partial class OriginalsChangeNoticeWindow : Window
{
    public OriginalsChangeNoticeWindow()
    {
        InitializeComponent();
    }

    /// <summary>Continue — the user has accepted that originals get changed, and will stop being asked.</summary>
    private void ContinueButton_Click(object? sender, RoutedEventArgs e) => Close(true);

    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Close(false);
}
