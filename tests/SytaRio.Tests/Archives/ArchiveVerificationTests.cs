using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Views;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Tests.Ai;
using SytaRio.Tests.Metadata;
using Xunit;

namespace SytaRio.Tests.Archives;

/// <summary>The window's answers to the archive check's findings leave each row with the outcome its own file had.</summary>
[Collection("Desktop")]
public sealed class ArchiveVerificationTests
{
    [Fact]
    public async Task Accept_all_leaves_a_row_whose_file_could_not_be_accepted_open()
    {
        using var folder = new TestFolder();
        folder.Image("kept.jpg", 32, 32);
        // gone.jpg is named by the check but is no longer on disk when the answer comes.
        var verification = Stub<IArchiveVerificationService>.Create(new()
        {
            ["VerifyAsync"] = _ => Task.FromResult(new ArchiveVerificationReport
            {
                CatalogFolderPath = folder.Path, FilesChecked = 2, Intact = 0, NotYetHashed = 0,
                Findings = new[] { "kept.jpg", "gone.jpg" }.Select(name => new ArchiveVerificationFinding
                    { RelativePath = name, Kind = ArchiveVerificationFindingKind.Changed }).ToList(),
            }),
        });
        var baseline = new MetadataBaselineService(new FileVersionService(), new MetadataBlockService());
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopApp).Assembly);

        var open = await session.Dispatch(async () =>
        {
            var window = new ArchiveVerificationWindow(verification, folder.Path, baseline);
            window.Show();
            try
            {
                async Task WaitAsync(Func<bool> done) { for (var wait = 0; wait < 200 && !done(); wait++) await Task.Delay(50); }
                var rows = (IEnumerable<ArchiveVerificationRow>)window.FindControl<ItemsControl>("FindingsList")!.ItemsSource!;
                await WaitAsync(() => rows.Count() == 2);
                window.FindControl<Button>("AcceptAllButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await WaitAsync(() => rows.All(row => row.IsIdle));
                return rows.Where(row => row.CanAccept).Select(row => row.RelativePath).ToList();
            }
            finally
            {
                window.Close();
            }
        }, CancellationToken.None);

        Assert.Equal(["gone.jpg"], open);
    }
}
