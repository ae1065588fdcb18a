/*
 * Tests archive verification at two levels: the real ArchiveVerificationService against a catalog
 * database seeded by hand in a test folder, and the ArchiveVerificationWindow on Avalonia's
 * headless session with a stubbed service. The first test runs the check twice to show that its
 * verdict for a file with no pixel hash stays the same from one run to the next. The second clicks
 * accept-all and reads which rows still offer acceptance. The class is in the "Desktop"
 * collection, so xUnit never runs it in parallel with other tests in that collection.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using SytaRio.App.Avalonia.Views;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using SytaRio.Services;
using SytaRio.Tests.Ai;
using SytaRio.Tests.Metadata;
using Xunit;

namespace SytaRio.Tests.Archives;

/// <summary>
/// The archive check names a file changed since its reference, and the window's answers to its
/// findings leave each row with the outcome its own file had.
/// </summary>
[Collection("Desktop")]
public sealed class ArchiveVerificationTests
{
    [Fact]
    public async Task A_changed_file_with_no_pixel_reference_is_not_called_metadata_only_on_a_second_check()
    {
        using var folder = new TestFolder();
        folder.Image("photo.png", 32, 32);
        // The table is written at the path the resolver gives for this folder; the service has to
        // read the same database for the seeded row to produce a finding.
        var databasePath = CatalogStoragePathResolver.ResolveDatabasePath(folder.Path);
        // The connection is disposed at the end of this block, before the service opens the
        // database.
        using (var connection = new SqliteConnection($"Data Source={databasePath}"))
        {
            // Open creates the database file if it doesn't exist yet.
            connection.Open();
            using var command = connection.CreateCommand();
            // The reference content hash is of an earlier state of the file; no pixel hash was taken.
            command.CommandText = """
                CREATE TABLE files (relative_path TEXT PRIMARY KEY, content_sha256 TEXT, pixel_sha256 TEXT, hashed_at_utc TEXT);
                INSERT INTO files VALUES ('photo.png', 'ABCDEF', NULL, '2024-01-01T00:00:00Z');
                """;
            // Both statements run in one batch, so the table and its row exist before verification
            // starts.
            command.ExecuteNonQuery();
        }

        var verification = new ArchiveVerificationService(new FileHashService(), NullLogger<ArchiveVerificationService>.Instance);
        var first = await verification.VerifyAsync(folder.Path);
        // A second run shows whether anything the first run left behind changes the verdict for
        // the same unchanged file.
        var second = await verification.VerifyAsync(folder.Path);
        // Releases pooled connections so none keeps the database file open when the test folder is
        // disposed.
        SqliteConnection.ClearAllPools();

        // Assert.Single also fails if the check reports more than one finding.
        Assert.Equal(ArchiveVerificationFindingKind.Changed, Assert.Single(first.Findings).Kind);
        Assert.Equal(ArchiveVerificationFindingKind.Changed, Assert.Single(second.Findings).Kind);
    }

    [Fact]
    public async Task Accept_all_leaves_a_row_whose_file_could_not_be_accepted_open()
    {
        using var folder = new TestFolder();
        // Only kept.jpg is created on disk, even though the stubbed report names two files.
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
        // One headless session is reused for the app's assembly, and the window is built and
        // driven through its dispatcher.
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopApp).Assembly);

        var open = await session.Dispatch(async () =>
        {
            var window = new ArchiveVerificationWindow(verification, folder.Path, baseline);
            window.Show();
            try
            {
                // Polls every 50 ms, at most 200 times (about ten seconds), and returns quietly on
                // timeout, so a stall shows up as a failed assertion, not an exception.
                async Task WaitAsync(Func<bool> done) { for (var wait = 0; wait < 200 && !done(); wait++) await Task.Delay(50); }
                // The live ItemsSource is re-enumerated on each poll, so rows added after the
                // window opens are counted.
                var rows = (IEnumerable<ArchiveVerificationRow>)window.FindControl<ItemsControl>("FindingsList")!.ItemsSource!;
                await WaitAsync(() => rows.Count() == 2);
                // Raising ClickEvent on the button stands in for a user click.
                window.FindControl<Button>("AcceptAllButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Waits until no row is still working, so CanAccept is read only after every
                // accept attempt has finished.
                await WaitAsync(() => rows.All(row => row.IsIdle));
                // The list is built here, while the window is still open.
                return rows.Where(row => row.CanAccept).Select(row => row.RelativePath).ToList();
            }
            finally
            {
                // Closing in finally means a failed wait or cast still tears the window down.
                window.Close();
            }
        }, CancellationToken.None);

        // kept.jpg was accepted and closed; gone.jpg, which is missing on disk, stays open.
        Assert.Equal(["gone.jpg"], open);
    }
}
