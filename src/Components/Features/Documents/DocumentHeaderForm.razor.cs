/*
 * Edits the header of a primary document: its company, counterparty, type and direction, VAT flag,
 * contract date, bank account and number. The parent supplies the document and the company and
 * counterparty lists, and the handlers write straight into Doc and those lists. The parent hears
 * back through OnTotalsChanged when VAT may have changed the totals, and through
 * OnCounterpartyCreated when a counterparty is added. VAT defaults follow direction: internal
 * documents get none, outgoing ones follow the selected company, and incoming ones follow the
 * selected counterparty.
 */
using Microsoft.AspNetCore.Components;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Helpers;

namespace ElbeDor.Components.Features.Documents;

public partial class DocumentHeaderForm : ComponentBase
{
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private CounterpartyService CounterpartyService { get; set; } = default!;
    [Inject] private CompanyContextService CompanyContext { get; set; } = default!;
    [Inject] private PrimaryDocumentService DocService { get; set; } = default!;

    [Parameter] public PrimaryDocument Doc { get; set; } = new();
    [Parameter] public List<Company> Companies { get; set; } = [];
    [Parameter] public List<Counterparty> Counterparties { get; set; } = [];
    [Parameter] public EventCallback OnTotalsChanged { get; set; }
    [Parameter] public EventCallback<Counterparty> OnCounterpartyCreated { get; set; }

    private bool showQuickCpModal = false;
    private string cpSearchQuery = "";
    private bool showQuickAccountModal = false;
    private bool isCpDropdownOpen = false;

    /// <summary>
    /// Falls back to the context's current company when Doc.CompanyId matches none of the supplied
    /// companies, so VAT and bank-account logic still has a company before one is picked.
    /// </summary>
    private Company? CurrentSelectedCompany => Companies.FirstOrDefault(c => c.Id == Doc.CompanyId) ?? CompanyContext.CurrentCompany;
    private Counterparty? CurrentSelectedCounterparty => Counterparties.FirstOrDefault(c => c.Id == Doc.CounterpartyId);

    private bool IsOutgoing => Doc.Direction == PrimaryDocDirection.Outgoing;
    private bool IsIncoming => Doc.Direction == PrimaryDocDirection.Incoming;
    /// <summary>
    /// A document of the inventory-act type counts as internal whatever its Direction holds.
    /// </summary>
    private bool IsInternal => Doc.Direction == PrimaryDocDirection.Internal || Doc.DocType == "Акт інвентаризації";

    /// <summary>
    /// The switch is locked for internal documents and for outgoing ones whose company is unknown
    /// or not a VAT payer; incoming documents always keep it editable.
    /// </summary>
    private bool IsVatSwitchDisabled => IsInternal || (IsOutgoing && (CurrentSelectedCompany == null || !CurrentSelectedCompany.HasVat));

    private string VatStatusBadgeText
    {
        get
        {
            if (IsInternal) return "Без ПДВ";
            if (Doc.HasVat) return $"+{20.0m:0.#}% ПДВ";
            if (IsOutgoing && CurrentSelectedCompany != null)
            {
                return CurrentSelectedCompany.HasVat ? "Без ПДВ" : "Без ПДВ";
            }
            return "Без ПДВ";
        }
    }

    private List<BankAccount> AvailableBankAccounts => CurrentSelectedCompany?.BankAccounts ?? [];

    /// <summary>
    /// Order matters: the company is filled from context first because SyncVatStatus (for outgoing)
    /// and AutoSelectBankAccount both read CurrentSelectedCompany. Only new documents (Id &lt;= 0)
    /// get VAT recomputed, so a saved document keeps its stored flag.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Doc.CompanyId <= 0 && CompanyContext.CurrentCompanyId != null)
        {
            Doc.CompanyId = CompanyContext.CurrentCompanyId.Value;
        }

        if (Doc.Id <= 0) SyncVatStatus();

