/*
 * Records a manual stock adjustment for one product of a company from inside a modal. On open with
 * a positive CompanyId it loads the company's products once into a local list. The user picks one
 * through a search dropdown, which may prefill the unit cost. SaveAsync then sends a signed
 * quantity to StockService, raises OnSaved, and CloseModal resets the form and raises OnClose so
 * the parent can hide the modal.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;

namespace ElbeDor.Components.Features.Warehouse;
using Nomenclature = ElbeDor.Domain.Nomenclature;

public partial class StockAdjustmentModal
{
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public int CompanyId { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnSaved { get; set; }

    [Parameter] public List<StockBalanceDto> CurrentBalances { get; set; } = new();

    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private NomenclatureService NomenclatureService { get; set; } = null!;
    [Inject] private StockService StockService { get; set; } = null!;

    // Локальний кеш довідника "Номенклатура"
    private List<Nomenclature> nomenclatureItems = new();

    // Стан пошуку та обрання однопозиції
    private string productSearchQuery = "";
    private bool isProductDropdownOpen;

    // Стан форми
    private DateTime movementDate = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc);
    private StockMovementType operationType = StockMovementType.InitialBalance;
    /// <summary>
    /// Zero means no product is chosen, which IsSaveDisabled and SelectedProduct both rely on.
    /// </summary>
    private int selectedNomenclatureId;
    private decimal quantity = 1m;
    private decimal unitCost = 0m;
    private string comment = string.Empty;

    private bool isLoadingNomenclature;
    private bool isSaving;
    private string? errorMessage;

    /// <summary>
    /// Resolved from the cached list, so it is null while the list is empty or nothing is selected.
    /// </summary>
    private Nomenclature? SelectedProduct =>
        nomenclatureItems.FirstOrDefault(n => n.Id == selectedNomenclatureId);

    /// <summary>
    /// Blocks saving without a product, with a quantity of zero or less, or while a load or save is
    /// running.
    /// </summary>
    private bool IsSaveDisabled =>
        selectedNomenclatureId == 0 ||
        quantity <= 0 ||
        isLoadingNomenclature ||
        isSaving;

    // -------------------------------------------------------------------------
    // КЕРУВАННЯ ЖИТТЄВИМ ЦИКЛОМ
    // -------------------------------------------------------------------------
    protected override async Task OnParametersSetAsync()
    {
        // Тягнемо довідник лише як тільки модалка відкрилась і кеш порожній
        if (IsOpen && CompanyId > 0 && !nomenclatureItems.Any())
        {
            // The load runs only while the list is empty, so a non-empty list is kept across later
            // openings, and an empty result is fetched again on the next parameter update.
            await LoadNomenclatureAsync();
        }
    }

    private async Task LoadNomenclatureAsync()
    {
        isLoadingNomenclature = true;
        errorMessage = null;
        try
        {
            var results = await NomenclatureService.GetNomenclatureAsync(
                companyId: CompanyId,
                typeFilter: NomenclatureType.Product
            );
            // A null result becomes an empty list, which leaves the load eligible to run again.
            nomenclatureItems = results ?? new();
        }
        catch (Exception ex)
        {
            // On failure the previous list is kept and the message is shown in the form.
            errorMessage = "Помилка завантаження товарів: " + ex.Message;
        }
        finally
        {
            isLoadingNomenclature = false;
        }
    }

    // -------------------------------------------------------------------------
    // ЛОГІКА ВИБОРУ ТОВАРУ В АВТОКОМПЛІТІ
    // -------------------------------------------------------------------------
    private IEnumerable<Nomenclature> GetFilteredProducts()
    {
        if (string.IsNullOrWhiteSpace(productSearchQuery))
        {
            // With no query, the first 8 products are offered as they come.
            return nomenclatureItems.Take(8);
        }

        // Name and article are matched case-insensitively, but the classifier code is compared as
        // stored against the lowered query.
        var q = productSearchQuery.Trim().ToLowerInvariant();
        return nomenclatureItems
            .Where(n =>
                n.Name.ToLowerInvariant().Contains(q) ||
                (!string.IsNullOrEmpty(n.Article) && n.Article.ToLowerInvariant().Contains(q)) ||
                (!string.IsNullOrEmpty(n.ClassifierCode) && n.ClassifierCode.Contains(q))
            )
            .Take(8);
    }

    private void OnProductSearchInput(ChangeEventArgs e)
    {
        productSearchQuery = e.Value?.ToString() ?? "";
        // Typing always reopens the dropdown, even after it was closed.
        isProductDropdownOpen = true;
    }

    private async Task CloseProductDropdownDelayed()
    {
        // The 200 ms wait leaves time for a click on an item to reach SelectProduct before the
        // list closes.
        await Task.Delay(200);
        isProductDropdownOpen = false;
    }

    private void SelectProduct(Nomenclature nom)
    {
        selectedNomenclatureId = nom.Id;
        productSearchQuery = "";
        isProductDropdownOpen = false;

        // Автоматично підтягуємо базову закупівельну ціну, якщо собівартість не введена
        if (unitCost == 0m)
        {
            // This applies only while the cost is still 0. A typed cost of 12.5 stays, and picking
            // a second product keeps the price taken from the first.
            unitCost = nom.BasePrice;
        }
    }

    private void ClearSelectedProduct()
    {
        selectedNomenclatureId = 0;
        productSearchQuery = "";
        // The dropdown opens at once so another product can be picked.
        isProductDropdownOpen = true;
    }

    // -------------------------------------------------------------------------
    // ЗБЕРЕЖЕННЯ ДОКУМЕНТА ТА ЗВ'ЯЗОК З РЕЄСТРОМ БМЗ
    // -------------------------------------------------------------------------
    private async Task SaveAsync()
    {
        // Also stops a second click from saving twice while isSaving is set.
        if (IsSaveDisabled) return;

        isSaving = true;
        errorMessage = null;
        try
        {
            // Для списання переконуємося, що число від'ємне, для надлишку/ввезення — додатне
            decimal finalQty = operationType == StockMovementType.WriteOff ? -Math.Abs(quantity) : Math.Abs(quantity);

            // With a quantity of 5, WriteOff sends -5 and every other type sends +5, whatever sign
            // was entered.
            await StockService.CreateManualAdjustmentAsync(
                companyId: CompanyId,
                nomenclatureId: selectedNomenclatureId,
                quantityAdjust: finalQty,
                unitCost: unitCost,
                type: operationType,
                movementDate: movementDate,
                comment: string.IsNullOrWhiteSpace(comment) ? null : comment.Trim()
            );

            Toast.ShowSuccess("Залишок товару успішно скориговано!", "Успішно");
            // The parent is told about the save before the form closes. If an exception occurs,
            // the modal stays open showing the error.
            await OnSaved.InvokeAsync();
            await CloseModal();
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
        finally
        {
            isSaving = false;
        }
    }

    // -------------------------------------------------------------------------
    // ЗАКРИТТЯ ТА СКИДАННЯ СТАНУ
    // -------------------------------------------------------------------------
    private async Task CloseModal()
    {
        selectedNomenclatureId = 0;
        productSearchQuery = "";
        isProductDropdownOpen = false;
        quantity = 1m;
        unitCost = 0m;
        comment = string.Empty;
        errorMessage = null;
        // The date returns to today as UTC, matching its initial value.
        movementDate = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc);

        await OnClose.InvokeAsync();
    }
}
