/*
 * Code-behind for the review step of a bank statement import in Blazor. It shows the parsed
 * preview rows, totals the selected income and expense amounts, and lets the user pick the target
 * account, select rows, set categories and work out fees. Edits change the preview DTOs in the
 * parent's list directly, while an account change is passed back through
 * TargetBankAccountIdChanged. The fee math treats each income Amount as the net sum left after a
 * percentage was taken, and gets the fee as the gross-up difference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Services.BankSync.Dtos;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Helpers;
using ElbeDor.Services;

namespace ElbeDor.Components.Features.BankStatements
{
    public partial class BankImportReviewStep
    {
        /// <summary>
        /// Only the batch fee methods use this, to report their result or to reject an invalid
        /// percentage.
        /// </summary>
        [Inject] private ToastService Toast { get; set; } = null!;

        // ============================================================
        // PARAMETERS
        // ============================================================
        [Parameter] public List<BankTransactionPreviewDto> PreviewItems { get; set; } = new();
        [Parameter] public List<CashFlowCategory> Categories { get; set; } = new();
        [Parameter] public List<BankAccount> Accounts { get; set; } = new();

        [Parameter] public int TargetBankAccountId { get; set; }
        /// <summary>
        /// Paired with TargetBankAccountId so the parent can bind the selected account two ways.
        /// </summary>
        [Parameter] public EventCallback<int> TargetBankAccountIdChanged { get; set; }
        [Parameter] public EventCallback OnOpenCreateAccountModal { get; set; }

        [Parameter] public bool IsNewAccountDetected { get; set; }
        [Parameter] public string? DetectedNewIban { get; set; }
        [Parameter] public string? DetectedNewBankName { get; set; }

        [Parameter] public bool IsNewCompany { get; set; }
        [Parameter] public bool CanEditMapping { get; set; }

        [Parameter] public string DetectedFormatTitle { get; set; } = "";
        [Parameter] public string SuggestedName { get; set; } = "";
        [Parameter] public string SuggestedTaxId { get; set; } = "";
        [Parameter] public string SuggestedBankName { get; set; } = "";
        [Parameter] public bool ShowResetFile { get; set; } = true;

        [Parameter] public EventCallback OnCreateCompany { get; set; }
        [Parameter] public EventCallback OnOpenMapping { get; set; }
        [Parameter] public EventCallback OnResetFile { get; set; }
        [Parameter] public EventCallback<BankTransactionPreviewDto> OnOpenCreateCpModal { get; set; }
        [Parameter] public EventCallback<BankTransactionPreviewDto> OnOpenCreateRuleModal { get; set; }

        // ============================================================
        // ФУНКЦИОНАЛ ПАКЕТНОГО ВВОДА ПРОЦЕНТОВ І НЕТІВОВАГО ДОХОДУ
        // ============================================================
        private decimal feePercentageInput = 2.0m;

        // ============================================================
        // СЕЛЕКТОРЫ И СЧИТАТОРЫ ДОХОДА
        // ============================================================
        private bool ShowNewAccountBanner =>
            IsNewAccountDetected &&
            !string.IsNullOrWhiteSpace(DetectedNewIban) &&
            !Accounts.Any(a => a.Iban.Replace(" ", "").Equals(DetectedNewIban.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// These totals count only selected rows, and they are recomputed on every render.
        /// </summary>
        private int SelectedIncomeCount => PreviewItems.Count(i => i.IsSelected && i.Direction == TransactionDirection.Income);
        private decimal SelectedIncomeTotal => PreviewItems.Where(i => i.IsSelected && i.Direction == TransactionDirection.Income).Sum(i => i.Amount);
        private decimal SelectedFeeTotal => PreviewItems.Where(i => i.IsSelected && i.Direction == TransactionDirection.Income).Sum(i => i.FeeAmount);
        /// <summary>
        /// Income Amount is net, so gross adds the fee back, for example 98 net plus 2 fee gives
        /// 100 gross. Expense totals never include fees.
        /// </summary>
        private decimal SelectedIncomeGrossTotal => SelectedIncomeTotal + SelectedFeeTotal;
        private decimal SelectedExpenseTotal => PreviewItems.Where(i => i.IsSelected && i.Direction == TransactionDirection.Expense).Sum(i => i.Amount);

        /// <summary>
        /// Duplicate rows are left out of the check because select-all never ticks them. If every
        /// row is a duplicate, the All test on the empty set still returns true.
        /// </summary>
        private bool IsAllSelected => PreviewItems.Any() && PreviewItems.Where(i => !i.IsDuplicate).All(i => i.IsSelected);

        // ============================================================
        // МЕТОДЫ ОБРАБОТКИ СОБЫТИЙ ИНТЕРФЕЙСА
        // ============================================================
        private async Task HandleAccountChange(ChangeEventArgs e)
        {
            // Input that does not parse as an integer is ignored, and the bound id stays as it
            // was.
            if (int.TryParse(e.Value?.ToString(), out var newId))
            {
                // The value -1 opens the create-account modal instead of selecting an account, so
                // TargetBankAccountId is not changed.
                if (newId == -1)
                {
                    // Открываем модалку создания счета
                    await OnOpenCreateAccountModal.InvokeAsync();
                }
                else
                {
                    // The local value is set before the callback so this component shows the new
                    // account even before the parent re-renders.
                    TargetBankAccountId = newId;
                    await TargetBankAccountIdChanged.InvokeAsync(newId);
                }
            }
        }

        /// <summary>
        /// The row's current category is kept even when its type does not match the direction, so
        /// an existing choice still shows in the list.
        /// </summary>
        private IEnumerable<CashFlowCategory> GetFilteredCategories(TransactionDirection direction, int? currentCategoryId)
        {
            return Categories.Where(c =>
                c.Type == direction ||
                (currentCategoryId.HasValue && c.Id == currentCategoryId.Value));
        }

        private void ToggleSelectAll(ChangeEventArgs e)
        {
            // If the checkbox sends a null value, it is treated as unchecked.
            var isChecked = (bool)(e.Value ?? false);
            foreach (var item in PreviewItems.Where(i => !i.IsDuplicate))
            {
                item.IsSelected = isChecked;
            }
        }

        private void OnCategoryChanged(BankTransactionPreviewDto item)
        {
            // Any category id above zero marks the row Recognized, and no id or zero resets it to
            // New, whatever its status was before.
            item.Status = item.CashFlowCategoryId.HasValue && item.CashFlowCategoryId.Value > 0
                ? BankTransactionStatus.Recognized
                : BankTransactionStatus.New;
        }

        // ============================================================
        // МАТЕМАТИКА КОМИССИИ
        // ============================================================
        private void OnRowPercentInput(BankTransactionPreviewDto item, ChangeEventArgs e)
        {
            // A comma is turned into a dot so both decimal separators parse under the invariant
            // culture. Values outside the open range from 0 to 100 clear the fee, and excluding
            // 100 keeps the divisor below from becoming zero.
            if (decimal.TryParse(e.Value?.ToString()?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var percent)
                && percent > 0 && percent < 100)
            {
                var rate = percent / 100m;
                // Worked example: Amount 98 with 2% gives rate 0.02, gross 98 / 0.98 = 100, and a
                // fee of 2.00 after rounding to cents.
                var gross = item.Amount / (1m - rate);
                item.FeeAmount = Math.Round(gross - item.Amount, 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                item.FeeAmount = 0m;
            }
            // Re-renders so the fee totals in the summary pick up the new value.
            StateHasChanged();
        }

        private void ApplyBatchFee()
        {
            // The check accepts any percentage strictly between 0 and 100.
            if (feePercentageInput <= 0 || feePercentageInput >= 100)
            {
                Toast.ShowWarning("Вкажіть коректний відсоток комісії (від 0.1% до 50%).", "Увага");
                return;
            }

            var rate = feePercentageInput / 100m;
            int count = 0;

            // Each selected income row is recalculated with the same gross-up as the per-row
            // input, replacing any fee it already had.
            foreach (var item in PreviewItems.Where(i => i.IsSelected && i.Direction == TransactionDirection.Income))
            {
                var gross = item.Amount / (1m - rate);
                item.FeeAmount = Math.Round(gross - item.Amount, 2, MidpointRounding.AwayFromZero);
                count++;
            }

            Toast.ShowSuccess($"Розраховано комісію {feePercentageInput}% для {count} обраних операцій!", "Успішно");
            StateHasChanged();
        }

        private void ClearSelectedFees()
        {
            int count = 0;
            foreach (var item in PreviewItems.Where(i => i.IsSelected && i.Direction == TransactionDirection.Income))
            {
                // Only rows with a positive fee are reset and counted, so the toast reports how
                // many fees actually changed.
                if (item.FeeAmount > 0)
                {
                    item.FeeAmount = 0m;
                    count++;
                }
            }
            Toast.ShowInfo($"Скинуто комісію для {count} операцій.", "Інформація");
            StateHasChanged();
        }
    }
}
