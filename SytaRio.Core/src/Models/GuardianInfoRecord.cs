/*
 * Mutable guardian entry linked to a person by PersonId, with contact details, UTC timestamps and
 * soft-delete flags.
 */
using System;

namespace SytaRio.Core.Models;

public sealed class GuardianInfoRecord
{
    public Guid GuardianId { get; set; }
    public Guid PersonId { get; set; }
    public string GuardianName { get; set; } = string.Empty;
    public string RelationshipType { get; set; } = string.Empty;
    /// <summary>
    /// New records default to primary unless set otherwise.
    /// </summary>
    public bool IsPrimary { get; set; } = true;
    public string? ContactEmail { get; set; }
    public string? ContactPhone { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedUtc { get; set; }
}
