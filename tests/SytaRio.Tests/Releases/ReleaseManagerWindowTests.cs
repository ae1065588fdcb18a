/*
 * Builds the engine's services over a temp folder, opens the release manager window on the shared
 * headless Avalonia session, and checks that its combo boxes include one bound to a non-empty
 * array of release document kinds and one bound to a non-empty array of statuses.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Microsoft.Extensions.DependencyInjection;
using SytaRio.App.Avalonia.Views;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Enums;
using SytaRio.Tests.Data;
using SytaRio.Tests.Queue;
using SytaRio.Tests.Settings;
using Xunit;

namespace SytaRio.Tests.Releases;

/// <summary>The release manager's "Import as" and status lists offer the release kinds and statuses.</summary>
[Collection("Desktop")]
public sealed class ReleaseManagerWindowTests
{
    [Fact]
    public async Task The_import_kind_and_status_lists_are_filled()
    {
        using var temp = new TempFolder();
        await using var services = AttributionQueueHost.Build(temp);
        // The window is created inside Dispatch so it is built on the headless session's UI
        // thread.
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopApp).Assembly);

        await session.Dispatch(() =>
        {
            var window = new ReleaseManagerWindow(
                services.GetRequiredService<IReleaseLibraryService>(),
                services.GetRequiredService<IReleaseImportService>());
            // Combo boxes are found by type, not by name, and told apart by the array type of
            // their ItemsSource.
            var lists = window.GetLogicalDescendants().OfType<ComboBox>().Select(box => box.ItemsSource).ToList();

            Assert.Contains(lists, items => items is ReleaseDocumentKind[] { Length: > 0 });
            Assert.Contains(lists, items => items is ReleaseDocumentStatus[] { Length: > 0 });
        }, CancellationToken.None);
    }
}
