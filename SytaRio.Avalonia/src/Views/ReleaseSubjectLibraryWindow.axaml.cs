/*
 * Code-behind for a window that lists, edits, soft-deletes and groups release subjects held by an
 * IReleaseLibraryService: people with their guardians, property subjects, and release groups with
 * their member people. The window is its own binding source. Each list has a selected record whose
 * setter copies its fields into editable draft properties. Save handlers build a new record from
 * those drafts, send it to the service, then reload the list and reselect the saved id. Selecting
 * a person or group also starts a background fetch of its guardians or members, and generation
 * counters drop stale results. Service failures are logged and shown in StatusText.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Release subject/property library manager: people (+ guardians), property
/// subjects, and release groups.
/// </summary>
public partial class ReleaseSubjectLibraryWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Source of every list the window shows and target of every save, delete, guardian and
    /// membership call.
    /// </summary>
    private readonly IReleaseLibraryService _library;
    /// <summary>
    /// While true, SyncPersonDraft, SyncPropertyDraft and SyncGroupDraft return at once and leave
    /// the drafts as they are; the New*Button_Click handlers set it around their manual draft
    /// resets. SyncGuardianDraft does not check it.
    /// </summary>
    private bool _suppressDraftSync;
    /// <summary>
    /// Counted up by each guardian or member reload, so a fetch that finishes after a later reload has
    /// begun adds nothing to the list that reload now fills.
    /// </summary>
    private int _guardianReloadGeneration, _memberReloadGeneration;

    public ReleaseSubjectLibraryWindow(IReleaseLibraryService library)
    {
        InitializeComponent();
        _library = library;
        // The get-only option arrays raise no change notification, so they are filled before
        // DataContext is set to this window.
        AgeCategoryOptions = ["unknown", "adult", "minor"];
        IdentityStatusOptions = ["confirmed", "probable", "unknown"];
        PropertyKindOptions = ["private_property", "public_property", "trademark", "artwork", "other"];
        ReleaseRequirementOptions = ["required", "not_required", "conditional"];
        DataContext = this;
        // The first load waits for the window to open; ReloadAllAsync catches its own failures, so
        // this async lambda does not throw.
        Opened += async (_, _) => await ReloadAllAsync();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raised after a person, property subject or group is saved or soft-deleted; guardian and
    /// group-membership changes do not raise it.
    /// </summary>
    public event EventHandler? LibraryChanged;

    /// <summary>
    /// Choice lists for the draft fields; the draft defaults "unknown", "confirmed",
    /// "private_property" and "required" each appear in the matching array.
    /// </summary>
    public string[] AgeCategoryOptions { get; }
    public string[] IdentityStatusOptions { get; }
    public string[] PropertyKindOptions { get; }
    public string[] ReleaseRequirementOptions { get; }

    private string _statusText = string.Empty;
    /// <summary>
    /// Single status line for every outcome (validation messages, saves, deletes and service
    /// failures); each new message replaces the last.
    /// </summary>
    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }

    // ---------------------------------------------------------------- people

    public ObservableCollection<ReleasePersonRecord> People { get; } = [];
    /// <summary>
    /// Holds only the guardians of SelectedPerson and is refilled by ReloadGuardiansAsync whenever
    /// the person selection changes.
    /// </summary>
    public ObservableCollection<GuardianInfoRecord> Guardians { get; } = [];

    private ReleasePersonRecord? _selectedPerson;
    public ReleasePersonRecord? SelectedPerson
    {
        get => _selectedPerson;
        // The guardian fetch is not awaited, so the setter returns before guardians arrive; the
        // generation check in ReloadGuardiansAsync drops the result if the selection changes again
        // first.
        set { if (SetField(ref _selectedPerson, value)) { SyncPersonDraft(); _ = ReloadGuardiansAsync(); } }
    }

    /// <summary>
    /// Drafts are edited freely and reach the service only on Save; a selection change overwrites
    /// them through SyncPersonDraft, discarding unsaved edits.
    /// </summary>
    private string _personName = string.Empty;
    public string PersonNameDraft { get => _personName; set => SetField(ref _personName, value); }
    private string _personLegalName = string.Empty;
    public string PersonLegalNameDraft { get => _personLegalName; set => SetField(ref _personLegalName, value); }
    private string _personAge = "unknown";
    public string PersonAgeCategoryDraft { get => _personAge; set => SetField(ref _personAge, value); }
    private string _personIdentity = "confirmed";
    public string PersonIdentityStatusDraft { get => _personIdentity; set => SetField(ref _personIdentity, value); }
    private string _personNotes = string.Empty;
    public string PersonNotesDraft { get => _personNotes; set => SetField(ref _personNotes, value); }

    private GuardianInfoRecord? _selectedGuardian;
    public GuardianInfoRecord? SelectedGuardian
    {
        get => _selectedGuardian;
        // Guardian drafts are refilled from the newly selected guardian, or cleared when the
        // selection becomes null.
        set { if (SetField(ref _selectedGuardian, value)) SyncGuardianDraft(); }
    }

    private string _guardianName = string.Empty;
    public string GuardianNameDraft { get => _guardianName; set => SetField(ref _guardianName, value); }
    private string _guardianRelationship = string.Empty;
    public string GuardianRelationshipDraft { get => _guardianRelationship; set => SetField(ref _guardianRelationship, value); }
    private string _guardianEmail = string.Empty;
    public string GuardianEmailDraft { get => _guardianEmail; set => SetField(ref _guardianEmail, value); }
    private string _guardianPhone = string.Empty;
    public string GuardianPhoneDraft { get => _guardianPhone; set => SetField(ref _guardianPhone, value); }

    /// <summary>
    /// Computed from SelectedPerson, so it has no notification of its own; the reload and sync
    /// methods raise it by name after the selection may have changed.
    /// </summary>
    public bool HasSelectedPerson => SelectedPerson is not null;

    // -------------------------------------------------------- property subjects

    public ObservableCollection<PropertySubjectRecord> PropertySubjects { get; } = [];

    private PropertySubjectRecord? _selectedPropertySubject;
    public PropertySubjectRecord? SelectedPropertySubject
    {
        get => _selectedPropertySubject;
        // A property subject has no child list to fetch, so a selection change only refills the
        // drafts.
        set { if (SetField(ref _selectedPropertySubject, value)) SyncPropertyDraft(); }
    }

    private string _propName = string.Empty;
    public string PropDisplayNameDraft { get => _propName; set => SetField(ref _propName, value); }
    private string _propKind = "private_property";
    public string PropKindDraft { get => _propKind; set => SetField(ref _propKind, value); }
    private string _propOwner = string.Empty;
    public string PropOwnerDraft { get => _propOwner; set => SetField(ref _propOwner, value); }
    private string _propLocation = string.Empty;
    public string PropLocationHintDraft { get => _propLocation; set => SetField(ref _propLocation, value); }
    private string _propRequirement = "required";
    public string PropRequirementDraft { get => _propRequirement; set => SetField(ref _propRequirement, value); }
    private string _propNotes = string.Empty;
    public string PropNotesDraft { get => _propNotes; set => SetField(ref _propNotes, value); }

    // ----------------------------------------------------------------- groups

    public ObservableCollection<ReleaseGroupRecord> Groups { get; } = [];
    /// <summary>
    /// Members of SelectedGroup as returned by GetGroupMembersAsync, kept apart from People.
    /// </summary>
    public ObservableCollection<ReleasePersonRecord> GroupMembers { get; } = [];

    private ReleaseGroupRecord? _selectedGroup;
    public ReleaseGroupRecord? SelectedGroup
    {
        get => _selectedGroup;
        // As with people, the member fetch is not awaited and is guarded by its own generation
        // counter.
        set { if (SetField(ref _selectedGroup, value)) { SyncGroupDraft(); _ = ReloadGroupMembersAsync(); } }
    }

    private string _groupName = string.Empty;
    public string GroupDisplayNameDraft { get => _groupName; set => SetField(ref _groupName, value); }
    /// <summary>
    /// Groups start with kind "custom", the same value the save handler writes when the kind draft
    /// is blank.
    /// </summary>
    private string _groupKind = "custom";
    public string GroupKindDraft { get => _groupKind; set => SetField(ref _groupKind, value); }
    private string _groupNotes = string.Empty;
    public string GroupNotesDraft { get => _groupNotes; set => SetField(ref _groupNotes, value); }

    private ReleasePersonRecord? _selectedGroupMember;
    /// <summary>
    /// Member that RemoveGroupMemberButton_Click removes; every member reload clears it.
    /// </summary>
    public ReleasePersonRecord? SelectedGroupMember { get => _selectedGroupMember; set => SetField(ref _selectedGroupMember, value); }

    private ReleasePersonRecord? _selectedPersonToAddToGroup;
    /// <summary>
    /// Person that AddGroupMemberButton_Click adds to SelectedGroup; member reloads leave it
    /// unchanged.
    /// </summary>
    public ReleasePersonRecord? SelectedPersonToAddToGroup { get => _selectedPersonToAddToGroup; set => SetField(ref _selectedPersonToAddToGroup, value); }

    public bool HasSelectedGroup => SelectedGroup is not null;

    // ------------------------------------------------------------------ load

    private async Task ReloadAllAsync()
    {
        // The three lists load one after another; an exception from any of them skips the
        // remaining loads and the loaded message, and the status shows the error text instead.
        try
        {
            await ReloadPeopleAsync();
            await ReloadPropertySubjectsAsync();
            await ReloadGroupsAsync();
            StatusText = Localizer.Tr("RSL_Cb_LibraryLoaded");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load subject library.");
            StatusText = Localizer.TrFormat("ReleaseBatchAttachWindowCb_LoadFailedFormat", ex.Message);
        }
    }

    private async Task ReloadPeopleAsync(Guid? select = null)
    {
        // ConfigureAwait(true) resumes on the UI context, where the bound collections below are
        // changed.
        var records = await _library.GetPeopleAsync().ConfigureAwait(true);
        People.Clear();
        foreach (var record in records) People.Add(record);
        // After a save the given id is reselected from the fresh list; with no id the first person
        // is chosen, or null when the list is empty; an id no longer listed gives null. Assigning
        // the selection refills the drafts and starts the guardian reload.
        SelectedPerson = select is { } id ? People.FirstOrDefault(p => p.PersonId == id) : People.FirstOrDefault();
        OnPropertyChanged(nameof(HasSelectedPerson));
    }

    private async Task ReloadGuardiansAsync()
    {
        // Nulling the selection and SyncGuardianDraft empty the guardian drafts before any await.
        // The setter syncs only on a change, so the drafts are emptied here when none was selected.
        var generation = ++_guardianReloadGeneration;
        Guardians.Clear();
        SelectedGuardian = null;
        SyncGuardianDraft();
        OnPropertyChanged(nameof(HasSelectedPerson));
        if (SelectedPerson is null) { return; }
        try
        {
            // The person id is read before the await, so the fetch is for the person selected at
            // this moment.
            var records = await _library.GetGuardiansAsync(SelectedPerson.PersonId).ConfigureAwait(true);
            // Example: selecting person A starts generation 1, then selecting B starts generation
            // 2 and clears the list; when A's fetch returns, 1 differs from 2, so A's guardians
            // are not added under B.
            if (generation != _guardianReloadGeneration) { return; }
            foreach (var record in records) Guardians.Add(record);
        }
        catch (Exception ex)
        {
            // Failures are only logged, leaving the list empty and StatusText unchanged; catching
            // here also keeps the unawaited call from the SelectedPerson setter from leaving an
            // unobserved faulted task.
            Log.Warning(ex, "Failed to load guardians.");
        }
    }

    private async Task ReloadPropertySubjectsAsync(Guid? select = null)
    {
        var records = await _library.GetPropertySubjectsAsync().ConfigureAwait(true);
        PropertySubjects.Clear();
        foreach (var record in records) PropertySubjects.Add(record);
        // Same reselection rule as ReloadPeopleAsync: the given id, or the first subject when no
        // id is given, with null for an unlisted id or an empty list.
        SelectedPropertySubject = select is { } id ? PropertySubjects.FirstOrDefault(p => p.PropertySubjectId == id) : PropertySubjects.FirstOrDefault();
    }

    private async Task ReloadGroupsAsync(Guid? select = null)
    {
        var records = await _library.GetReleaseGroupsAsync().ConfigureAwait(true);
        Groups.Clear();
        foreach (var record in records) Groups.Add(record);
        // Same reselection rule; assigning the group also starts the member reload through the
        // setter.
        SelectedGroup = select is { } id ? Groups.FirstOrDefault(g => g.GroupId == id) : Groups.FirstOrDefault();
        OnPropertyChanged(nameof(HasSelectedGroup));
    }

    private async Task ReloadGroupMembersAsync()
    {
        // Uses the same generation scheme as ReloadGuardiansAsync with its own counter, so a slow
        // fetch for an earlier group never fills the list for the current one.
        var generation = ++_memberReloadGeneration;
        GroupMembers.Clear();
        SelectedGroupMember = null;
        OnPropertyChanged(nameof(HasSelectedGroup));
        if (SelectedGroup is null) { return; }
        try
        {
            var records = await _library.GetGroupMembersAsync(SelectedGroup.GroupId).ConfigureAwait(true);
            if (generation != _memberReloadGeneration) { return; }
            foreach (var record in records) GroupMembers.Add(record);
        }
        catch (Exception ex)
        {
            // Logged only; GroupMembers stays empty and StatusText is unchanged.
            Log.Warning(ex, "Failed to load group members.");
        }
    }

    /// <summary>
    /// With no selection the drafts get the same defaults as a new person, so a null selection
    /// shows a blank form.
    /// </summary>
    private void SyncPersonDraft()
    {
        if (_suppressDraftSync) { return; }
        PersonNameDraft = SelectedPerson?.CanonicalName ?? string.Empty;
        PersonLegalNameDraft = SelectedPerson?.LegalName ?? string.Empty;
        PersonAgeCategoryDraft = SelectedPerson?.AgeCategory ?? "unknown";
        PersonIdentityStatusDraft = SelectedPerson?.IdentityStatus ?? "confirmed";
        PersonNotesDraft = SelectedPerson?.Notes ?? string.Empty;
        OnPropertyChanged(nameof(HasSelectedPerson));
    }

    /// <summary>
    /// ReloadGuardiansAsync calls this directly to blank the guardian form, so it has no
    /// suppression check.
    /// </summary>
    private void SyncGuardianDraft()
    {
        GuardianNameDraft = SelectedGuardian?.GuardianName ?? string.Empty;
        GuardianRelationshipDraft = SelectedGuardian?.RelationshipType ?? string.Empty;
        GuardianEmailDraft = SelectedGuardian?.ContactEmail ?? string.Empty;
        GuardianPhoneDraft = SelectedGuardian?.ContactPhone ?? string.Empty;
    }

    private void SyncPropertyDraft()
    {
        if (_suppressDraftSync) { return; }
        PropDisplayNameDraft = SelectedPropertySubject?.DisplayName ?? string.Empty;
        PropKindDraft = SelectedPropertySubject?.SubjectKind ?? "private_property";
        PropOwnerDraft = SelectedPropertySubject?.OwnerDisplayName ?? string.Empty;
        PropLocationHintDraft = SelectedPropertySubject?.LocationHint ?? string.Empty;
        PropRequirementDraft = SelectedPropertySubject?.DefaultReleaseRequirement ?? "required";
        PropNotesDraft = SelectedPropertySubject?.Notes ?? string.Empty;
    }

    private void SyncGroupDraft()
    {
        if (_suppressDraftSync) { return; }
        GroupDisplayNameDraft = SelectedGroup?.DisplayName ?? string.Empty;
        GroupKindDraft = SelectedGroup?.GroupKind ?? "custom";
        GroupNotesDraft = SelectedGroup?.Notes ?? string.Empty;
        OnPropertyChanged(nameof(HasSelectedGroup));
    }

    // --------------------------------------------------------- button handlers

    private void NewPersonButton_Click(object? sender, RoutedEventArgs e)
    {
        // Clearing the selection syncs the drafts only if a person was selected, so the drafts are
        // reset explicitly below as well; this also clears text typed while no person was
        // selected.
        SelectedPerson = null;
        _suppressDraftSync = true;
        PersonNameDraft = PersonLegalNameDraft = PersonNotesDraft = string.Empty;
        PersonAgeCategoryDraft = "unknown";
        PersonIdentityStatusDraft = "confirmed";
        _suppressDraftSync = false;
        Guardians.Clear();
        StatusText = Localizer.Tr("RSL_Cb_NewPerson");
    }

    /// <summary>
    /// RunAsync catches exceptions from the save and the reload, so none escapes this async void
    /// handler.
    /// </summary>
    private async void SavePersonButton_Click(object? sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only name only sets a message; no service call is made.
        if (string.IsNullOrWhiteSpace(PersonNameDraft))
        {
            StatusText = Localizer.Tr("RSL_Cb_PersonNameEmpty");
            return;
        }
        await RunAsync(async () =>
        {
            // A fresh record is built rather than the selected one being edited; only the id and
            // creation time carry over, and every other field comes from the drafts. With no
            // selection a new record is sent, and the service returns the saved record with its
            // id.
            var person = SelectedPerson is { } existing
                ? new ReleasePersonRecord { PersonId = existing.PersonId, CreatedUtc = existing.CreatedUtc }
                : new ReleasePersonRecord();
            // Example: a name draft of "  Ann  " is saved as "Ann"; a whitespace-only legal name
            // or notes draft is saved as null, not as an empty string.
            person.CanonicalName = PersonNameDraft.Trim();
            person.LegalName = string.IsNullOrWhiteSpace(PersonLegalNameDraft) ? null : PersonLegalNameDraft.Trim();
            person.AgeCategory = PersonAgeCategoryDraft;
            person.IdentityStatus = PersonIdentityStatusDraft;
            person.Notes = string.IsNullOrWhiteSpace(PersonNotesDraft) ? null : PersonNotesDraft.Trim();
            var saved = await _library.SavePersonAsync(person).ConfigureAwait(true);
            // Reloading with the saved id keeps the edited person selected and refreshes the
            // drafts and guardians from the stored copy.
            await ReloadPeopleAsync(saved.PersonId).ConfigureAwait(true);
            StatusText = Localizer.TrFormat("RSL_Cb_SavedPersonFormat", saved.CanonicalName);
            RaiseLibraryChanged();
        });
    }

    private async void DeletePersonButton_Click(object? sender, RoutedEventArgs e)
    {
        // The person is captured before the await, so the status message can still name them after
        // the reload has moved the selection.
        if (SelectedPerson is not { } person) { return; }
        await RunAsync(async () =>
        {
            await _library.SoftDeletePersonAsync(person.PersonId).ConfigureAwait(true);
            // Reloaded without an id, so the first remaining person becomes selected, or null when
            // none remain.
            await ReloadPeopleAsync().ConfigureAwait(true);
            StatusText = Localizer.TrFormat("RSL_Cb_DeletedPersonFormat", person.CanonicalName);
            RaiseLibraryChanged();
        });
    }

    private async void SaveGuardianButton_Click(object? sender, RoutedEventArgs e)
    {
        // A guardian belongs to a person, so one must be selected; that selection supplies the
        // guardian's PersonId.
        if (SelectedPerson is not { } person)
        {
            StatusText = Localizer.Tr("RSL_Cb_SelectPerson");
            return;
        }
        if (string.IsNullOrWhiteSpace(GuardianNameDraft))
        {
            StatusText = Localizer.Tr("RSL_Cb_GuardianNameEmpty");
            return;
        }
        await RunAsync(async () =>
        {
            // An edit keeps the existing guardian's id, creation time and IsPrimary flag, which no
            // draft covers; the owner is always the currently selected person.
            var guardian = SelectedGuardian is { } existing
                ? new GuardianInfoRecord
                {
                    GuardianId = existing.GuardianId,
                    PersonId = person.PersonId,
                    CreatedUtc = existing.CreatedUtc,
                    IsPrimary = existing.IsPrimary,
                }
                : new GuardianInfoRecord { PersonId = person.PersonId };
            guardian.GuardianName = GuardianNameDraft.Trim();
            // A blank relationship is saved as "guardian"; a blank email or phone becomes null.
            guardian.RelationshipType = string.IsNullOrWhiteSpace(GuardianRelationshipDraft) ? "guardian" : GuardianRelationshipDraft.Trim();
            guardian.ContactEmail = string.IsNullOrWhiteSpace(GuardianEmailDraft) ? null : GuardianEmailDraft.Trim();
            guardian.ContactPhone = string.IsNullOrWhiteSpace(GuardianPhoneDraft) ? null : GuardianPhoneDraft.Trim();
            await _library.SaveGuardianAsync(guardian).ConfigureAwait(true);
            // The reload clears SelectedGuardian and the guardian drafts, so after a save no
            // guardian is selected and the form is blank.
            await ReloadGuardiansAsync().ConfigureAwait(true);
            StatusText = Localizer.Tr("RSL_Cb_SavedGuardian");
        });
    }

    private async void DeleteGuardianButton_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedGuardian is not { } guardian) { return; }
        await RunAsync(async () =>
        {
            // Uses the captured guardian's id; the reload that follows clears the selection and
            // the form.
            await _library.RemoveGuardianAsync(guardian.GuardianId).ConfigureAwait(true);
            await ReloadGuardiansAsync().ConfigureAwait(true);
            StatusText = Localizer.Tr("RSL_Cb_RemovedGuardian");
        });
    }

    private void NewPropertyButton_Click(object? sender, RoutedEventArgs e)
    {
        // Same pattern as NewPersonButton_Click: the drafts are reset explicitly, since clearing
        // an already-null selection does not sync them.
        SelectedPropertySubject = null;
        _suppressDraftSync = true;
        PropDisplayNameDraft = PropOwnerDraft = PropLocationHintDraft = PropNotesDraft = string.Empty;
        PropKindDraft = "private_property";
        PropRequirementDraft = "required";
        _suppressDraftSync = false;
        StatusText = Localizer.Tr("RSL_Cb_NewProperty");
    }

    private async void SavePropertyButton_Click(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(PropDisplayNameDraft))
        {
            StatusText = Localizer.Tr("RSL_Cb_PropertyNameEmpty");
            return;
        }
        await RunAsync(async () =>
        {
            // As with people, only the id and creation time carry over; a whitespace-only owner,
            // location or notes draft is stored as null.
            var subject = SelectedPropertySubject is { } existing
                ? new PropertySubjectRecord { PropertySubjectId = existing.PropertySubjectId, CreatedUtc = existing.CreatedUtc }
                : new PropertySubjectRecord();
            subject.DisplayName = PropDisplayNameDraft.Trim();
            subject.SubjectKind = PropKindDraft;
            subject.OwnerDisplayName = string.IsNullOrWhiteSpace(PropOwnerDraft) ? null : PropOwnerDraft.Trim();
            subject.LocationHint = string.IsNullOrWhiteSpace(PropLocationHintDraft) ? null : PropLocationHintDraft.Trim();
            subject.DefaultReleaseRequirement = PropRequirementDraft;
            subject.Notes = string.IsNullOrWhiteSpace(PropNotesDraft) ? null : PropNotesDraft.Trim();
            var saved = await _library.SavePropertySubjectAsync(subject).ConfigureAwait(true);
            // Reselecting the saved id keeps the edited subject in the form.
            await ReloadPropertySubjectsAsync(saved.PropertySubjectId).ConfigureAwait(true);
            StatusText = Localizer.TrFormat("RSL_Cb_SavedPropertyFormat", saved.DisplayName);
            RaiseLibraryChanged();
        });
    }

    private async void DeletePropertyButton_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedPropertySubject is not { } subject) { return; }
        await RunAsync(async () =>
        {
            await _library.SoftDeletePropertySubjectAsync(subject.PropertySubjectId).ConfigureAwait(true);
            // Without an id the first remaining subject becomes selected, or none.
            await ReloadPropertySubjectsAsync().ConfigureAwait(true);
            StatusText = Localizer.TrFormat("RSL_Cb_DeletedPropertyFormat", subject.DisplayName);
            RaiseLibraryChanged();
        });
    }

    private void NewGroupButton_Click(object? sender, RoutedEventArgs e)
    {
        SelectedGroup = null;
        _suppressDraftSync = true;
        GroupDisplayNameDraft = GroupNotesDraft = string.Empty;
        GroupKindDraft = "custom";
        _suppressDraftSync = false;
        // The blank form has no group, so its member list is emptied directly.
        GroupMembers.Clear();
        StatusText = Localizer.Tr("RSL_Cb_NewGroup");
    }

    private async void SaveGroupButton_Click(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(GroupDisplayNameDraft))
        {
            StatusText = Localizer.Tr("RSL_Cb_GroupNameEmpty");
            return;
        }
        await RunAsync(async () =>
        {
            var group = SelectedGroup is { } existing
                ? new ReleaseGroupRecord { GroupId = existing.GroupId, CreatedUtc = existing.CreatedUtc }
                : new ReleaseGroupRecord();
            group.DisplayName = GroupDisplayNameDraft.Trim();
            // The group kind is trimmed like the text drafts, and a blank kind is saved as
            // "custom".
            group.GroupKind = string.IsNullOrWhiteSpace(GroupKindDraft) ? "custom" : GroupKindDraft.Trim();
            group.Notes = string.IsNullOrWhiteSpace(GroupNotesDraft) ? null : GroupNotesDraft.Trim();
            var saved = await _library.SaveReleaseGroupAsync(group).ConfigureAwait(true);
            await ReloadGroupsAsync(saved.GroupId).ConfigureAwait(true);
            StatusText = Localizer.TrFormat("RSL_Cb_SavedGroupFormat", saved.DisplayName);
            RaiseLibraryChanged();
        });
    }

    private async void DeleteGroupButton_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedGroup is not { } group) { return; }
        await RunAsync(async () =>
        {
            await _library.SoftDeleteReleaseGroupAsync(group.GroupId).ConfigureAwait(true);
            // Without an id the first remaining group becomes selected, and its members load
            // through the setter.
            await ReloadGroupsAsync().ConfigureAwait(true);
            StatusText = Localizer.TrFormat("RSL_Cb_DeletedGroupFormat", group.DisplayName);
            RaiseLibraryChanged();
        });
    }

    private async void AddGroupMemberButton_Click(object? sender, RoutedEventArgs e)
    {
        // Both a group and a person to add must be chosen; otherwise the click does nothing and
        // shows no message.
        if (SelectedGroup is not { } group || SelectedPersonToAddToGroup is not { } person) { return; }
        await RunAsync(async () =>
        {
            await _library.AddPersonToGroupAsync(group.GroupId, person.PersonId).ConfigureAwait(true);
            // Only the member list is reloaded; Groups and People stay as they are and
            // LibraryChanged is not raised.
            await ReloadGroupMembersAsync().ConfigureAwait(true);
            StatusText = Localizer.TrFormat("RSL_Cb_AddedMemberFormat", person.CanonicalName, group.DisplayName);
        });
    }

    private async void RemoveGroupMemberButton_Click(object? sender, RoutedEventArgs e)
    {
        // The member comes from GroupMembers, the list the service returned for this group.
        if (SelectedGroup is not { } group || SelectedGroupMember is not { } member) { return; }
        await RunAsync(async () =>
        {
            await _library.RemovePersonFromGroupAsync(group.GroupId, member.PersonId).ConfigureAwait(true);
            await ReloadGroupMembersAsync().ConfigureAwait(true);
            StatusText = Localizer.TrFormat("RSL_Cb_RemovedMemberFormat", member.CanonicalName, group.DisplayName);
        });
    }

    /// <summary>
    /// Wrapper for every service action: an exception from the action or its reloads is logged,
    /// shown in StatusText and not rethrown, so the success message and LibraryChanged are skipped.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try { await action().ConfigureAwait(true); }
        catch (Exception ex)
        {
            Log.Warning(ex, "Subject library action failed.");
            StatusText = Localizer.TrFormat("ReleaseImagePanel_Av_ActionFailedFormat", ex.Message);
        }
    }

    /// <summary>
    /// Each caller reaches this after awaits that resume on the UI context, so listeners run there.
    /// </summary>
    private void RaiseLibraryChanged() => LibraryChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Lets the window's own title bar move the window; only a left-button press starts the drag.
    /// </summary>
    private void TitleBar_PointerPressed(object? sender, global::Avalonia.Input.PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();
}
