/*
 * Lets the user pick a bank account and a date range, fetches that account's transactions through
 * BankSyncService, and passes the resulting preview list to the parent through OnSyncCompleted.
 * The parent owns visibility: IsOpen is a parameter, and every close path, including the AppModal
 * close action, only invokes OnClose. OnParametersSet keeps selectedAccountId pointing at an entry
 * of SyncAccounts, and ExecuteSync reads it together with fromDate and toDate. While isSyncing is
 * true, the inputs and both buttons are disabled. With an empty SyncAccounts, a warning replaces
 * the form and the sync button is not rendered.
 */
using ElbeDor.Components.Common;
using ElbeDor.Domain;
using ElbeDor.Helpers;
using ElbeDor.Services;
using ElbeDor.Services.BankSync;
using ElbeDor.Services.BankSync.Dtos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ElbeDor.Components.Features.BankStatements;

public class BankSyncModal : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<AppModal>(0);
        __builder.AddComponentParameter(1, "IsOpen", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsOpen));
        __builder.AddComponentParameter(2, "Title", (object)"Синхронізація з банком (API)");
        __builder.AddComponentParameter(3, "Icon", (object)"bi-lightning-charge-fill");
        __builder.AddComponentParameter(4, "IconColorClass", (object)"text-warning");
        __builder.AddComponentParameter(5, "MaxWidth", (object)"520px");
        // Routing AppModal's own close action through Close lets the parent decide whether IsOpen
        // actually becomes false.
        __builder.AddComponentParameter(6, "OnClose", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, new Func<Task>(Close))));
        __builder.AddAttribute(7, "ChildContent", (RenderFragment)((__builder2) =>
        {
            // With no accounts, the fragment renders only the warning and returns early, so the
            // select and date inputs never exist in that state.
            if (!SyncAccounts.Any())
            {
                 __builder2.AddMarkupContent(8, "<div class=\"p-3 rounded-3 border d-flex align-items-start gap-3\" style=\"background-color: var(--warning-subtle, rgba(251, 188, 4, 0.08)); border-color: rgba(251, 188, 4, 0.25) !important; border-left: 4px solid var(--warning, #fbbc04) !important;\"><i class=\"bi bi-exclamation-triangle-fill fs-5 flex-shrink-0 mt-0.5\" style=\"color: var(--warning, #fbbc04);\"></i>\r\n                <div class=\"small text-secondary\" style=\"font-size: 0.85rem; line-height: 1.45;\">\r\n                    Не знайдено жодного рахунку з налаштованою API-інтеграцією. Перейдіть у розділ <strong class=\"text-main\">«Підприємства → Рахунки»</strong> та підключіть API-токен банку.\r\n                </div></div>");
                return;
            }

             __builder2.OpenElement(9, "div");
             __builder2.AddAttribute(10, "class", "d-flex flex-column");
             __builder2.AddAttribute(11, "style", "gap: 12px;");
             __builder2.OpenElement(12, "div");
             __builder2.AddMarkupContent(13, "<label class=\"form-label d-flex align-items-center gap-1 mb-1.5 text-secondary\" style=\"font-size: 0.74rem; text-transform: uppercase; font-weight: 600; letter-spacing: 0.4px;\"><i class=\"bi bi-bank text-muted\"></i>\r\n                        <span>Рахунок для синхронізації <span class=\"text-danger\">*</span></span></label>\r\n                    ");
             
             __builder2.OpenElement(14, "select");
             __builder2.AddAttribute(15, "class", "form-select fw-medium font-monospace");
             // For a boolean false, Blazor omits the disabled attribute entirely, so the select is
             // enabled whenever no sync is running.
             __builder2.AddAttribute(16, "disabled", isSyncing);
             __builder2.AddAttribute(17, "style", "height: 38px;");
             __builder2.AddAttribute(18, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(selectedAccountId));
             // This is a two-way binding. The value is formatted from selectedAccountId, and
             // onchange parses the chosen option's value string back into an int.
             __builder2.AddAttribute(19, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => selectedAccountId = __value, selectedAccountId));
             __builder2.SetUpdatesAttributeName("value");
             
             foreach (var acc in SyncAccounts)
             {
                 __builder2.OpenElement(20, "option");
                 // Using the account Id as the option value is what lets the binding above map the
                 // selection back to an account.
                 __builder2.AddAttribute(21, "value", acc.Id);
                 __builder2.AddMarkupContent(22, "\r\n                                🏢 ");
                 // Falls back to a generic label when the account's Company is null.
                 __builder2.AddContent(23, acc.Company?.Name ?? "Підприємство");
                 __builder2.AddMarkupContent(24, " — ");
                 __builder2.AddContent(25, acc.Iban);
                 __builder2.AddContent(26, " (");
                 __builder2.AddContent(27, acc.BankSyncType.ToDisplayName());
                 __builder2.AddMarkupContent(28, ")\r\n                            ");
                 __builder2.CloseElement();
             }
             
             __builder2.CloseElement(); // close select
             __builder2.CloseElement(); // close div col

             __builder2.AddMarkupContent(29, "\r\n\r\n                ");
             __builder2.OpenElement(30, "div");
             __builder2.AddAttribute(31, "class", "d-flex flex-column flex-sm-row gap-2");
             __builder2.OpenElement(32, "div");
             __builder2.AddAttribute(33, "class", "flex-grow-1");
             __builder2.AddMarkupContent(34, "<label class=\"form-label d-flex align-items-center gap-1 mb-1.5 text-secondary\" style=\"font-size: 0.74rem; text-transform: uppercase; font-weight: 600; letter-spacing: 0.4px;\"><i class=\"bi bi-calendar-event text-muted\"></i>\r\n                            <span>Від дати</span></label>\r\n                        ");
             
             __builder2.OpenElement(35, "input");
             __builder2.AddAttribute(36, "type", "date");
             __builder2.AddAttribute(37, "class", "form-control font-monospace");
             __builder2.AddAttribute(38, "style", "height: 38px;");
             __builder2.AddAttribute(39, "disabled", isSyncing);
             __builder2.AddAttribute(40, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(fromDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
             // The date input exchanges values as "yyyy-MM-dd", so the same format and the
             // invariant culture are used both for display and for parsing the change back into
             // fromDate.
             __builder2.AddAttribute(41, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => fromDate = __value, fromDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
             __builder2.SetUpdatesAttributeName("value");
             
             __builder2.CloseElement(); // close date input 1
             __builder2.CloseElement(); // close date col 1

             __builder2.AddMarkupContent(42, "\r\n                    ");
             __builder2.OpenElement(43, "div");
             __builder2.AddAttribute(44, "class", "flex-grow-1");
             __builder2.AddMarkupContent(45, "<label class=\"form-label d-flex align-items-center gap-1 mb-1.5 text-secondary\" style=\"font-size: 0.74rem; text-transform: uppercase; font-weight: 600; letter-spacing: 0.4px;\"><i class=\"bi bi-calendar-check text-muted\"></i>\r\n                            <span>До дати</span></label>\r\n                        ");
             
             __builder2.OpenElement(46, "input");
             __builder2.AddAttribute(47, "type", "date");
             __builder2.AddAttribute(48, "class", "form-control font-monospace");
             __builder2.AddAttribute(49, "style", "height: 38px;");
             __builder2.AddAttribute(50, "disabled", isSyncing);
             __builder2.AddAttribute(51, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(toDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
             // Same binding pattern as the start date; the picked day arrives with a midnight time
             // component.
             __builder2.AddAttribute(52, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => toDate = __value, toDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
             __builder2.SetUpdatesAttributeName("value");
             
             __builder2.CloseElement(); // close date input 2
             __builder2.CloseElement(); // close date col 2
             __builder2.CloseElement(); // close flex-row container

             __builder2.AddMarkupContent(53, "\r\n\r\n                ");
             __builder2.AddMarkupContent(54, "<div class=\"p-2.5 rounded-3 d-flex align-items-center gap-2 border\" style=\"background-color: var(--control-bg, #202124); border-color: var(--card-border, #2e3135) !important;\"><i class=\"bi bi-shield-check fs-6\" style=\"color: var(--success, #81c995);\"></i>\r\n                    <span class=\"small text-secondary\" style=\"font-size: 0.78rem;\">\r\n                        Дублікати операцій автоматично відсікаються за унікальним банківським ID.\r\n                    </span></div>");
             
             __builder2.CloseElement(); // close main div col
        }));

        __builder.AddAttribute(55, "FooterContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(56, "button");
            __builder2.AddAttribute(57, "type", "button");
            __builder2.AddAttribute(58, "class", "btn btn-secondary px-3.5");
            // Cancel takes the same path as the modal's own close action, leaving the decision to
            // the parent.
            __builder2.AddAttribute(59, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Close));
            __builder2.AddAttribute(60, "disabled", isSyncing);
            __builder2.AddMarkupContent(61, "\r\n            Скасувати\r\n        ");
            __builder2.CloseElement();

            // Mirrors the empty-state check in the body, so the sync button only appears when
            // there is an account to sync.
            if (SyncAccounts.Any())
            {
                __builder2.OpenElement(62, "button");
                __builder2.AddAttribute(63, "type", "button");
                __builder2.AddAttribute(64, "class", "btn btn-primary px-3.5 d-inline-flex align-items-center gap-2");
                __builder2.AddAttribute(65, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExecuteSync));
                // The disabled state only takes effect after a re-render. That render happens at
                // ExecuteSync's first await, once isSyncing is already true.
                __builder2.AddAttribute(66, "disabled", isSyncing);
                
                if (isSyncing)
                {
                    __builder2.AddMarkupContent(67, "<div class=\"spinner-border spinner-border-sm\" role=\"status\"></div>\r\n                    ");
                    __builder2.AddMarkupContent(68, "<span>Синхронізація...</span>");
                }
                else
                {
                    __builder2.AddMarkupContent(69, "<i class=\"bi bi-cloud-arrow-down-fill\"></i>\r\n                    ");
                    __builder2.AddMarkupContent(70, "<span>Запустити синхронізацію</span>");
                }
                
                __builder2.CloseElement();
            }
        }));
        __builder.CloseComponent();
    }
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Receives the previews fetched for the chosen account and dates. It is invoked before the
    /// modal requests closing.
    /// </summary>
    [Parameter] public EventCallback<List<BankTransactionPreviewDto>> OnSyncCompleted { get; set; }

    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private BankSyncService SyncService { get; set; } = default!;

    /// <summary>
    /// Defaults to an empty list, so the Any() checks work when the parent omits this parameter.
    /// </summary>
    [Parameter] public List<BankAccount> SyncAccounts { get; set; } = [];

    /// <summary>
    /// Zero stands for "no account selected". OnParametersSet and ExecuteSync both test for it.
    /// </summary>
    private int selectedAccountId;
    /// <summary>
    /// Field initializers run once per component instance, so the default 30-day window ending
    /// today is fixed when the instance is created and keeps any user edits across reopenings.
    /// </summary>
    private DateTime fromDate = DateTime.Today.AddDays(-30);
    private DateTime toDate = DateTime.Today;
    private bool isSyncing;

    protected override void OnParametersSet()
    {
        // When the list is empty, the current selection is left untouched.
        if (SyncAccounts.Any())
        {
            // Picks the first account when nothing is selected or the chosen id is no longer in
            // the list. Examples: for ids [7, 9] with selection 0 it picks 7; if the list then
            // becomes [9] it picks 9; if the user chose 9 from [7, 9], it stays 9.
            if (selectedAccountId == 0 || SyncAccounts.All(a => a.Id != selectedAccountId))
            {
                selectedAccountId = SyncAccounts.First().Id;
            }
        }
    }

    private async Task Close()
    {
        await OnClose.InvokeAsync();
    }

    private async Task ExecuteSync()
    {
        // Returns without fetching when no account was ever selected.
        if (selectedAccountId == 0) return;
        // Set before the first await, so the render Blazor performs while the call is pending
        // shows the spinner and disables the controls.
        isSyncing = true;

        try
        {
            var previews = await SyncService.GetTransactionsForPreviewAsync(selectedAccountId, fromDate, toDate);
            // The parent gets the previews first; the close request follows only when both the
            // fetch and this callback succeed.
            await OnSyncCompleted.InvokeAsync(previews);
            await Close();
        }
        catch (Exception ex)
        {
            // On any failure, the message is shown as a toast and the modal stays open with the
            // same selections, so the user can retry.
            Toast.ShowError($"Помилка синхронізації: {ex.Message}", "Помилка");
        }
        finally
        {
            // Runs after both success and failure, so the controls are re-enabled. Blazor
            // re-renders once the handler completes.
            isSyncing = false;
        }
    }
}
