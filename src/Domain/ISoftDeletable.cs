using System;

namespace ElbeDor.Domain;

/// <summary>
/// Маркер для сутностей, що підтримують архівування (Soft Delete)
/// </summary>
public interface ISoftDeletable
{
    /// <summary>
    /// Soft-deleted rows stay in the database. DeletedAt is expected to be set when IsDeleted
    /// becomes true and to be null otherwise.
    /// </summary>
    bool IsDeleted { get; set; }
    DateTime? DeletedAt { get; set; }
}
