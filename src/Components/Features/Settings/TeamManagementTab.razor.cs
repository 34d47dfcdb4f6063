/*
 * Blazor code-behind for a settings tab that lists a tenant's team members and lets the user add
 * them, toggle their status and delete them through TenantTeamService. Every successful change
 * reloads the whole list through LoadTeam instead of editing it locally. Adding and deleting are
 * driven by modal flags: OpenAddModal resets the form before showing it, and RequestDeleteUser
 * stores the member that ConfirmDeleteUser later acts on. Errors appear as toasts, except in the
 * add form, where the exception message is shown inline.
 */
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ElbeDor.Components.Features.Settings;

public partial class TeamManagementTab : ComponentBase
{
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private TenantProvider TenantProv { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private TenantTeamService TeamService { get; set; } = null!;

    private List<TeamMemberDto> teamMembers = new();
    /// <summary>
    /// Starts true so the first render shows the loading state while OnInitializedAsync is still
    /// awaiting the list.
    /// </summary>
    private bool isLoading = true;

    // --- Modals & Form State ---
    private bool showAddModal = false;
    private bool isSubmitting = false;

    private string newFullName = "";
    private string newEmail = "";
    private string newPassword = "";
    private UserRole newRole = UserRole.Accountant;
    private string formError = "";

    private bool showDeleteModal = false;
    private bool isDeleting = false;
    private TeamMemberDto? memberToDelete = null;

    protected override async Task OnInitializedAsync()
    {
        await LoadTeam();
    }

    private async Task LoadTeam()
    {
        isLoading = true;
        try
        {
            // If the call throws, the assignment never happens and the previous list stays; the
            // finally still clears the loading flag.
            teamMembers = await TeamService.GetTeamMembersAsync();
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка: {ex.Message}", "Помилка");
        }
        finally
        {
            isLoading = false;
        }
    }

    private void OpenAddModal()
    {
        newFullName = "";
        newEmail = "";
        newPassword = "";
        newRole = UserRole.Accountant;
        formError = "";
        showAddModal = true;
    }

    private async Task HandleAddUser()
    {
        // Whitespace-only input counts as empty; the modal stays open showing the message.
        if (string.IsNullOrWhiteSpace(newFullName) || 
            string.IsNullOrWhiteSpace(newEmail) || 
            string.IsNullOrWhiteSpace(newPassword))
        {
            formError = "Заповніть усі поля.";
            return;
        }

        isSubmitting = true;
        formError = "";
        try
        {
            await TeamService.AddTeamMemberAsync(newFullName, newEmail, newPassword, newRole);
            // Reached only when the service call returns without throwing; on failure the modal
            // stays open with the error in formError.
            showAddModal = false;
            Toast.ShowSuccess("Співробітника успішно додано!", "Успішно");
            await LoadTeam();
        }
        catch (Exception ex)
        {
            formError = ex.Message;
        }
        finally
        {
            isSubmitting = false;
        }
    }

    private async Task ToggleStatus(int userId)
    {
        try
        {
            await TeamService.ToggleUserStatusAsync(userId);
            Toast.ShowSuccess("Статус доступу змінено.", "Успішно");
            await LoadTeam();
        }
        catch (Exception ex)
        {
            Toast.ShowError(ex.Message, "Помилка");
        }
    }

    private void RequestDeleteUser(TeamMemberDto member)
    {
        memberToDelete = member;
        showDeleteModal = true;
    }

    private async Task ConfirmDeleteUser()
    {
        if (memberToDelete == null) return;

        isDeleting = true;
        try
        {
            await TeamService.DeleteUserAsync(memberToDelete.Id);
            showDeleteModal = false;
            // memberToDelete is still set here because the finally clears it only after the
            // reload.
            Toast.ShowSuccess($"Користувача {memberToDelete.Email} успішно видалено.", "Успішно");
            await LoadTeam();
        }
        catch (Exception ex)
        {
            Toast.ShowError(ex.Message, "Помилка");
        }
        finally
        {
            isDeleting = false;
            // Cleared on success and on failure, so a further confirm returns at the null check
            // until RequestDeleteUser selects a member again.
            memberToDelete = null;
        }
    }
}
