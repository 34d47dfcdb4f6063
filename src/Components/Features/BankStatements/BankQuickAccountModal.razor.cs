/*
 * Modal form that adds a bank account to one company. When the parent opens it, the parameters
 * seed the fields, and the IBAN is looked up through BankService to fill in the bank name and MFO;
 * typing repeats that lookup. Saving checks the IBAN and company, rejects a duplicate, and can
 * demote the company's other accounts from primary. It then inserts the account through a fresh
 * DbContext, notifies the parent and asks it to close.
 */
using Microsoft.AspNetCore.Components;
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace ElbeDor.Components.Features.BankStatements;

public partial class BankQuickAccountModal : ComponentBase
{
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private BankService BankService { get; set; } = default!;
    [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;

    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public int CompanyId { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<BankAccount> OnAccountSaved { get; set; }

    [Parameter] public string InitialIban { get; set; } = "";
    [Parameter] public string InitialBankName { get; set; } = "";
    [Parameter] public string InitialMfo { get; set; } = "";

    private string iban = "";
    private string bankName = "";
    private string mfo = "";
    private string currency = "UAH";
    private bool isPrimary = true;
    private bool isLoading = false;
    private bool wasOpen;

    protected override async Task OnParametersSetAsync()
    {
        // Fields reset only when the modal goes from closed to open; wasOpen keeps the last
        // IsOpen, so later parameter updates while open keep the user's edits.
        bool opening = IsOpen && !wasOpen;
        wasOpen = IsOpen;
        if (opening)
        {
            // Only plain spaces are removed here, so " ua12 3456 " becomes "UA123456"; the input
            // handler strips all whitespace.
            iban = InitialIban.Trim().Replace(" ", "").ToUpper();
            bankName = InitialBankName;
            mfo = InitialMfo;
            currency = "UAH";
            isLoading = false;

            // Try automatic lookup of bank by IBAN
            if (!string.IsNullOrWhiteSpace(iban) && iban.Length >= 10 && string.IsNullOrWhiteSpace(bankName))
            {
                // The lookup runs only when no bank name was passed in, so a name from the parent
                // is kept at open.
                var matchedBank = await BankService.FindBankByIbanAsync(iban);
                if (matchedBank != null)
                {
                    bankName = matchedBank.Name;
                    mfo = matchedBank.Mfo;
                }
            }
        }
    }

    private async Task OnIbanInput(ChangeEventArgs e)
    {
        var val = e.Value?.ToString() ?? "";
        var cleaned = Regex.Replace(val, @"\s+", "").ToUpper();
        // 29 is the exact length SaveAccount requires, so longer pastes are cut rather than
        // rejected.
        if (cleaned.Length > 29) cleaned = cleaned.Substring(0, 29);
        
        iban = cleaned;
        
        // Try automatic lookup while typing
        if (cleaned.StartsWith("UA") && cleaned.Length >= 10)
        {
            // Unlike the open path, this lookup needs the UA prefix and replaces any bank name
            // already entered when a match is found.
            var matchedBank = await BankService.FindBankByIbanAsync(cleaned);
            if (matchedBank != null)
            {
                bankName = matchedBank.Name;
                mfo = matchedBank.Mfo;
            }
        }
    }

    private async Task SaveAccount()
    {
        // Anything other than 29 characters starting with UA stops here, before any database work.
        if (string.IsNullOrWhiteSpace(iban) || !iban.StartsWith("UA") || iban.Length != 29)
        {
            Toast.ShowWarning("Вкажіть коректний номер IBAN (29 символів, починається з UA).", "Увага");
            return;
        }

        if (CompanyId <= 0)
        {
            Toast.ShowWarning("Не обрано підприємство для додавання рахунку.", "Увага");
            return;
        }

        isLoading = true;

        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();
            
            // 🛡️ Перевірка на дублікат рахунку (без SQL-помилок на Postgres)
            if (await db.BankAccounts.AnyAsync(b => b.CompanyId == CompanyId && b.Iban == iban))
            {
                Toast.ShowWarning("Цей рахунок уже зареєстрований для даного підприємства.", "Увага");
                isLoading = false;
                return;
            }

            // 🌟 Скидаємо ознаку основного рахунку, якщо цей - головний
            if (isPrimary)
            {
                // Every account of the company is cleared, and these tracked changes are saved by
                // the same SaveChangesAsync as the insert.
                var existing = await db.BankAccounts.Where(b => b.CompanyId == CompanyId).ToListAsync();
                foreach (var b in existing) b.IsPrimary = false;
            }

            // An empty bank name is stored as "Банк", and the account starts with no bank sync.
            var newAccount = new BankAccount
            {
                CompanyId = CompanyId,
                Iban = iban,
                BankName = string.IsNullOrWhiteSpace(bankName) ? "Банк" : bankName.Trim(),
                Mfo = mfo?.Trim() ?? "",
                Currency = currency,
                IsPrimary = isPrimary,
                BankSyncType = BankSyncType.None
            };

            db.BankAccounts.Add(newAccount);
            await db.SaveChangesAsync();

            Toast.ShowSuccess($"Рахунок {newAccount.BankName} успішно збережено!", "Успішно");
            
            // 🔔 Notify parent about the new account
            await OnAccountSaved.InvokeAsync(newAccount);
            
            // Close only raises OnClose; the parent must set IsOpen to false, which also lets the
            // next opening reseed the fields.
            await Close();
        }
        catch (Exception ex)
        {
            // On failure the modal stays open with its inputs kept, and the finally block clears
            // the loading flag on every path.
            Toast.ShowError($"Помилка збереження рахунку: {ex.Message}", "Помилка");
        }
        finally
        {
            isLoading = false;
        }
    }

    private async Task Close()
    {
        await OnClose.InvokeAsync();
    }
}
