/*
 * Immutable records hold subscription plans, the current subscription status and a created
 * invoice, with JSON HTTP extensions imported.
 */
using System.Net.Http.Json;

namespace ElbeDor.Services;

public record SubscriptionPlanDto(
    string Id, string Name, string Description,
    decimal MonthlyPrice, decimal YearlyPrice,
    int MaxCompanies, int MaxEmployees,
    bool IsActive, int SortOrder);

/// <summary>
/// PlanId, PlanName and ExpiresAt may be null while prices and counts cannot, so a status can exist
/// without a plan.
/// </summary>
public record SubscriptionStatusDto(
    string? PlanId, string? PlanName,
    decimal MonthlyPrice, decimal YearlyPrice, int MaxCompanies,
    bool IsLifetime, DateTime? ExpiresAt, int DaysLeft,
    bool IsActive, bool IsReadOnly, bool IsTestMode);

public record CreateInvoiceResponseDto(
    string InvoiceId, string PageUrl, bool IsTestMode, decimal Amount);
