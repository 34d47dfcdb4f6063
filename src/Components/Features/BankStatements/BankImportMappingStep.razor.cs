/*
 * Lets the user edit a bank statement column mapping profile and hands persistence to the parent
 * component. Column roles, the header row, the data start row and the operation type mode are
 * written directly into the Profile parameter. Saving, loading and deleting profiles are raised
 * through event callbacks instead. OnParametersSet copies the active profile's name into the name
 * field. Deleting takes two steps: AskDeleteActiveProfile opens a confirmation modal, then
 * ConfirmDeleteProfile closes it and raises the delete event.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Domain;

namespace ElbeDor.Components.Features.BankStatements
{
    public partial class BankImportMappingStep : ComponentBase
    {
        // --- ПАРАМЕТРИ ---
        [Parameter] public ElbeDor.Services.BankParsers.RawTableMatrix Matrix { get; set; } = new();
        /// <summary>
        /// The handlers below change this object's properties directly rather than raising events.
        /// </summary>
        [Parameter] public ElbeDor.Services.BankParsers.BankStatementMappingProfile Profile { get; set; } = new();
        [Parameter] public List<BankMappingProfile> SavedProfiles { get; set; } = new();
        [Parameter] public int? ActiveProfileId { get; set; }

        // Події управління
        [Parameter] public EventCallback OnApplyMapping { get; set; }
        [Parameter] public EventCallback OnResetFile { get; set; }
        /// <summary>
        /// The tuple pairs the typed name with ActiveProfileId, which is null when no profile is
        /// active.
        /// </summary>
        [Parameter] public EventCallback<(string Name, int? ExistingId)> OnSaveProfile { get; set; }
        [Parameter] public EventCallback<int> OnLoadProfile { get; set; }
        [Parameter] public EventCallback<int> OnDeleteProfile { get; set; }

        // --- ВНУТРІШНІЙ СТАН ВІДОБРАЖЕННЯ ---
        private string profileName = "";

        // --- МОДАЛІ ---
        private bool showDeleteProfileModal = false;
        private int profileIdToDelete = 0;
        private string profileNameToDelete = "";

        // Синхронізуємо ім'я обраного профілю в полі вводу при зміні вибору
        protected override void OnParametersSet()
        {
            // Only ids above zero count as a selection. This runs on every parameter update, so
            // the typed name is overwritten whenever a matching active profile exists. If the id
            // is not found in SavedProfiles, the field keeps its previous text.
            if (ActiveProfileId.HasValue && ActiveProfileId.Value > 0)
            {
                var active = SavedProfiles.FirstOrDefault(x => x.Id == ActiveProfileId.Value);
                if (active != null)
                {
                    profileName = active.Name;
                }
            }
        }

        private void OnProfileSelected(ChangeEventArgs e)
        {
            // Non-numeric values and ids of zero or less raise nothing, and the callback is not
            // awaited.
            if (int.TryParse(e.Value?.ToString(), out int id) && id > 0)
            {
                OnLoadProfile.InvokeAsync(id);
            }
        }

        private async Task HandleSaveProfileClick()
        {
            await OnSaveProfile.InvokeAsync((profileName, ActiveProfileId));
        }

        private void AskDeleteActiveProfile()
        {
            if (!ActiveProfileId.HasValue || ActiveProfileId.Value <= 0) return;

            var active = SavedProfiles.FirstOrDefault(x => x.Id == ActiveProfileId.Value);
            // Falls back to "Шаблон" when the active id is missing from the saved list.
            profileNameToDelete = active?.Name ?? "Шаблон";
            profileIdToDelete = ActiveProfileId.Value;
            showDeleteProfileModal = true;
        }

        private async Task ConfirmDeleteProfile()
        {
            showDeleteProfileModal = false;
            // Clears the name field before the parent deletes the profile, so it does not keep the
            // removed profile's name.
            profileName = "";
            await OnDeleteProfile.InvokeAsync(profileIdToDelete);
        }

        private void OnColumnRoleChanged(int colIdx, ChangeEventArgs e)
        {
            // A null value is treated as the role "None".
            string selectedRole = e.Value?.ToString() ?? "None";
            Profile.SetRoleForColumn(colIdx, selectedRole);
        }

        private void OnOperationTypeModeChanged(ChangeEventArgs e)
        {
            if (int.TryParse(e.Value?.ToString(), out int mode))
            {
                // Only the value 4 selects Custom, and every other integer gives Auto. Unparsable
                // input leaves the mode unchanged.
                Profile.OperationTypeMode = mode == 4
                    ? ElbeDor.Services.BankParsers.BankOperationTypeMode.Custom
                    : ElbeDor.Services.BankParsers.BankOperationTypeMode.Auto;
            }
        }

        private string GetColumnBadgePillClass(string role)
        {
            // Roles not listed here, such as "None", get no pill class.
            return role switch
            {
                "Date" => "badge-pill-primary",
                "Amount" or "IncomeAmount" or "ExpenseAmount" => "badge-pill-success",
                "CounterpartyName" or "CounterpartyIban" or "CounterpartyTaxId" => "badge-pill-info",
                "Purpose" => "badge-pill-warning",
                _ => ""
            };
        }

        private void OnHeaderRowChanged(ChangeEventArgs e)
        {
            if (int.TryParse(e.Value?.ToString(), out int uiVal) && uiVal >= 1)
            {
                // The input is one-based, so a UI value of 3 stores index 2.
                Profile.HeaderRowIndex = uiVal - 1;

                // Автоматично підсовуємо дані, якщо zero-based індекс більший або рівний каретці даних
                if (Profile.DataStartRowIndex <= Profile.HeaderRowIndex)
                {
                    // Keeps the data rows after the header; for example, header index 4 with data
                    // start 2 moves data start to 5.
                    Profile.DataStartRowIndex = Profile.HeaderRowIndex + 1;
                }
            }
        }

        private void OnDataStartRowChanged(ChangeEventArgs e)
        {
            if (int.TryParse(e.Value?.ToString(), out int uiVal) && uiVal >= 1)
            {
                // Unlike the header handler, this does not adjust the other row; a UI value of 1
                // stores index 0.
                Profile.DataStartRowIndex = uiVal - 1;
            }
        }
    }
}
