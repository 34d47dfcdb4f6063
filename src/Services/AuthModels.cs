/*
 * Defines immutable records for login results, pairing the session token, user identity and active
 * tenant's database details with optional summaries of each tenant the user can reach.
 */
using System;
using System.Collections.Generic;

namespace ElbeDor.Services;

/// <summary>
/// The deletion fields default to not pending, with no schedule or days left.
/// </summary>
public record TenantSummaryDto(
    int TenantId,
    Guid TenantExternalId,
    string TenantName,
    string DatabaseName,
    int Role,
    bool IsActive,
    string PlanId,
    bool IsLifetime,
    DateTime? SubscriptionExpiresAt,
    int MaxCompanies,
    bool IsPendingDeletion = false,
    DateTime? DeletionScheduledAt = null,
    int? DeletionDaysLeft = null);

/// <summary>
/// AvailableTenants defaults to null, not an empty list, so readers must null-check it.
/// </summary>
public record AuthResponseDto(
    string Token,
    string Email,
    string FullName,
    string TenantName,
    string TenantDb,
    int Role,
    Guid UserExternalId,
    Guid TenantExternalId,
    string ConnectionString,
    List<TenantSummaryDto> AvailableTenants = null,
    bool IsPendingDeletion = false,
    DateTime? DeletionScheduledAt = null,
    int? DeletionDaysLeft = null);
