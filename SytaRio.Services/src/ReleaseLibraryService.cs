/*
 * Serves the release library by passing most calls straight to one repository each, and adds a few
 * rules of its own. Save methods for people, guardians, property subjects and groups give a record
 * with an empty id a new Guid and CreatedUtc, then always set UpdatedUtc and upsert. Document
 * reads and saves fill in full file paths from the stored relative paths through the storage
 * service. The active validation profile is kept as a library setting and is resolved against the
 * profile list with fallbacks.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Repositories;

namespace SytaRio.Services;

public sealed class ReleaseLibraryService : IReleaseLibraryService
{
    /// <summary>
    /// Setting key under which the active validation profile's code is stored.
    /// </summary>
    private const string KeyActiveValidationProfile = "release_validation_profile_v1";

    private readonly ILibraryService _libraryService;
    private readonly ReleaseDocumentRepository _releaseDocumentRepository;
    private readonly ReleasePersonRepository _releasePersonRepository;
    private readonly PropertySubjectRepository _propertySubjectRepository;
    private readonly ReleaseGroupRepository _releaseGroupRepository;
    private readonly ReleaseDocumentSubjectLinkRepository _releaseDocumentSubjectLinkRepository;
    private readonly ReleaseValidationProfileRepository _releaseValidationProfileRepository;
    private readonly IReleaseStorageService _releaseStorageService;

    public ReleaseLibraryService(
        ILibraryService libraryService,
        ReleaseDocumentRepository releaseDocumentRepository,
        ReleasePersonRepository releasePersonRepository,
        PropertySubjectRepository propertySubjectRepository,
        ReleaseGroupRepository releaseGroupRepository,
        ReleaseDocumentSubjectLinkRepository releaseDocumentSubjectLinkRepository,
        ReleaseValidationProfileRepository releaseValidationProfileRepository,
        IReleaseStorageService releaseStorageService)
    {
        _libraryService = libraryService;
        _releaseDocumentRepository = releaseDocumentRepository;
        _releasePersonRepository = releasePersonRepository;
        _propertySubjectRepository = propertySubjectRepository;
        _releaseGroupRepository = releaseGroupRepository;
        _releaseDocumentSubjectLinkRepository = releaseDocumentSubjectLinkRepository;
        _releaseValidationProfileRepository = releaseValidationProfileRepository;
        _releaseStorageService = releaseStorageService;
    }

    /// <summary>
    /// Every document returned has its full paths resolved before the list is handed back.
    /// </summary>
    public async Task<IReadOnlyList<ReleaseDocumentRecord>> GetReleaseDocumentsAsync(CancellationToken ct = default)
    {
        var documents = await _releaseDocumentRepository.GetAllAsync(ct);
        HydrateStoragePaths(documents);
        return documents;
    }

    public async Task<ReleaseDocumentRecord?> GetReleaseDocumentAsync(Guid releaseDocumentId, CancellationToken ct = default)
    {
        var document = await _releaseDocumentRepository.GetByIdAsync(releaseDocumentId, ct);
        // A missing document comes back as null with no path resolution.
        if (document is not null)
            HydrateStoragePaths(new[] { document });
        return document;
    }

    /// <summary>
    /// Updates only; new documents are created by import, so an empty id is rejected instead of
    /// being given one.
    /// </summary>
    public async Task<ReleaseDocumentRecord> SaveReleaseDocumentAsync(ReleaseDocumentRecord document, CancellationToken ct = default)
    {
        if (document.ReleaseDocumentId == Guid.Empty)
            throw new ArgumentException("Release document id is required.", nameof(document));

        // UpdatedUtc is set here, so any value the caller supplies is overwritten.
        document.UpdatedUtc = DateTime.UtcNow;
        await _releaseDocumentRepository.UpdateAsync(document, ct);
        // Paths are resolved again after the update so the returned record reflects its current
        // relative paths.
        HydrateStoragePaths(new[] { document });
        return document;
    }

    public Task<IReadOnlyList<ReleasePersonRecord>> GetPeopleAsync(CancellationToken ct = default)
        => _releasePersonRepository.GetPeopleAsync(ct);

    /// <summary>
    /// New and existing people go through one upsert: an empty PersonId marks a new record.
    /// CreatedUtc is set only then, and UpdatedUtc on every save; the same object is returned with
    /// those fields filled in.
    /// </summary>
    public async Task<ReleasePersonRecord> SavePersonAsync(ReleasePersonRecord person, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        if (person.PersonId == Guid.Empty)
        {
            person.PersonId = Guid.NewGuid();
            person.CreatedUtc = now;
        }

        person.UpdatedUtc = now;
        await _releasePersonRepository.UpsertPersonAsync(person, ct);
        return person;
    }

    public Task SoftDeletePersonAsync(Guid personId, CancellationToken ct = default)
        => _releasePersonRepository.SoftDeletePersonAsync(personId, ct);

    public Task<IReadOnlyList<GuardianInfoRecord>> GetGuardiansAsync(Guid personId, CancellationToken ct = default)
        => _releasePersonRepository.GetGuardiansAsync(personId, ct);

    /// <summary>
    /// Same id and timestamp rule as SavePersonAsync, applied to guardians.
    /// </summary>
    public async Task<GuardianInfoRecord> SaveGuardianAsync(GuardianInfoRecord guardian, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        if (guardian.GuardianId == Guid.Empty)
        {
            guardian.GuardianId = Guid.NewGuid();
            guardian.CreatedUtc = now;
        }

        guardian.UpdatedUtc = now;
        await _releasePersonRepository.UpsertGuardianAsync(guardian, ct);
        return guardian;
    }

    public Task RemoveGuardianAsync(Guid guardianId, CancellationToken ct = default)
        => _releasePersonRepository.RemoveGuardianAsync(guardianId, ct);

    public Task<IReadOnlyList<PropertySubjectRecord>> GetPropertySubjectsAsync(CancellationToken ct = default)
        => _propertySubjectRepository.GetPropertySubjectsAsync(ct);

    /// <summary>
    /// Same id and timestamp rule as SavePersonAsync, applied to property subjects.
    /// </summary>
    public async Task<PropertySubjectRecord> SavePropertySubjectAsync(PropertySubjectRecord propertySubject, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        if (propertySubject.PropertySubjectId == Guid.Empty)
        {
            propertySubject.PropertySubjectId = Guid.NewGuid();
            propertySubject.CreatedUtc = now;
        }

        propertySubject.UpdatedUtc = now;
        await _propertySubjectRepository.UpsertPropertySubjectAsync(propertySubject, ct);
        return propertySubject;
    }

    public Task SoftDeletePropertySubjectAsync(Guid propertySubjectId, CancellationToken ct = default)
        => _propertySubjectRepository.SoftDeletePropertySubjectAsync(propertySubjectId, ct);

    public Task<IReadOnlyList<ReleaseGroupRecord>> GetReleaseGroupsAsync(CancellationToken ct = default)
        => _releaseGroupRepository.GetGroupsAsync(ct);

    /// <summary>
    /// Same id and timestamp rule as SavePersonAsync, applied to groups.
    /// </summary>
    public async Task<ReleaseGroupRecord> SaveReleaseGroupAsync(ReleaseGroupRecord group, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        if (group.GroupId == Guid.Empty)
        {
            group.GroupId = Guid.NewGuid();
            group.CreatedUtc = now;
        }

        group.UpdatedUtc = now;
        await _releaseGroupRepository.UpsertGroupAsync(group, ct);
        return group;
    }

    public Task SoftDeleteReleaseGroupAsync(Guid groupId, CancellationToken ct = default)
        => _releaseGroupRepository.SoftDeleteGroupAsync(groupId, ct);

    public Task<IReadOnlyList<ReleasePersonRecord>> GetGroupMembersAsync(Guid groupId, CancellationToken ct = default)
        => _releaseGroupRepository.GetGroupMembersAsync(groupId, ct);

    public Task AddPersonToGroupAsync(Guid groupId, Guid personId, CancellationToken ct = default)
        => _releaseGroupRepository.AddPersonToGroupAsync(groupId, personId, ct);

    public Task RemovePersonFromGroupAsync(Guid groupId, Guid personId, CancellationToken ct = default)
        => _releaseGroupRepository.RemovePersonFromGroupAsync(groupId, personId, ct);

    /// <summary>
    /// Subject links for a document are read and changed through the link repository only; the
    /// attach and detach calls below pass straight through with no checks here.
    /// </summary>
    public Task<IReadOnlyList<ReleasePersonRecord>> GetDocumentPeopleAsync(Guid releaseDocumentId, CancellationToken ct = default)
        => _releaseDocumentSubjectLinkRepository.GetPeopleAsync(releaseDocumentId, ct);

    public Task<IReadOnlyList<PropertySubjectRecord>> GetDocumentPropertySubjectsAsync(Guid releaseDocumentId, CancellationToken ct = default)
        => _releaseDocumentSubjectLinkRepository.GetPropertySubjectsAsync(releaseDocumentId, ct);

    public Task<IReadOnlyList<ReleaseGroupRecord>> GetDocumentGroupsAsync(Guid releaseDocumentId, CancellationToken ct = default)
        => _releaseDocumentSubjectLinkRepository.GetGroupsAsync(releaseDocumentId, ct);

    public Task AttachPersonToDocumentAsync(Guid releaseDocumentId, Guid personId, CancellationToken ct = default)
        => _releaseDocumentSubjectLinkRepository.AttachPersonAsync(releaseDocumentId, personId, ct);

    public Task DetachPersonFromDocumentAsync(Guid releaseDocumentId, Guid personId, CancellationToken ct = default)
        => _releaseDocumentSubjectLinkRepository.DetachPersonAsync(releaseDocumentId, personId, ct);

    public Task AttachPropertySubjectToDocumentAsync(Guid releaseDocumentId, Guid propertySubjectId, CancellationToken ct = default)
        => _releaseDocumentSubjectLinkRepository.AttachPropertySubjectAsync(releaseDocumentId, propertySubjectId, ct);

    public Task DetachPropertySubjectFromDocumentAsync(Guid releaseDocumentId, Guid propertySubjectId, CancellationToken ct = default)
        => _releaseDocumentSubjectLinkRepository.DetachPropertySubjectAsync(releaseDocumentId, propertySubjectId, ct);

    public Task AttachGroupToDocumentAsync(Guid releaseDocumentId, Guid groupId, CancellationToken ct = default)
        => _releaseDocumentSubjectLinkRepository.AttachGroupAsync(releaseDocumentId, groupId, ct);

    public Task DetachGroupFromDocumentAsync(Guid releaseDocumentId, Guid groupId, CancellationToken ct = default)
        => _releaseDocumentSubjectLinkRepository.DetachGroupAsync(releaseDocumentId, groupId, ct);

    public Task<IReadOnlyList<ReleaseValidationProfileRecord>> GetValidationProfilesAsync(CancellationToken ct = default)
        => _releaseValidationProfileRepository.GetAllAsync(ct);

    /// <summary>
    /// Returns null only when no profiles exist; otherwise some profile is always returned.
    /// </summary>
    public async Task<ReleaseValidationProfileRecord?> GetActiveValidationProfileAsync(CancellationToken ct = default)
    {
        var profiles = await _releaseValidationProfileRepository.GetAllAsync(ct);
        if (profiles.Count == 0)
            return null;

        // The stored code is trimmed and lowercased; an unset setting becomes an empty string,
        // which only matches a profile whose code is empty.
        var activeCode = NormalizeProfileCode(await _libraryService.GetSettingAsync(KeyActiveValidationProfile, ct));
        var active = profiles.FirstOrDefault(profile => string.Equals(profile.ProfileCode, activeCode, StringComparison.OrdinalIgnoreCase));
        // Fallback order: the profile whose code matches the setting ignoring case, else the first
        // marked IsDefault, else the first in the list. With setting " Strict " and a profile
        // coded "STRICT", that profile is chosen.
        return active ?? profiles.FirstOrDefault(profile => profile.IsDefault) ?? profiles[0];
    }

    /// <summary>
    /// The code must name an existing profile; nothing is written if it does not.
    /// </summary>
    public async Task SetActiveValidationProfileAsync(string profileCode, CancellationToken ct = default)
    {
        var normalizedCode = NormalizeProfileCode(profileCode);
        // Blank or whitespace input normalizes to empty and is rejected before any lookup.
        if (string.IsNullOrWhiteSpace(normalizedCode))
            throw new ArgumentException("Validation profile code is required.", nameof(profileCode));

        var profile = await _releaseValidationProfileRepository.GetByCodeAsync(normalizedCode, ct);
        if (profile is null)
            throw new InvalidOperationException($"Validation profile '{normalizedCode}' was not found.");

        // The repository's own ProfileCode is stored rather than the normalized input, so the
        // setting holds the code exactly as the profile record has it.
        await _libraryService.SetSettingAsync(KeyActiveValidationProfile, profile.ProfileCode, ct);
    }

    /// <summary>
    /// Full paths are computed in memory from the relative paths on each record; the records are
    /// changed in place.
    /// </summary>
    private void HydrateStoragePaths(IEnumerable<ReleaseDocumentRecord> documents)
    {
        foreach (var document in documents)
        {
            document.ManagedFullPath = _releaseStorageService.ResolveManagedFullPath(document.ManagedRelativePath);
            document.PrimaryPreviewPath = _releaseStorageService.ResolvePreviewFullPath(document.PrimaryPreviewRelativePath);
        }
    }

    /// <summary>
    /// Null and whitespace-only codes normalize to an empty string, so callers never handle null;
    /// other codes are trimmed and lowercased.
    /// </summary>
    private static string NormalizeProfileCode(string? profileCode)
    {
        if (string.IsNullOrWhiteSpace(profileCode))
            return string.Empty;

        return profileCode.Trim().ToLowerInvariant();
    }
}
