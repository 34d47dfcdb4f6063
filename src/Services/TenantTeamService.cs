/*
 * Manages the members of the current organisation through ElbeDorApiClient, mapping API records
 * into TeamMemberDto objects. Reads are skipped when no cloud tenant is active. Each write is
 * allowed only when AuthService reports the Owner role; otherwise it throws
 * InvalidOperationException before any API call is made.
 */
using ElbeDor.Domain.Enums;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElbeDor.Services;

/// <summary>
/// Role defaults to Accountant and IsActive to true when not set.
/// </summary>
public class TeamMemberDto
{
    public int Id { get; set; }
    public Guid ExternalId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public UserRole Role { get; set; } = UserRole.Accountant;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? LastActiveAt { get; set; }
}

public class TenantTeamService
{
    private readonly TenantProvider _tenantProvider;
    private readonly AuthService _authService;
    private readonly ElbeDorApiClient _apiClient;

    public TenantTeamService(TenantProvider tenantProvider, AuthService authService, ElbeDorApiClient apiClient)
    {
        _tenantProvider = tenantProvider;
        _authService = authService;
        _apiClient = apiClient;
    }

    public async Task<List<TeamMemberDto>> GetTeamMembersAsync()
    {
        // Without a cloud tenant, an empty list is returned and the API is not called.
        if (!_tenantProvider.HasCloudTenant) return new List<TeamMemberDto>();

        var members = await _apiClient.GetTeamMembersAsync();
        // Role arrives as an integer and is cast straight to UserRole, so an unknown number yields
        // an undefined enum value rather than an error.
        return members.Select(m => new TeamMemberDto
        {
            Id = m.Id,
            ExternalId = m.ExternalId,
            FullName = m.FullName,
            Email = m.Email,
            Role = (UserRole)m.Role,
            IsActive = m.IsActive,
            CreatedAt = m.CreatedAt,
            LastActiveAt = m.LastActiveAt
        }).ToList();
    }

    public async Task AddTeamMemberAsync(string fullName, string email, string password, UserRole role)
    {
        // The role check reads AuthService, not TenantProvider.CurrentUserRole; the same Owner
        // check guards toggling and deletion.
        if (_authService.UserRole != UserRole.Owner)
            throw new InvalidOperationException("Лише головний власник організації має право додавати співробітників.");

        // The role is sent as its integer value, the reverse of the cast in GetTeamMembersAsync.
        await _apiClient.AddTeamMemberAsync(fullName, email, password, (int)role);
    }

    public async Task ToggleUserStatusAsync(int userId)
    {
        if (_authService.UserRole != UserRole.Owner)
            throw new InvalidOperationException("Недостатньо прав для зміни статусу облікового запису.");

        await _apiClient.ToggleUserStatusAsync(userId);
    }

    public async Task DeleteUserAsync(int userId)
    {
        if (_authService.UserRole != UserRole.Owner)
            throw new InvalidOperationException("Недостатньо прав для вилучення співробітника.");

        await _apiClient.DeleteTeamMemberAsync(userId);
    }
}