        if (Doc.CompanyId > 0 && (Doc.BankAccountId == null || Doc.BankAccountId <= 0))
        {
            AutoSelectBankAccount();
        }
    }

    /// <summary>
    /// An incoming document with no counterparty selected yet leaves HasVat as it was.
    /// </summary>
    private void SyncVatStatus()
    {
        if (IsInternal)
        {
            Doc.HasVat = false;
        }
        else if (IsOutgoing)
        {
            Doc.HasVat = CurrentSelectedCompany?.HasVat ?? false;
        }
        else if (IsIncoming && CurrentSelectedCounterparty != null)
        {
            Doc.HasVat = CurrentSelectedCounterparty.HasVat;
        }
    }

    /// <summary>
    /// Archived entries and the one-time customer are hidden, and at most eight are returned. Names
    /// match case-insensitively, and the tax id is matched as a substring of the trimmed, lowered
    /// query; for example, " 1234 " becomes "1234", which matches tax id "31234567".
    /// </summary>
    private IEnumerable<Counterparty> GetFilteredCounterparties()
    {
        var baseQuery = Counterparties.Where(c => !c.IsArchived && c.Name != "Разовий покупець");
        
        if (string.IsNullOrWhiteSpace(cpSearchQuery))
        {
            return baseQuery.Take(8);
        }

        var q = cpSearchQuery.Trim().ToLowerInvariant();
        return baseQuery.Where(c => (c.Name != null && c.Name.ToLowerInvariant().Contains(q)) || 
                                    (!string.IsNullOrEmpty(c.TaxId) && c.TaxId.Contains(q)))
                        .Take(8);
    }

    private void OnCpSearchInput(ChangeEventArgs e)
    {
        cpSearchQuery = e.Value?.ToString() ?? "";
        isCpDropdownOpen = true;
    }

    /// <summary>
    /// Closes the list only after 200 ms, so a handler fired within that window still sees it open.
    /// </summary>
    private async Task CloseCpDropdownDelayed()
    {
        await Task.Delay(200);
        isCpDropdownOpen = false;
    }

    private async Task SelectCounterparty(Counterparty cp)
    {
        Doc.CounterpartyId = cp.Id;
        cpSearchQuery = "";
        isCpDropdownOpen = false;

        // Only incoming documents take VAT from the counterparty; outgoing ones keep the
        // company-based flag.
        if (IsIncoming)
        {
            Doc.HasVat = cp.HasVat;
            await OnTotalsChanged.InvokeAsync();
        }
    }

    /// <summary>
    /// A failure from the service call happens before Doc is touched, so Doc stays unchanged and
    /// the error surfaces as a toast.
    /// </summary>
    private async Task SelectOneTimeCustomerAsync()
    {
        isCpDropdownOpen = false;
        try
        {
            var oneTimeCp = await CounterpartyService.GetOrCreateOneTimeCustomerAsync();
            
            // The id check stops the shared customer from being listed twice when it already
            // exists locally.
            if (!Counterparties.Any(c => c.Id == oneTimeCp.Id))
            {
                Counterparties.Add(oneTimeCp);
            }

            Doc.CounterpartyId = oneTimeCp.Id;
            Doc.SnapshotCounterpartyName = ""; // Порожній реквізит для друку
            
            await OnCounterpartyCreated.InvokeAsync(oneTimeCp);
            Toast.ShowSuccess("Обрано покупця «Разовий покупець»", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка: " + ex.Message, "Помилка");
        }
    }

    private void ClearSelectedCounterparty()
    {
        Doc.CounterpartyId = 0;
        Doc.SnapshotCounterpartyName = null;
        cpSearchQuery = "";
        isCpDropdownOpen = true; // Автоматично відкриваємо випадаючий список для наступного вибору
    }

    private void OpenCreateCpModalWithQuery()
    {
        isCpDropdownOpen = false;
        showQuickCpModal = true;
    }

    private async Task OnDocTypeChange(ChangeEventArgs e)
    {
        // A null value falls back to the default invoice type.
        Doc.DocType = e.Value?.ToString() ?? "Рахунок-фактура";
        
        var typeInfo = PrimaryDocumentTypes.Get(Doc.DocType);
        // Direction is reset to the new type's default before VAT is resynced, because
        // SyncVatStatus branches on direction.
        Doc.Direction = typeInfo.DefaultDirection;
        
        SyncVatStatus();

        // A number is generated only when a company is set and none has been entered, so a typed
        // number is never overwritten.
        if (Doc.CompanyId > 0 && string.IsNullOrWhiteSpace(Doc.DocNumber))
        {
            await GenerateNumber();
        }

        await OnTotalsChanged.InvokeAsync();
    }

    private void OnContractDateChange(ChangeEventArgs e)
    {
        if (DateTime.TryParse(e.Value?.ToString(), out var date))
        {
            // Keeps only the date part and marks it UTC without shifting it; empty or unparsable
            // input clears the date.
            Doc.ContractDate = DateTime.SpecifyKind(date.Date, DateTimeKind.Utc);
        }
        else
        {
            Doc.ContractDate = null;
        }
    }

    private void OnBankAccountChange(ChangeEventArgs e)
    {
        // Non-numeric, zero or negative values all mean no account.
        if (int.TryParse(e.Value?.ToString(), out var id) && id > 0)
        {
            Doc.BankAccountId = id;
        }
        else
        {
            Doc.BankAccountId = null;
        }
    }

    /// <summary>
    /// The new account is appended to the company's list, which is created if null, so it appears
    /// in AvailableBankAccounts, and then it is selected. Without a company, only the id is set.
    /// </summary>
    private void HandleAccountCreated(BankAccount newAcc)
    {
        if (CurrentSelectedCompany != null)
        {
            CurrentSelectedCompany.BankAccounts ??= [];
            CurrentSelectedCompany.BankAccounts.Add(newAcc);
        }
        Doc.BankAccountId = newAcc.Id;
        showQuickAccountModal = false;
        StateHasChanged();
    }

    private async Task HandleCounterpartyCreated(Counterparty newCp)
    {
        if (!Counterparties.Any(c => c.Id == newCp.Id))
        {
            Counterparties.Add(newCp);
        }
        // Selecting happens before the parent is notified, so for incoming documents VAT and
        // totals are already updated.
        await SelectCounterparty(newCp); // Автоматично обираємо нового контрагента!
        await OnCounterpartyCreated.InvokeAsync(newCp);
    }

    private async Task OnVatCheckboxChanged(ChangeEventArgs e)
    {
        // A null value reads as unchecked.
        Doc.HasVat = (bool)(e.Value ?? false);
        await OnTotalsChanged.InvokeAsync();
    }

    private void AutoSelectBankAccount()
    {
        // The primary account is preferred, then the first one; with no accounts the id becomes
        // null.
        var primary = AvailableBankAccounts.FirstOrDefault(a => a.IsPrimary) ?? AvailableBankAccounts.FirstOrDefault();
        Doc.BankAccountId = primary?.Id;
    }

    private async Task GenerateNumber()
    {
        if (Doc.CompanyId > 0)
        {
            Doc.DocNumber = await DocService.GenerateNextDocNumberAsync(Doc.CompanyId, Doc.DocType);
        }
    }

    /// <summary>
    /// Any direction value outside the three cases gets a generic title.
    /// </summary>
    private string GetDirectionTitle() => Doc.Direction switch
    {
        PrimaryDocDirection.Outgoing => "Вихідний (Реалізація / Дохід)",
        PrimaryDocDirection.Incoming => "Вхідний (Купівля / Витрата)",
        PrimaryDocDirection.Internal => "Внутрішній складський облік",
        _ => "Первинний документ"
    };

    private string GetDirectionBadgeClass() => Doc.Direction switch
    {
        PrimaryDocDirection.Outgoing => "badge-pill-primary",
        PrimaryDocDirection.Incoming => "badge-pill-warning",
        PrimaryDocDirection.Internal => "",
        _ => ""
    };
}
