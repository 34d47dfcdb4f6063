/*
 * Backs a Blazor tab for editing a company's tax settings. It keeps the VAT flag consistent with
 * the chosen tax system and offers a searchable dropdown of tax offices loaded from a packaged
 * JSON file. It also passes the transition date and reason back to the parent through two-way
 * binding callbacks. On initialization it records the starting tax system, defaults the transition
 * date, loads the office list and the company's tax history, and then syncs VAT. The search
 * handlers write straight into Company.TaxOffice and rebuild a short filtered list whose contents
 * decide whether the dropdown is open.
 */
using Microsoft.AspNetCore.Components;
using ElbeDor.Helpers;
using ElbeDor.Services;
using ElbeDor.Domain;

namespace ElbeDor.Components.Features.Companies
{
    public partial class CompanyTaxTab : ComponentBase
    {
        [Inject] private CompanyService CompanyService { get; set; } = default!;

        [Parameter] public ElbeDor.Domain.Company Company { get; set; } = new();
        [Parameter] public string TaxSystemHint { get; set; } = "";
        [Parameter] public bool IsVatLocked { get; set; }

        [Parameter] public EventCallback OnTaxSystemChanged { get; set; }
        [Parameter] public DateTime? TransitionDate { get; set; }
        [Parameter] public EventCallback<DateTime?> TransitionDateChanged { get; set; }

        [Parameter] public string? TransitionReason { get; set; }
        [Parameter] public EventCallback<string?> TransitionReasonChanged { get; set; }

        private List<CompanyTaxSystemHistory> taxHistory = new();

        /// <summary>
        /// Captured once in OnInitializedAsync; IsTaxSystemChanged compares the current tax system
        /// against this value.
        /// </summary>
        private Domain.Enums.TaxSystemType initialTaxSystem;
        private bool isDropdownOpen = false;

        private bool IsFop => Company?.CompanyType == Domain.Enums.CompanyType.Fop;
        private bool IsVatDisabled => Company == null || Company.TaxSystem != Domain.Enums.TaxSystemType.General;

        /// <summary>
        /// True only for a saved company (Id above zero) whose tax system differs from the captured
        /// starting value, so a new company never counts as changed.
        /// </summary>
        private bool IsTaxSystemChanged =>
            Company != null &&
            Company.Id > 0 &&
            Company.TaxSystem != initialTaxSystem;

        /// <summary>
        /// One entry of dps_list.json; the JsonPropertyName attributes map the file's snake_case
        /// keys such as region_code onto these properties.
        /// </summary>
        public class DpsItem
        {
            [System.Text.Json.Serialization.JsonPropertyName("code")]
            public string Code { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("name")]
            public string Name { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("tin")]
            public string Tin { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("region_code")]
            public string RegionCode { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("region_name")]
            public string RegionName { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("district_name")]
            public string DistrictName { get; set; } = "";
        }

        private List<DpsItem> allDpsList = new();
        private List<DpsItem> filteredDpsList = new();

        protected override async Task OnInitializedAsync()
        {
            if (Company != null)
            {
                initialTaxSystem = Company.TaxSystem;
            }

            // Встановлюємо дату переходу за замовчуванням (перший день поточного кварталу)
            if (TransitionDate == null)
            {
                var now = DateTime.Today;
                // Integer division snaps to the quarter's first month: for May, (5-1)/3 = 1, then
                // 1*3+1 = 4, giving April 1; for December, 11/3 = 3, giving October 1.
                var quarterStartMonth = ((now.Month - 1) / 3) * 3 + 1;
                TransitionDate = new DateTime(now.Year, quarterStartMonth, 1);
                // Pushes the default to the parent so its bound value matches what the tab shows.
                await TransitionDateChanged.InvokeAsync(TransitionDate);
            }

            await LoadDpsDataAsync();
            await LoadTaxHistoryAsync();
            // VAT is synced after loading, so the rule applies to whatever tax system the company
            // arrived with.
            SyncVatState();
        }

        protected override async Task OnParametersSetAsync()
        {
            // Runs on each parameter update, so the VAT rule is reapplied whenever the parent
            // passes in a company.
            SyncVatState();
        }

        private async Task LoadTaxHistoryAsync()
        {
            if (Company != null && Company.Id > 0)
            {
                taxHistory = await CompanyService.GetCompanyTaxHistoryAsync(Company.Id);
            }
        }

