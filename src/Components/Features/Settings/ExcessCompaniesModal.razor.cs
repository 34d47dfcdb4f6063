/*
 * Lets the user choose which active companies to archive until the number left fits within
 * MaxAllowed. Checkbox changes add or remove company ids in a selection set. Applying archives
 * that set in one batch, reloads the non-archived companies into the shared company context,
 * clears the selection and then notifies the parent through OnCompleted. Any exception shows an
 * error toast and keeps the selection.
 */
using ElbeDor.Services;
using ElbeDor.Domain;
using Microsoft.AspNetCore.Components;

namespace ElbeDor.Components.Features.Settings
{
    public partial class ExcessCompaniesModal : ComponentBase
    {
        [Inject] private ToastService Toast { get; set; } = default!;
        [Inject] private CompanyContextService CompanyContext { get; set; } = default!;
        [Inject] private CompanyService CompanyService { get; set; } = default!;

        [Parameter] public bool IsOpen { get; set; }
        [Parameter] public EventCallback OnCompleted { get; set; }
        [Parameter] public EventCallback OnUpgradeRequested { get; set; }
        [Parameter] public int MaxAllowed { get; set; } = 1;
        [Parameter] public List<Company> ActiveCompanies { get; set; } = [];

        private HashSet<int> selectedForArchive = [];
        private bool isSaving = false;
        /// <summary>
        /// Max stops the value going negative: 3 active with MaxAllowed 1 gives 2, while 1 active
        /// gives 0.
        /// </summary>
        private int NeededToArchiveCount => Math.Max(0, ActiveCompanies.Count - MaxAllowed);
        private int RemainingActiveCount => ActiveCompanies.Count - selectedForArchive.Count;

        private void ToggleArchive(int id, ChangeEventArgs e)
        {
            // A null checkbox value counts as unchecked, and the set ignores repeated adds of the
            // same id.
            var val = (bool)(e.Value ?? false);
            if (val) selectedForArchive.Add(id);
            else selectedForArchive.Remove(id);
        }

        private async Task ApplyArchivingAsync()
        {
            // Does nothing until enough are selected: 3 active, 1 selected and MaxAllowed 1 leaves
            // 2, which exceeds 1.
            if (RemainingActiveCount > MaxAllowed) return;

            isSaving = true;
            try
            {
                await CompanyService.ArchiveCompaniesBatchAsync(selectedForArchive);
                
                // Reloading after the archive means the shared context no longer lists the
                // archived companies.
                var list = await CompanyService.GetCompaniesAsync(isArchived: false);
                CompanyContext.RefreshList(list);

                Toast.ShowSuccess("Перенесення в архів завершено. Роботу розблоковано!", "Успішно");
                selectedForArchive.Clear();
                await OnCompleted.InvokeAsync();
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка: " + ex.Message, "Помилка");
            }
            finally
            {
                // Runs on both success and failure, so saving never stays stuck on.
                isSaving = false;
            }
        }
    }
}
