/*
 * Shows the current company's stock balances and opens the stock adjustment, inventory and history
 * modals. LoadDataAsync fetches the balances for the company id held by CompanyContext, and
 * FilteredBalances narrows that list in memory as the search text changes. The list is reloaded in
 * three cases: on first render, when the company-changed event fires, and after HandleDataChanged
 * closes the edit modals. The event handler is attached in OnInitializedAsync and detached in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using ElbeDor.Domain;
using ElbeDor.Services;

namespace ElbeDor.Components.Pages
{
    public partial class WarehousePage : ComponentBase, IDisposable
    {
        // --- ВНЕДРЕНИЕ СЕРВИСОВ ---
        [Inject] private ToastService Toast { get; set; } = default!;
        [Inject] private Services.CompanyContextService CompanyContext { get; set; } = default!;
        [Inject] private StockService StockService { get; set; } = default!;

        // --- СОСТОЯНИЕ ДАННЫХ И МОДАЛЬНЫХ ОКОН ---
        private List<StockBalanceDto> balances = new();

        /// <summary>
        /// An empty or whitespace query keeps every row. Otherwise a row matches if its Name or its
        /// ClassifierCode contains the query, ignoring case, and rows with a null code can match
        /// only by name.
        /// </summary>
        private string searchQuery = string.Empty;

        // Состояния модальных окон
        private bool isAdjustmentModalOpen;
        private bool isHistoryModalOpen;
        private bool isInventoryModalOpen;
        private bool isLoading = true;
        private int historyNomenclatureId;
        private string historyNomenclatureName = string.Empty;

        // Отфильтрованные по поиску остатки
        private IEnumerable<StockBalanceDto> FilteredBalances =>
            balances.Where(b => string.IsNullOrWhiteSpace(searchQuery)
                || b.Name.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)
                || (b.ClassifierCode != null && b.ClassifierCode.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)));

        // --- ЖИЗНЕННЫЙ ЦИКЛ ---
        protected override async Task OnInitializedAsync()
        {
            // Подписываемся на событие смены компании
            CompanyContext.OnCompanyChanged += HandleGlobalCompanyChanged;
            await LoadDataAsync();
        }

        /// <summary>
        /// Async void is needed here because the method is an event handler. The flags are reset
        /// before the reload so that no modal stays open for the previous company's data.
        /// InvokeAsync runs the reload on the component's dispatcher, and StateHasChanged is called
        /// because no UI event triggers a render here.
        /// </summary>
        private async void HandleGlobalCompanyChanged()
        {
            // Закрываем все модальные окна при смене компании
            isAdjustmentModalOpen = false;
            isHistoryModalOpen = false;
            isInventoryModalOpen = false;

            await InvokeAsync(async () =>
            {
                await LoadDataAsync();
                StateHasChanged();
            });
        }

        private async Task LoadDataAsync()
        {
            // A null id is treated as 0, meaning no company is selected: the list is cleared and
            // the service is not called.
            var companyId = CompanyContext.CurrentCompanyId ?? 0;
            if (companyId == 0)
            {
                balances.Clear();
                isLoading = false;
                return;
            }

            isLoading = true;
            try
            {
                var result = await StockService.GetStockBalancesAsync(companyId, null);
                // A null result becomes an empty list, so FilteredBalances never enumerates null.
                balances = result ?? new List<StockBalanceDto>();
            }
            catch (Exception ex)
            {
                // Emptying the list on failure keeps rows from an earlier load from being shown.
                balances = new List<StockBalanceDto>();
                Toast.ShowError("Помилка завантаження складу: " + ex.Message, "Помилка");
            }
            finally
            {
                isLoading = false;
            }
        }

        // --- ОТКРЫТИЕ МОДАЛЬНЫХ ОКОН ---
        private void OpenAdjustmentModal()
        {
            // The adjustment modal opens only when the company id is positive.
            if ((CompanyContext.CurrentCompanyId ?? 0) > 0)
                isAdjustmentModalOpen = true;
        }

        private void OpenInventoryModal()
        {
            if ((CompanyContext.CurrentCompanyId ?? 0) > 0)
                isInventoryModalOpen = true;
        }

        /// <summary>
        /// Saves which item's history to show before opening the modal.
        /// </summary>
        private void OpenHistoryModal(int nomenclatureId, string name)
        {
            historyNomenclatureId = nomenclatureId;
            historyNomenclatureName = name;
            isHistoryModalOpen = true;
        }

        // --- ОБРАБОТЧИК СОХРАНЕНИЯ ---
        private async Task HandleDataChanged()
        {
            // Закрываем модалки и перезагружаем данные
            isAdjustmentModalOpen = false;
            isInventoryModalOpen = false;
            await LoadDataAsync();
            Toast.ShowSuccess("Дані складу успішно оновлено!", "Успішно");
        }

        // --- В А Ж Л И В О !!! ОЧИСТКА ОБРАБОТЧИКОВ СОБЫТИЙ ---
        public void Dispose()
        {
            // Detaches the handler so the service no longer invokes this page after it has been
            // disposed.
            CompanyContext.OnCompanyChanged -= HandleGlobalCompanyChanged;
        }
    }
}
