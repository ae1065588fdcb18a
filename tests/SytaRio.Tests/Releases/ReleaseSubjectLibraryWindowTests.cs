/*
 * Drives the release subject library window headlessly on the Avalonia dispatcher and checks that
 * guardian fields and lists follow the selected person. The first test uses the real service
 * container in a temporary folder, saves two people and enters guardians through the form's text
 * boxes and button. The second replaces the library with a stub whose guardian lookup for Mia
 * stays pending until the selection has already moved to Jonas. Both poll with short delays
 * because the window loads its data asynchronously after Show.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Microsoft.Extensions.DependencyInjection;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.Views;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Hosting;
using SytaRio.Tests.Ai;
using SytaRio.Tests.Data;
using Xunit;

namespace SytaRio.Tests.Releases;

/// <summary>The subject library's guardian form starts empty for the next person.</summary>
[Collection("Desktop")]
public sealed class ReleaseSubjectLibraryWindowTests
{
    [Fact]
    public async Task After_a_guardian_is_saved_the_next_person_and_a_new_person_show_empty_guardian_fields()
    {
        using var temp = new TempFolder();
        // The release library as the desktop joins it: in-process, with its localization.
        await using var services = new ServiceCollection()
            .AddSytaRioServices(temp.Combine("shared"), temp.Combine("user"))
            .AddSingleton<ILocalizationService, AvaloniaLocalizationService>()
            .BuildServiceProvider();
        await services.GetRequiredService<ILibraryService>().InitializeAsync();
        var library = services.GetRequiredService<IReleaseLibraryService>();
        await library.SavePersonAsync(new ReleasePersonRecord { CanonicalName = "Mia" });
        await library.SavePersonAsync(new ReleasePersonRecord { CanonicalName = "Jonas" });
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopApp).Assembly);

        var seen = await session.Dispatch(async () =>
        {
            var window = new ReleaseSubjectLibraryWindow(library);
            window.Show();
            // Polls at most 100 times at 50 ms, about five seconds, and returns quietly if the
            // condition never holds, so a missed wait surfaces as a wrong value in the final
            // assertion.
            async Task WaitAsync(Func<bool> done) { for (var wait = 0; wait < 100 && !done(); wait++) await Task.Delay(50); }
            // Distinct: the window's logical descendants name the people and guardian lists twice.
            var lists = window.GetLogicalDescendants().OfType<ListBox>().Distinct().ToList();
            var people = lists.Single(list => list.ItemsSource == window.People);
            // The guardian form is the panel that holds the guardians list; its text boxes are
            // collected in logical order, and the helper below writes the name into the first and
            // "parent" into the second.
            var guardianForm = (StackPanel)lists.Single(list => list.ItemsSource == window.Guardians).Parent!;
            var fields = guardianForm.GetLogicalDescendants().OfType<TextBox>().ToList();
            // Joins every field's text with '|'; for four fields that are all empty the result is
            // "|||", three separators and nothing between them.
            string Shown() => string.Join('|', fields.Select(field => field.Text));
            await WaitAsync(() => window.People.Count == 2);

            // Selects Mia, waits until her saved - 1 earlier guardians are listed, fills the form,
            // clicks the form's first button and waits until the count reaches saved; on the
            // second call with saved 2 it first waits for Anna Weber alone.
            async Task SaveGuardianForMiaAsync(string name, int saved)
            {
                people.SelectedItem = window.People.Single(person => person.CanonicalName == "Mia");
                await WaitAsync(() => window.Guardians.Count == saved - 1);
                fields[0].Text = name;
                fields[1].Text = "parent";
                guardianForm.GetLogicalDescendants().OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await WaitAsync(() => window.Guardians.Count == saved);
            }

            await SaveGuardianForMiaAsync("Anna Weber", 1);
            // Moving to Jonas straight after a save shows whether the typed text stays in the
            // form; Jonas has no guardians, so the wait is for zero.
            people.SelectedItem = window.People.Single(person => person.CanonicalName == "Jonas");
            await WaitAsync(() => window.Guardians.Count == 0);
            var forJonas = Shown();
            await SaveGuardianForMiaAsync("Paul Weber", 2);
            // The + under the people list.
            people.Parent!.GetLogicalDescendants().OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The new person has no guardians either, so the list empties before the fields are
            // read.
            await WaitAsync(() => window.Guardians.Count == 0);
            var forNewPerson = Shown();
            window.Close();
            return (forJonas, forNewPerson);
        }, CancellationToken.None);

        // Both snapshots must be four empty fields.
        Assert.Equal(("|||", "|||"), seen);
    }

    [Fact]
    public async Task Guardians_that_arrive_after_the_person_changed_are_not_listed_under_the_next_person()
    {
        // Each person gets its own id so the stubbed guardian lookup can tell Mia from Jonas by
        // its first argument.
        var mia = new ReleasePersonRecord { PersonId = Guid.NewGuid(), CanonicalName = "Mia" };
        var jonas = new ReleasePersonRecord { PersonId = Guid.NewGuid(), CanonicalName = "Jonas" };
        var miasGuardians = new TaskCompletionSource<IReadOnlyList<GuardianInfoRecord>>();
        IReadOnlyList<GuardianInfoRecord> none = [];
        var library = Stub<IReleaseLibraryService>.Create(new()
        {
            ["GetPeopleAsync"] = _ => Task.FromResult<IReadOnlyList<ReleasePersonRecord>>([mia, jonas]),
            ["GetPropertySubjectsAsync"] = _ => Task.FromResult<IReadOnlyList<PropertySubjectRecord>>([]),
            ["GetReleaseGroupsAsync"] = _ => Task.FromResult<IReadOnlyList<ReleaseGroupRecord>>([]),
            // Mia's guardians come only when the test lets them; Jonas has none.
            ["GetGuardiansAsync"] = args => (Guid)args![0]! == mia.PersonId ? miasGuardians.Task : Task.FromResult(none),
        });
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopApp).Assembly);

        var listed = await session.Dispatch(async () =>
        {
            var window = new ReleaseSubjectLibraryWindow(library);
            window.Show();
            // Waits until the window has selected Mia, which starts her guardian lookup; that
            // lookup stays pending on miasGuardians.
            for (var wait = 0; wait < 100 && window.SelectedPerson != mia; wait++) await Task.Delay(50);
            // Jonas is selected while Mia's lookup is still open; the 50 ms lets Jonas's empty
            // lookup complete first.
            window.SelectedPerson = jonas;
            await Task.Delay(50);
            miasGuardians.SetResult([new GuardianInfoRecord { GuardianId = Guid.NewGuid(), PersonId = mia.PersonId, GuardianName = "Anna Weber" }]);
            // The 200 ms gives any continuation of Mia's late result time to run and change the
            // list.
            await Task.Delay(200);
            var names = window.Guardians.Select(guardian => guardian.GuardianName).ToList();
            window.Close();
            return (window.SelectedPerson?.CanonicalName, names);
        }, CancellationToken.None);

        Assert.Equal("Jonas", listed.CanonicalName);
        // Anna Weber must not appear under Jonas, although her lookup finished last.
        Assert.Empty(listed.names);
    }
}