        private async Task LoadDpsDataAsync()
        {
            try
            {
                using var stream = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync("dps_list.json");
                using var reader = new StreamReader(stream);
                var fileContent = await reader.ReadToEndAsync();

                var options = new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                // A null deserialization result becomes an empty list; if an exception occurs,
                // allDpsList stays empty, searches find nothing and the dropdown never opens.
                allDpsList = System.Text.Json.JsonSerializer.Deserialize<List<DpsItem>>(fileContent, options) ?? new List<DpsItem>();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error loading dps_list.json: {ex.Message}");
            }
        }

        // --- ЛОГІКА ВЛАСНОГО ДРОП-ДАУН СПИСКУ ІНСПЕКЦІЙ ---
        private void OnSearchInput(ChangeEventArgs e)
        {
            var query = e.Value?.ToString() ?? "";
            // The typed text is stored as the tax office immediately, so free text that matches no
            // listed office is kept as the value.
            Company.TaxOffice = query;
            FilterList(query);
        }

        private void FilterList(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                filteredDpsList.Clear();
                isDropdownOpen = false;
                return;
            }

            // An entry matches when its code, name or region name contains the query, ignoring
            // case; Take(20) keeps the first 20 matches in file order.
            filteredDpsList = allDpsList
                .Where(x => (x.Code != null && x.Code.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                            (x.Name != null && x.Name.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                            (x.RegionName != null && x.RegionName.Contains(query, StringComparison.OrdinalIgnoreCase)))
                .Take(20)
                .ToList();

            isDropdownOpen = filteredDpsList.Any();
        }

        private void SelectDps(DpsItem dps)
        {
            // The chosen office is stored as its code and name joined by a dash.
            Company.TaxOffice = $"{dps.Code} — {dps.Name}";
            isDropdownOpen = false;
            filteredDpsList.Clear();
            StateHasChanged();
        }

        private void ShowDropdown()
        {
            // Reopens the list only when some text is already present; an empty field leaves it
            // closed.
            if (!string.IsNullOrWhiteSpace(Company.TaxOffice))
            {
                FilterList(Company.TaxOffice);
            }
        }

        private void ClearTaxOffice()
        {
            Company.TaxOffice = string.Empty;
            filteredDpsList.Clear();
            isDropdownOpen = false;
        }

        // --- ЛОГІКА ЗМІНИ ПОДАТКОВОЇ СИСТЕМИ ---
        private async Task OnTaxChanged()
        {
            // HasVat is corrected before the parent is notified, so the parent sees the adjusted
            // flag.
            SyncVatState();
            await OnTaxSystemChanged.InvokeAsync();
        }

        private async Task OnTransitionDateInput(ChangeEventArgs e)
        {
            // Input that does not parse is ignored, so the previous date and the parent's value
            // stay unchanged.
            if (DateTime.TryParse(e.Value?.ToString(), out var date))
            {
                TransitionDate = date;
                await TransitionDateChanged.InvokeAsync(date);
            }
        }

        private async Task OnTransitionReasonInput(ChangeEventArgs e)
        {
            TransitionReason = e.Value?.ToString();
            await TransitionReasonChanged.InvokeAsync(TransitionReason);
        }

        private void SyncVatState()
        {
            // The 3%-rate group 3 forces VAT on; the 3.5%-rate group 3 and groups 1 and 2 force it
            // off. Any other system, such as General, keeps whatever HasVat already holds.
            if (Company == null) return;

            // Якщо обрано 3-ю групу 3%, ПДВ 20% є ОБОВ'ЯЗКОВИМ
            if (Company.TaxSystem == Domain.Enums.TaxSystemType.SingleTaxGroup3_3Pct)
            {
                Company.HasVat = true;
            }
            // Якщо обрано 3-ю (3.5%), 1-ю або 2-ю групи – ПДВ заборонений
            else if (Company.TaxSystem == Domain.Enums.TaxSystemType.SingleTaxGroup3_5Pct ||
                     Company.TaxSystem == Domain.Enums.TaxSystemType.SingleTaxGroup1 ||
                     Company.TaxSystem == Domain.Enums.TaxSystemType.SingleTaxGroup2)
            {
                Company.HasVat = false;
            }
        }

    }
}
