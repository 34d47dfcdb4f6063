/*
 * Immutable positional records that carry registration results, plain messages, user profiles and
 * team member rows between services and API callers.
 */
using System;
using System.Collections.Generic;

namespace ElbeDor.Services
{
    public record RegisterResultDto(
        bool RequireEmailVerification,
        string Email,
        string Message,
        AuthResponseDto AuthData
    );

    public record ApiResponse(
        string Message,
        bool? RequireEmailVerification,
        string Email
    );

    /// <summary>
    /// The trailing parameters have defaults, so callers may omit tenant and deletion details;
    /// these then read as null, or false for IsPendingDeletion.
    /// </summary>
    public record UserProfileResponseDto(
        string Email,
        string FullName,
        string CompanyName,
        int Role,
        bool IsOwner,
        List<TenantSummaryDto> AvailableTenants = null,
        bool IsPendingDeletion = false,
        DateTime? DeletionScheduledAt = null,
        int? DeletionDaysLeft = null
    );

    /// <summary>
    /// Carries both an integer Id and a Guid ExternalId; LastActiveAt is nullable.
    /// </summary>
    public record TeamMemberResponseDto(
        int Id,
        Guid ExternalId,
        string FullName,
        string Email,
        int Role,
        bool IsActive,
        DateTime CreatedAt,
        DateTime? LastActiveAt
    );
}
