/*
 * Manages the release library: release documents, people and their guardians, property subjects,
 * groups with their members, and validation profiles. It also manages the links from documents to
 * people, property subjects and groups. Each save method takes a record and returns a record of
 * the same type.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IReleaseLibraryService
{
    Task<IReadOnlyList<ReleaseDocumentRecord>> GetReleaseDocumentsAsync(CancellationToken ct = default);

    /// <summary>
    /// Lookup by id returns a nullable record, so callers must handle an id with no document.
    /// </summary>
    Task<ReleaseDocumentRecord?> GetReleaseDocumentAsync(Guid releaseDocumentId, CancellationToken ct = default);

    Task<ReleaseDocumentRecord> SaveReleaseDocumentAsync(
        ReleaseDocumentRecord document,
        CancellationToken ct = default);

    Task<IReadOnlyList<ReleasePersonRecord>> GetPeopleAsync(CancellationToken ct = default);

    Task<ReleasePersonRecord> SavePersonAsync(ReleasePersonRecord person, CancellationToken ct = default);

    /// <summary>
    /// People, property subjects and groups are soft-deleted by id, whereas guardians are removed
    /// through RemoveGuardianAsync.
    /// </summary>
    Task SoftDeletePersonAsync(Guid personId, CancellationToken ct = default);

    /// <summary>
    /// Guardians are listed per person id; SaveGuardianAsync takes and returns a
    /// GuardianInfoRecord.
    /// </summary>
    Task<IReadOnlyList<GuardianInfoRecord>> GetGuardiansAsync(Guid personId, CancellationToken ct = default);

    Task<GuardianInfoRecord> SaveGuardianAsync(GuardianInfoRecord guardian, CancellationToken ct = default);

    Task RemoveGuardianAsync(Guid guardianId, CancellationToken ct = default);

    Task<IReadOnlyList<PropertySubjectRecord>> GetPropertySubjectsAsync(CancellationToken ct = default);

    Task<PropertySubjectRecord> SavePropertySubjectAsync(
        PropertySubjectRecord propertySubject,
        CancellationToken ct = default);

    Task SoftDeletePropertySubjectAsync(Guid propertySubjectId, CancellationToken ct = default);

    Task<IReadOnlyList<ReleaseGroupRecord>> GetReleaseGroupsAsync(CancellationToken ct = default);

    Task<ReleaseGroupRecord> SaveReleaseGroupAsync(ReleaseGroupRecord group, CancellationToken ct = default);

    Task SoftDeleteReleaseGroupAsync(Guid groupId, CancellationToken ct = default);

    /// <summary>
    /// Group members come back as person records. Membership changes one person at a time with the
    /// add and remove methods below, both keyed by group id and person id.
    /// </summary>
    Task<IReadOnlyList<ReleasePersonRecord>> GetGroupMembersAsync(Guid groupId, CancellationToken ct = default);

    Task AddPersonToGroupAsync(Guid groupId, Guid personId, CancellationToken ct = default);

    Task RemovePersonFromGroupAsync(Guid groupId, Guid personId, CancellationToken ct = default);

    /// <summary>
    /// These three reads list what is linked to one document; the attach and detach methods below
    /// change those links one id pair at a time.
    /// </summary>
    Task<IReadOnlyList<ReleasePersonRecord>> GetDocumentPeopleAsync(
        Guid releaseDocumentId,
        CancellationToken ct = default);

    Task<IReadOnlyList<PropertySubjectRecord>> GetDocumentPropertySubjectsAsync(
        Guid releaseDocumentId,
        CancellationToken ct = default);

    Task<IReadOnlyList<ReleaseGroupRecord>> GetDocumentGroupsAsync(
        Guid releaseDocumentId,
        CancellationToken ct = default);

    Task AttachPersonToDocumentAsync(Guid releaseDocumentId, Guid personId, CancellationToken ct = default);

    Task DetachPersonFromDocumentAsync(Guid releaseDocumentId, Guid personId, CancellationToken ct = default);

    Task AttachPropertySubjectToDocumentAsync(
        Guid releaseDocumentId,
        Guid propertySubjectId,
        CancellationToken ct = default);

    Task DetachPropertySubjectFromDocumentAsync(
        Guid releaseDocumentId,
        Guid propertySubjectId,
        CancellationToken ct = default);

    Task AttachGroupToDocumentAsync(Guid releaseDocumentId, Guid groupId, CancellationToken ct = default);

    Task DetachGroupFromDocumentAsync(Guid releaseDocumentId, Guid groupId, CancellationToken ct = default);

    Task<IReadOnlyList<ReleaseValidationProfileRecord>> GetValidationProfilesAsync(CancellationToken ct = default);

    Task<ReleaseValidationProfileRecord?> GetActiveValidationProfileAsync(CancellationToken ct = default);

    /// <summary>
    /// The active profile is chosen by its string code, while GetActiveValidationProfileAsync
    /// returns at most one profile and may return null.
    /// </summary>
    Task SetActiveValidationProfileAsync(string profileCode, CancellationToken ct = default);
}
