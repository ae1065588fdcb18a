/*
 * Opens the add-frames dialog in the headless Avalonia session started for the desktop app's
 * assembly. The dialog gets one target session and one other session to list. The test reads back
 * its text blocks and list box visibility before closing it. Being in the "Desktop" collection
 * keeps this test from running in parallel with other tests in that collection.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.App.Avalonia.Views;
using SytaRio.Core.Models;
using Xunit;

namespace SytaRio.Tests.Astro;

/// <summary>"Add more frames" names its target session and lists the sessions it can join.</summary>
[Collection("Desktop")]
public sealed class AstroAddSessionDialogTests
{
    [Fact]
    public async Task The_dialog_shows_its_target_and_lists_a_compatible_session()
    {
        static AstroSessionViewModel Session(string name) => new(
            new AstroSessionRecord { SessionId = Guid.NewGuid(), SessionKey = name, DisplayName = name, Width = 6000, Height = 4000 },
            [], [], []);
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopApp).Assembly);

        // The dialog is created, shown, inspected and closed inside Dispatch on the headless UI
        // thread. Only a tuple of booleans leaves that block.
        var seen = await session.Dispatch(() =>
        {
            var dialog = new AstroAddSessionDialog(Session("M31 night 1"), [Session("M31 night 2")]);
            dialog.Show();
            var texts = dialog.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
            var listShown = dialog.GetLogicalDescendants().OfType<ListBox>().Single().IsVisible;
            dialog.Close();
            return (texts.Contains("Add frames to session M31 night 1"), listShown);
        }, CancellationToken.None);

        Assert.Equal((true, true), seen);
    }
}
