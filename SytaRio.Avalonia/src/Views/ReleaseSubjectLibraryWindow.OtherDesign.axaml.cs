/*
 * Backs an Avalonia window for editing a library of release subjects (groups, people, guardians
 * and properties) loaded from an optional ReleaseSubjectLibraryService. The window is its own
 * DataContext, so the XAML binds straight to these properties, and the setters raise change
 * notifications through SetField and OnPropertyChanged. Loading fills four private lists and then
 * selects the first item of each. Selecting a record copies its values into editable fields, and
 * the group button handlers send those fields back to the service. When a fixed group id is given,
 * every load is narrowed to that group; with no service, every list stays empty and every button
 * handler returns at once.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;
using SytaRio.Services.Release;

namespace SytaRio.App.Avalonia.Views;

public partial class ReleaseSubjectLibraryWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Null when the window is built through the parameterless constructor; every loader then
    /// yields an empty list and every click handler returns before doing anything.
    /// </summary>
    private readonly ReleaseSubjectLibraryService? _subjectLibraryService;
    /// <summary>
    /// When set, the loaders ask only for the group with this id and for the people, guardians and
    /// properties tied to it, instead of the whole library.
    /// </summary>
    private readonly int? _fixedGroupId;
    /// <summary>
    /// Backing lists that the loaders clear and refill in place; the public list properties never
    /// expose them directly, only copies.
    /// </summary>
    private readonly List<ReleaseGroupRecord> _groups = [];
    private readonly List<ReleasePersonRecord> _people = [];
    private readonly List<GuardianInfoRecord> _guardians = [];
    private readonly List<PropertySubjectRecord> _properties = [];
    /// <summary>
    /// Current selections. Null means nothing is chosen, and the editable fields below then keep
    /// whatever the previous selection put in them.
    /// </summary>
    private ReleaseGroupRecord? _selectedGroup;
    private ReleasePersonRecord? _selectedPerson;
    private GuardianInfoRecord? _selectedGuardian;
    private PropertySubjectRecord? _selectedProperty;
    /// <summary>
    /// Editable form fields for the four editors. Each starts from a fixed default and is
    /// overwritten with a record's values whenever a non-null record of its kind is selected.
    /// </summary>
    private string _newGroupName = "简介";
    private string _selectedGroupKind = ReleaseGroupKind.SchoolExperience;
    private string _newGroupNotes = string.Empty;
    private string _selectedGroupOwnerCanonicalName = string.Empty;
    private string _selectedGroupDefaultReleaseRequirement = ReleaseSubjectRelationshipAssets.Optional;
    private string _selectedGroupMemberToAdd = string.Empty;
    private string _newPersonCanonicalName = string.Empty;
    private string _newPersonLegalName = string.Empty;
    private string _selectedAgeCategory = ReleaseSubjectInformation.Adult;
    private string _selectedIdentityStatus = ReleaseSubjectInformation.Unverified;
    private string _newPersonNotes = string.Empty;
    private string _newGuardianName = string.Empty;
    private string _newGuardianRelationship = string.Empty;
    private string _newGuardianContactEmail = string.Empty;
    private string _newGuardianContactPhone = string.Empty;
    private string _selectedGuardianKind = ReleaseGuardianKind.LegalGuardian;
    private string _newGuardianNotes = string.Empty;
    private string _newPropertyDisplayName = string.Empty;
    private string _newPropertyKind = ReleaseSubjectInformation.Landmark;
    private string _newPropertyLocationHint = string.Empty;
    private string _selectedPropertyDefaultReleaseRequirement = ReleaseSubjectRelationshipAssets.Optional;
    private string _newPropertyNotes = string.Empty;

    /// <summary>
    /// Builds the window with no service and no fixed group, so it opens with empty lists and inert
    /// buttons.
    /// </summary>
    public ReleaseSubjectLibraryWindow()
        : this(null, null)
    {
    }

    /// <summary>
    /// Loading starts without being awaited, so the constructor returns before any data arrives.
    /// DataContext is assigned first so the lists and selections the loaders set are already bound.
    /// </summary>
    public ReleaseSubjectLibraryWindow(ReleaseSubjectLibraryService? subjectLibraryService, int? fixedGroupId)
    {
        InitializeComponent();
        _subjectLibraryService = subjectLibraryService;
        _fixedGroupId = fixedGroupId;
        DataContext = this;
        _ = LoadDataAsync();
    }

    /// <summary>
    /// Forwards a plain int as int?, so a caller passing an id always gets the fixed-group
    /// filtering.
    /// </summary>
    public ReleaseSubjectLibraryWindow(ReleaseSubjectLibraryService? subjectLibraryService, int fixedGroupId)
        : this(subjectLibraryService, (int?)fixedGroupId)
    {
    }

    /// <summary>
    /// Each read builds a new copy of the backing list, so raising PropertyChanged for these names
    /// gives the bindings a new list object rather than the one the loaders mutate.
    /// </summary>
    public IReadOnlyList<ReleaseGroupRecord> Groups => _groups.ToList();
    public IReadOnlyList<ReleasePersonRecord> People => _people.ToList();
    public IReadOnlyList<GuardianInfoRecord> Guardians => _guardians.ToList();
    public IReadOnlyList<PropertySubjectRecord> Properties => _properties.ToList();
    /// <summary>
    /// Option sources for the combo boxes, read from shared static arrays on each access.
    /// </summary>
    public string[] GroupKinds => ReleaseSubjectInformation.GroupKinds;
    public string[] GuardianKinds => ReleaseSubjectInformation.GuardianKinds;
    public string[] AgeCategories => ReleaseSubjectInformation.AgeCategories;
    public string[] IdentityStatuses => ReleaseSubjectInformation.IdentityStatuses;
    public string[] PropertyKinds => ReleaseSubjectInformation.PropertyKinds;
    public string[] RelationshipRequirements => ReleaseSubjectRelationshipAssets.RelationshipRequirements;
    /// <summary>
    /// Raised by the SelectedPerson and SelectedGroup setters so bindings that depend on a
    /// selection follow it.
    /// </summary>
    public bool HasSelectedPerson => SelectedPerson is not null;
    public bool HasSelectedGroup => SelectedGroup is not null;
    /// <summary>
    /// Owner name when it has non-whitespace text, otherwise the GetDefaultGuardianDisplayName
    /// fallback. Example: owner "  ", guardian name "" and person name " X " give "X".
    /// </summary>
    public string SelectedGroupGuardianDisplayName => string.IsNullOrWhiteSpace(SelectedGroupOwnerCanonicalName)
        ? GetDefaultGuardianDisplayName()
        : SelectedGroupOwnerCanonicalName.Trim();
    /// <summary>
    /// Shows a localized placeholder instead of a blank owner. The setter writes straight to
    /// SelectedGroupOwnerCanonicalName, whose setter then re-announces both display properties.
    /// </summary>
    public string SelectedGroupOwnerCanonicalNameDisplay
    {
        get => string.IsNullOrWhiteSpace(SelectedGroupOwnerCanonicalName)
            ? UiLocalizer.GetString("ReleaseSubjectLibraryWindow_Group_OwnerNotSet")
            : SelectedGroupOwnerCanonicalName.Trim();
        set => SelectedGroupOwnerCanonicalName = value;
    }

    public string NewGroupName
    {
        get => _newGroupName;
        set => SetField(ref _newGroupName, value);
    }

    public string SelectedGroupKind
    {
        get => _selectedGroupKind;
        set => SetField(ref _selectedGroupKind, value);
    }

    public string NewGroupNotes
    {
        get => _newGroupNotes;
        set => SetField(ref _newGroupNotes, value);
    }

    public string SelectedGroupOwnerCanonicalName
    {
        get => _selectedGroupOwnerCanonicalName;
        set
        {
            // Both derived display properties read this value, so they are re-announced only when
            // SetField reports an actual change.
            if (SetField(ref _selectedGroupOwnerCanonicalName, value))
            {
                OnPropertyChanged(nameof(SelectedGroupGuardianDisplayName));
                OnPropertyChanged(nameof(SelectedGroupOwnerCanonicalNameDisplay));
            }
        }
    }

    public string SelectedGroupDefaultReleaseRequirement
    {
        get => _selectedGroupDefaultReleaseRequirement;
        set => SetField(ref _selectedGroupDefaultReleaseRequirement, value);
    }

    public string SelectedGroupMemberToAdd
    {
        get => _selectedGroupMemberToAdd;
        set => SetField(ref _selectedGroupMemberToAdd, value);
    }

    public string NewPersonCanonicalName
    {
        get => _newPersonCanonicalName;
        set
        {
            // The guardian display name falls back to this name when the owner and guardian names
            // are blank, so its binding is refreshed too.
            if (SetField(ref _newPersonCanonicalName, value))
            {
                OnPropertyChanged(nameof(SelectedGroupGuardianDisplayName));
            }
        }
    }

    public string NewPersonLegalName
    {
        get => _newPersonLegalName;
        set => SetField(ref _newPersonLegalName, value);
    }

    public string SelectedAgeCategory
    {
        get => _selectedAgeCategory;
        set => SetField(ref _selectedAgeCategory, value);
    }

    public string SelectedIdentityStatus
    {
        get => _selectedIdentityStatus;
        set => SetField(ref _selectedIdentityStatus, value);
    }

    public string NewPersonNotes
    {
        get => _newPersonNotes;
        set => SetField(ref _newPersonNotes, value);
    }

    public string NewGuardianName
    {
        get => _newGuardianName;
        set
        {
            // The guardian display name prefers this name over the person name, so its binding is
            // refreshed on every change.
            if (SetField(ref _newGuardianName, value))
            {
                OnPropertyChanged(nameof(SelectedGroupGuardianDisplayName));
            }
        }
    }

    public string NewGuardianRelationship
    {
        get => _newGuardianRelationship;
        set => SetField(ref _newGuardianRelationship, value);
    }

    public string NewGuardianContactEmail
    {
        get => _newGuardianContactEmail;
        set => SetField(ref _newGuardianContactEmail, value);
    }

    public string NewGuardianContactPhone
    {
        get => _newGuardianContactPhone;
        set => SetField(ref _newGuardianContactPhone, value);
    }

    public string SelectedGuardianKind
    {
        get => _selectedGuardianKind;
        set
        {
            // Re-announces the guardian display name whenever the kind changes as well.
            if (SetField(ref _selectedGuardianKind, value))
            {
                OnPropertyChanged(nameof(SelectedGroupGuardianDisplayName));
            }
        }
    }

    public string NewGuardianNotes
    {
        get => _newGuardianNotes;
        set => SetField(ref _newGuardianNotes, value);
    }

    public string NewPropertyDisplayName
    {
        get => _newPropertyDisplayName;
        set => SetField(ref _newPropertyDisplayName, value);
    }

    public string NewPropertyKind
    {
        get => _newPropertyKind;
        set => SetField(ref _newPropertyKind, value);
    }

    public string NewPropertyLocationHint
    {
        get => _newPropertyLocationHint;
        set => SetField(ref _newPropertyLocationHint, value);
    }

    public string SelectedPropertyDefaultReleaseRequirement
    {
        get => _selectedPropertyDefaultReleaseRequirement;
        set => SetField(ref _selectedPropertyDefaultReleaseRequirement, value);
    }

    public string NewPropertyNotes
    {
        get => _newPropertyNotes;
        set => SetField(ref _newPropertyNotes, value);
    }

    /// <summary>
    /// Runs the four loaders one after another, each awaited. Selecting the first group inside
    /// LoadGroupsAsync already starts a refresh when a group is found; the last two steps run it
    /// again once all four lists are filled.
    /// </summary>
    private async Task LoadDataAsync()
    {
        await LoadGroupsAsync();
        await LoadPeopleAsync();
        await LoadGuardiansAsync();
        await LoadPropertiesAsync();
        await LoadBoundPersonIdsForGroupAsync(SelectedGroup);
        RefreshSelectedSubjectNames();
    }

    /// <summary>
    /// Shared by selection changes and the member handler: awaits LoadBoundPersonIdsForGroupAsync
    /// for the current group, then re-announces the two owner display properties.
    /// </summary>
    private async Task RefreshSelectedSubjectNamesAsync()
    {
        await LoadBoundPersonIdsForGroupAsync(SelectedGroup);
        RefreshSelectedSubjectNames();
    }

    /// <summary>
    /// Only raises notifications; it reads no data, so callers load whatever is needed first.
    /// </summary>
    private void RefreshSelectedSubjectNames()
    {
        OnPropertyChanged(nameof(SelectedGroupGuardianDisplayName));
        OnPropertyChanged(nameof(SelectedGroupOwnerCanonicalNameDisplay));
    }

    /// <summary>
    /// Fallback chain for the guardian display: guardian name when not blank, else the person's
    /// canonical name, both trimmed. If both are blank the result is an empty string.
    /// </summary>
    private string GetDefaultGuardianDisplayName()
    {
        return string.IsNullOrWhiteSpace(NewGuardianName)
            ? NewPersonCanonicalName.Trim()
            : NewGuardianName.Trim();
    }

    private async Task LoadGroupsAsync()
    {
        // No service yields an empty collection. With a fixed id, all groups are fetched and
        // filtered here to that id, keeping at most one; if none matches, the list ends up empty
        // and SelectedGroup becomes null. ConfigureAwait(true) resumes on the captured UI context,
        // so the list and property changes after the await run there.
        var groups = _subjectLibraryService is null
            ? []
            : _fixedGroupId is int fixedId
            ? (await _subjectLibraryService.GetGroupsAsync().ConfigureAwait(true)).Where(group => group.Id == fixedId).Take(1).ToList()
            : await _subjectLibraryService.GetGroupsAsync().ConfigureAwait(true);
        // The list is cleared and refilled in place, and bindings are told to read a fresh view.
        _groups.Clear();
        _groups.AddRange(groups);
        OnPropertyChanged(nameof(Groups));
        // Selecting the first group copies its values into the group editor fields and starts the
        // owner display refresh.
        SelectedGroup = _groups.FirstOrDefault();
    }

    private async Task LoadPeopleAsync()
    {
        // Same three-way choice as LoadGroupsAsync, but the fixed-group case uses a group-specific
        // service call rather than filtering the full list here.
        var people = _subjectLibraryService is null
            ? []
            : _fixedGroupId is int fixedId
            ? await _subjectLibraryService.GetPeopleForGroupAsync(fixedId).ConfigureAwait(true)
            : await _subjectLibraryService.GetPeopleAsync().ConfigureAwait(true);
        _people.Clear();
        _people.AddRange(people);
        OnPropertyChanged(nameof(People));
        // Selecting the first person fills the person editor fields; an empty list sets the
        // selection to null and leaves those fields as they were.
        SelectedPerson = _people.FirstOrDefault();
    }

    private async Task LoadGuardiansAsync()
    {
        var guardians = _subjectLibraryService is null
            ? []
            : _fixedGroupId is int fixedId
            ? await _subjectLibraryService.GetGuardiansForGroupAsync(fixedId).ConfigureAwait(true)
            : await _subjectLibraryService.GetGuardiansAsync().ConfigureAwait(true);
        _guardians.Clear();
        _guardians.AddRange(guardians);
        OnPropertyChanged(nameof(Guardians));
        // Guardians and properties follow the same pattern: refill, notify, then select the first
        // entry or null.
        SelectedGuardian = _guardians.FirstOrDefault();
    }

    private async Task LoadPropertiesAsync()
    {
        var properties = _subjectLibraryService is null
            ? []
            : _fixedGroupId is int fixedId
            ? await _subjectLibraryService.GetPropertiesForGroupAsync(fixedId).ConfigureAwait(true)
            : await _subjectLibraryService.GetPropertiesAsync().ConfigureAwait(true);
        _properties.Clear();
        _properties.AddRange(properties);
        OnPropertyChanged(nameof(Properties));
        SelectedProperty = _properties.FirstOrDefault();
    }

    public ReleaseGroupRecord? SelectedGroup
    {
        get => _selectedGroup;
        set
        {
            // Editor fields are copied only on an actual change and only from a non-null group.
            // The refresh is started without awaiting, even when the selection becomes null.
            if (SetField(ref _selectedGroup, value))
            {
                OnPropertyChanged(nameof(HasSelectedGroup));
                if (value is not null)
                {
                    NewGroupName = value.DisplayName;
                    NewGroupNotes = value.Notes;
                    SelectedGroupKind = value.GroupKind;
                    // Assigning the owner through its property also re-announces both owner
                    // display properties.
                    SelectedGroupOwnerCanonicalName = value.OwnerCanonicalName;
                    SelectedGroupDefaultReleaseRequirement = value.DefaultReleaseRequirement;
                }

                _ = RefreshSelectedSubjectNamesAsync();
            }
        }
    }

    public ReleasePersonRecord? SelectedPerson
    {
        get => _selectedPerson;
        set
        {
            // Copies the person into the editor; assigning NewPersonCanonicalName here also
            // refreshes the guardian display name.
            if (SetField(ref _selectedPerson, value))
            {
                OnPropertyChanged(nameof(HasSelectedPerson));
                if (value is not null)
                {
                    NewPersonCanonicalName = value.CanonicalName;
                    NewPersonLegalName = value.LegalName;
                    SelectedAgeCategory = value.AgeCategory;
                    SelectedIdentityStatus = value.IdentityStatus;
                    NewPersonNotes = value.Notes;
                }
            }
        }
    }

    public GuardianInfoRecord? SelectedGuardian
    {
        get => _selectedGuardian;
        set
        {
            // Unlike the group and person setters, no Has-property is raised, and a null selection
            // leaves the guardian fields untouched.
            if (SetField(ref _selectedGuardian, value) && value is not null)
            {
                NewGuardianName = value.DisplayName;
                NewGuardianRelationship = value.Relationship;
                NewGuardianContactEmail = value.ContactEmail;
                NewGuardianContactPhone = value.ContactPhone;
                // Setting the guardian name and kind each re-announce the guardian display name.
                SelectedGuardianKind = value.GuardianKind;
                NewGuardianNotes = value.Notes;
            }
        }
    }

    public PropertySubjectRecord? SelectedProperty
    {
        get => _selectedProperty;
        set
        {
            // Fills the property editor only from a non-null selection that differs from the
            // current one.
            if (SetField(ref _selectedProperty, value) && value is not null)
            {
                NewPropertyDisplayName = value.DisplayName;
                NewPropertyKind = value.PropertyKind;
                NewPropertyLocationHint = value.LocationHint;
                SelectedPropertyDefaultReleaseRequirement = value.DefaultReleaseRequirement;
                NewPropertyNotes = value.Notes;
            }
        }
    }

    /// <summary>
    /// Creates a group with fixed starting values, selects the returned record, then appends it to
    /// the backing list. The selection is set first, so the editor fields are filled from the new
    /// group before it is added.
    /// </summary>
    private async void NewGroupButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_subjectLibraryService is null)
        {
            return;
        }

        // The service result is assigned straight to SelectedGroup, so the editor reflects
        // whatever the service stored, not the literal arguments.
        SelectedGroup = await _subjectLibraryService.CreateGroupAsync(
            "新建分组",
            ReleaseSubjectInformation.SchoolExperience,
            string.Empty,
            ReleaseSubjectInformation.Optional).ConfigureAwait(true);
        // A null result from the service adds nothing to the list.
        if (SelectedGroup is not null)
        {
            _groups.Add(SelectedGroup);
        }
    }

    private async void SaveGroupButton_Click(object? sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only name aborts the save before the service is called.
        if (_subjectLibraryService is null
            || SelectedGroup is null
            || string.IsNullOrWhiteSpace(NewGroupName))
        {
            return;
        }

        // Sends the current editor values, not the stored record's, together with the selected
        // group's id.
        var updatedGroup = await _subjectLibraryService.UpdateGroupAsync(
            SelectedGroup.Id,
            NewGroupName,
            SelectedGroupKind,
            NewGroupNotes,
            SelectedGroupOwnerCanonicalName,
            SelectedGroupDefaultReleaseRequirement).ConfigureAwait(true);
        if (updatedGroup is null)
        {
            return;
        }

        // Matching is by Id because updatedGroup is a different object from the stored entry; if
        // no entry matches, the list stays unchanged.
        var index = _groups.FindIndex(group => group.Id == updatedGroup.Id);
        if (index >= 0)
        {
            _groups[index] = updatedGroup;
        }

        // Selecting the new instance reloads the name, notes, kind, owner and requirement fields
        // from what the service returned.
        SelectedGroup = updatedGroup;
    }

    private async void DeleteGroupButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_subjectLibraryService is null || SelectedGroup is null)
        {
            return;
        }

        // The service deletion is awaited before the local list changes.
        await _subjectLibraryService.DeleteGroupAsync(SelectedGroup.Id).ConfigureAwait(true);
        _groups.Remove(SelectedGroup);
        // The next selection is the first remaining group, or null when none remain.
        SelectedGroup = _groups.FirstOrDefault();
    }

    private async void AddGroupMemberButton_Click(object? sender, RoutedEventArgs e)
    {
        // The property pattern aborts when TryGetSelectedGroupMemberPerson yields null, as well as
        // when there is no service or no group.
        if (_subjectLibraryService is null || SelectedGroup is null || TryGetSelectedGroupMemberPerson() is not { } person)
        {
            return;
        }

        // Adds the person with the Standalone value, then clears the input and awaits the same
        // refresh used on selection changes.
        await _subjectLibraryService.AddMemberToGroupAsync(SelectedGroup.Id, person.Id, ReleaseSubjectInformation.Standalone).ConfigureAwait(true);
        SelectedGroupMemberToAdd = string.Empty;
        await RefreshSelectedSubjectNamesAsync().ConfigureAwait(true);
    }
}
