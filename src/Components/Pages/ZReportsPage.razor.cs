/*
 * Blazor page for a company's Z-reports that lists them for a chosen month and year, switches
 * between an active tab and a bin, imports rows confirmed in an Excel import modal, and moves
 * reports to the bin, restores them or deletes them for good. BuildRenderTree draws everything
 * from private fields. Each handler changes those fields and then calls LoadData, which re-reads
 * the tab counts and the filtered list from ZReportService for the company held by
 * CompanyContextService. A company change raised by that service resets selection and reloads; the
 * subscription is added in OnInitializedAsync and removed in Dispose. The import, delete and
 * restore handlers return early while isOperationBusy is set, and the controls bound to it are
 * disabled meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Components.Common;
using ElbeDor.Components.Features.ZReports;
using ElbeDor.Domain;
using ElbeDor.Services;

namespace ElbeDor.Components.Pages
{
    /// <summary>
    /// Served at /z-reports. All markup is built by hand in BuildRenderTree, so each literal
    /// sequence number must stay fixed for its call site for the renderer to match elements between
    /// renders; the number inside the month loop repeats on every pass, as loops normally do.
    /// </summary>
    [Route("/z-reports")]
    public class ZReportsPage : ComponentBase, IDisposable
    {
        /// <summary>
        /// Supplied by dependency injection after construction, so they are first usable in
        /// OnInitializedAsync; the null! initialisers only satisfy nullable analysis.
        /// </summary>
        [Inject] private ToastService Toast { get; set; } = null!;
        [Inject] private CompanyContextService CompanyContext { get; set; } = null!;
        [Inject] private ZReportService ReportService { get; set; } = null!;

        /// <summary>
        /// Rows now shown: the result of the last successful LoadData for the current company,
        /// period and tab, or an empty list after a failed load.
        /// </summary>
        private List<ZReport> reportsList = new();
        /// <summary>
        /// Every active report of the company, whatever the period. It is filled only when the
        /// import modal opens and is used by the modal and by HandleImportConfirmed to decide
        /// whether a row updates a stored report or creates one.
        /// </summary>
        private List<ZReport> allReportsForCheck = new();
        /// <summary>
        /// Ids ticked in the table. ZReportTable can replace the whole set through
        /// OnSelectionChanged, and LoadData removes ids that are not in the reloaded list.
        /// </summary>
        private HashSet<int> selectedIds = new();

        /// <summary>
        /// 1 to 12 picks one month; 0 is the "all months" option, which LoadData turns into a null
        /// month filter.
        /// </summary>
        private int selectedMonth = DateTime.Today.Month;
        private int selectedYear = DateTime.Today.Year;
        /// <summary>
        /// Starts true so the first render, which happens before OnInitializedAsync finishes its
        /// first await, shows the spinner and not the empty state.
        /// </summary>
        private bool isLoading = true;

        /// <summary>
        /// False shows the active tab and true shows the bin. The value goes to the service as the
        /// deleted filter and also decides which header buttons and summary cards appear.
        /// </summary>
        private bool showDeleted = false;
        /// <summary>
        /// Tab pill numbers, set from GetCountsAsync, which receives only the company id and not
        /// the chosen month or year.
        /// </summary>
        private int activeCount = 0;
        private int deletedCount = 0;
        /// <summary>
        /// Raised for the whole of an import, delete or restore. It disables the bound buttons and
        /// makes those handlers and ToggleDeletedView return early, which keeps a second operation
        /// from starting while one is still awaiting the service.
        /// </summary>
        private bool isOperationBusy = false;

        /// <summary>
        /// Only toggled by OpenImportModal, the modal's OnClose and a company change; the modal
        /// itself reads it as IsOpen.
        /// </summary>
        private bool showImportModal = false;

        /// <summary>
        /// Delete-modal state. isHardDelete chooses permanent removal over moving to the bin,
        /// isBatchDelete chooses selectedIds over reportToDelete as the target, and the four Ask
        /// methods set these together with reportToDelete; CloseDeleteModal resets them.
        /// </summary>
        private bool showDeleteModal = false;
        private bool isBatchDelete = false;
        private bool isHardDelete = false;
        private ZReport? reportToDelete;

        // --- РОЗМІТКА СТОРІНКИ ---

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page-container");

            // Верхня панель із заголовком та кнопками дій
            builder.OpenElement(2, "div");
            // Top bar: a fixed title block plus a button group that depends on the tab.
            builder.AddAttribute(3, "class", "page-top-bar");
            builder.AddMarkupContent(4,
                "<div class=\"page-title-group\"><div class=\"page-icon-box\"><i class=\"bi bi-file-earmark-bar-graph-fill fs-5\"></i></div>" +
                "<div><h3 class=\"page-title\">Z-звіти (Каса / РРО)</h3>" +
                "<p class=\"page-subtitle\">Облік щоденної касової виручки, безготівкових оплат та повернень</p></div></div>");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "d-flex align-items-center gap-2 flex-wrap");
            // In the bin, batch restore and batch hard delete appear only when something is
            // selected. The active tab shows batch move-to-bin under the same condition, and it
            // always shows the import button.
            if (showDeleted)
            {
                if (selectedIds.Count > 0)
                {
                    builder.OpenElement(7, "button");
                    builder.AddAttribute(8, "class", "btn btn-success btn-sm d-inline-flex align-items-center gap-1.5 shadow-sm");
                    builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmBatchRestore));
                    builder.AddAttribute(10, "disabled", isOperationBusy);
                    builder.AddMarkupContent(11, "<i class=\"bi bi-arrow-counterclockwise\"></i>");
                    builder.OpenElement(12, "span");
                    builder.AddContent(13, "Відновити обрані (");
                    builder.AddContent(14, selectedIds.Count);
                    builder.AddContent(15, ")");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(17, "button");
                    builder.AddAttribute(18, "class", "btn btn-danger btn-sm d-inline-flex align-items-center gap-1.5 shadow-sm");
                    builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskBatchHardDelete));
                    builder.AddAttribute(20, "disabled", isOperationBusy);
                    builder.AddMarkupContent(21, "<i class=\"bi bi-x-circle\"></i>");
                    builder.OpenElement(22, "span");
                    builder.AddContent(23, "Видалити назавжди (");
                    builder.AddContent(24, selectedIds.Count);
                    builder.AddContent(25, ")");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                if (selectedIds.Count > 0)
                {
                    builder.OpenElement(26, "button");
                    builder.AddAttribute(27, "class", "btn btn-danger btn-sm d-inline-flex align-items-center gap-1.5 shadow-sm");
                    builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskBatchDelete));
                    builder.AddAttribute(29, "disabled", isOperationBusy);
                    builder.AddMarkupContent(30, "<i class=\"bi bi-trash\"></i>");
                    builder.OpenElement(31, "span");
                    builder.AddContent(32, "В корзину (");
                    builder.AddContent(33, selectedIds.Count);
                    builder.AddContent(34, ")");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "class", "btn btn-primary d-inline-flex align-items-center gap-2");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenImportModal));
                // Import needs a company id and is also blocked while a load or another operation
                // is running.
                builder.AddAttribute(38, "disabled", CompanyContext.CurrentCompanyId == null || isLoading || isOperationBusy);
                builder.AddMarkupContent(39, "<i class=\"bi bi-file-earmark-excel\"></i>");
                builder.AddMarkupContent(40, "<span>Завантажити Z-звіти</span>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Панель фільтрів
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "page-toolbar-card");

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "d-flex align-items-center gap-2 flex-wrap");

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "segmented-control");
            builder.AddAttribute(48, "style", "min-width: 220px;");

            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "button");
            // Two-segment tab switch; each button captures its target value in a lambda and shows
            // the matching count pill.
            builder.AddAttribute(51, "class", "segment-btn " + (!showDeleted ? "active" : ""));
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleDeletedView(false)));
            builder.AddAttribute(53, "disabled", isOperationBusy);
            builder.AddMarkupContent(54, "<i class=\"bi bi-check2-circle me-1\"></i>");
            builder.AddMarkupContent(55, "<span>Активні</span>");
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "count-pill");
            builder.AddContent(58, activeCount);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "type", "button");
            builder.AddAttribute(62, "class", "segment-btn " + (showDeleted ? "active warning" : ""));
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleDeletedView(true)));
            builder.AddAttribute(64, "disabled", isOperationBusy);
            builder.AddMarkupContent(65, "<i class=\"bi bi-trash3 me-1\"></i>");
            builder.AddMarkupContent(66, "<span>Корзина</span>");
            builder.OpenElement(67, "span");
            builder.AddAttribute(68, "class", "count-pill");
            builder.AddContent(69, deletedCount);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // Вибір місяця
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "d-flex align-items-center gap-2");
            builder.AddAttribute(73, "style", "min-width: 180px;");
            builder.AddMarkupContent(74, "<label class=\"form-label mb-0 text-muted small text-nowrap\"><i class=\"bi bi-calendar-event me-1\"></i>Місяць:</label>");
            builder.OpenElement(75, "select");
            builder.AddAttribute(76, "class", "form-select form-select-sm");
            builder.AddAttribute(77, "disabled", CompanyContext.CurrentCompanyId == null || isLoading || isOperationBusy);
            // CreateBinder<int> parses the chosen option and then runs the lambda, so picking a
            // month stores it and reloads at once. SetUpdatesAttributeName marks value as updated
            // by the browser, which keeps the select in step with selectedMonth.
            builder.AddAttribute(78, "value", BindConverter.FormatValue(selectedMonth));
            builder.AddAttribute(79, "onchange", EventCallback.Factory.CreateBinder<int>(this, async value =>
            {
                selectedMonth = value;
                await LoadData();
            }, selectedMonth));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(80, "option");
            // Option value 0 stands for all months, matching the selectedMonth > 0 test in
            // LoadData.
            builder.AddAttribute(81, "value", "0");
            builder.AddMarkupContent(82, "🗓\uFE0F Всі місяці");
            builder.CloseElement();
            for (int month = 1; month <= 12; month++)
            {
                builder.OpenElement(83, "option");
                builder.AddAttribute(84, "value", month);
                // Month names come from the uk-UA culture whatever the server's current culture
                // is; month 3 shows that culture's name for March.
                builder.AddContent(85, CultureInfo.GetCultureInfo("uk-UA").DateTimeFormat.GetMonthName(month));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Вибір року
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "d-flex align-items-center gap-2");
            builder.AddAttribute(89, "style", "width: 130px;");
            builder.AddMarkupContent(90, "<label class=\"form-label mb-0 text-muted small text-nowrap\">Рік:</label>");
            builder.OpenElement(91, "input");
            builder.AddAttribute(92, "type", "number");
            builder.AddAttribute(93, "class", "form-control form-control-sm font-monospace");
            builder.AddAttribute(94, "placeholder", "2026");
            builder.AddAttribute(95, "disabled", CompanyContext.CurrentCompanyId == null || isLoading || isOperationBusy);
            // Invariant culture formats and parses the year without group separators, so 2026
            // round-trips as "2026". The number is not range-checked before it reaches LoadData.
            builder.AddAttribute(96, "value", BindConverter.FormatValue(selectedYear, CultureInfo.InvariantCulture));
            builder.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder<int>(this, async value =>
            {
                selectedYear = value;
                await LoadData();
            }, selectedYear, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // This badge counts only the rows of the current tab and period, unlike the tab pills,
            // which count the whole company.
            if (reportsList.Any())
            {
                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "d-flex align-items-center gap-2");
                builder.AddMarkupContent(100, "<span class=\"text-muted small\">Всього звітів:</span>");
                builder.OpenElement(101, "span");
                builder.AddAttribute(102, "class", "badge-custom-pill badge-pill-primary font-monospace");
                builder.AddContent(103, reportsList.Count);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Таблиця звітів або стан сторінки
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "page-table-card");
            // Display precedence: spinner while loading, then the no-company message for a null or
            // 0 id, then an empty message worded for the current tab, and otherwise the table.
            if (isLoading)
            {
                builder.AddMarkupContent(107,
                    "<div class=\"page-state-container\"><div class=\"spinner-border text-primary mb-3\" style=\"width: 2.2rem; height: 2.2rem;\" role=\"status\"></div>" +
                    "<div class=\"text-muted fw-medium small\">Завантаження касових Z-звітів...</div></div>");
            }
            else if (CompanyContext.CurrentCompanyId is null or 0)
            {
                builder.AddMarkupContent(108,
                    "<div class=\"page-state-container\"><i class=\"bi bi-building-exclamation empty-state-icon\"></i>" +
                    "<h5 class=\"mt-3 fw-semibold text-main fs-6\">Підприємство не обрано</h5>" +
                    "<p class=\"page-subtitle max-w-sm mx-auto\">Оберіть діюче підприємство у верхній панелі для перегляду та імпорту Z-звітів.</p></div>");
            }
            else if (!reportsList.Any())
            {
                builder.OpenElement(109, "div");
                builder.AddAttribute(110, "class", "page-state-container");
                builder.OpenElement(111, "i");
                builder.AddAttribute(112, "class", "bi " + (showDeleted ? "bi-trash3" : "bi-file-earmark-bar-graph") + " empty-state-icon");
                builder.CloseElement();
                builder.OpenElement(114, "h5");
                builder.AddAttribute(115, "class", "mt-3 fw-semibold text-main fs-6");
                builder.AddContent(116, showDeleted ? "Корзина Z-звітів порожня" : "Z-звіти відсутні");
                builder.CloseElement();
                builder.OpenElement(118, "p");
                builder.AddAttribute(119, "class", "page-subtitle max-w-sm mx-auto");
                builder.AddContent(120, showDeleted
                    ? "Видалені звіти потраплятимуть сюди, де їх можна відновити або видалити остаточно."
                    : "За обраний період звітів не знайдено. Натисніть «Завантажити Z-звіти» для імпорту файлу Excel.");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(121, "div");
                builder.AddAttribute(122, "class", "table-scroll-area p-3 d-flex flex-column gap-3");
                // Summary cards are built from reportsList and appear only on the active tab.
                if (!showDeleted)
                {
                    builder.OpenComponent<ZReportSummaryCards>(123);
                    builder.AddComponentParameter(124, "Reports", reportsList);
                    builder.CloseComponent();
                }
                // The table gets the same selectedIds instance and reports back through callbacks.
                // Delete and hard delete go to Ask methods that only open the confirmation modal,
                // while restore of a single row runs at once.
                builder.OpenComponent<ZReportTable>(125);
                builder.AddComponentParameter(126, "Reports", reportsList);
                builder.AddComponentParameter(127, "SelectedIds", selectedIds);
                builder.AddComponentParameter(128, "ShowDeleted", showDeleted);
                builder.AddComponentParameter(129, "OnSelectionChanged", EventCallback.Factory.Create<HashSet<int>>(this, HandleSelectionChanged));
                builder.AddComponentParameter(130, "OnDelete", EventCallback.Factory.Create<int>(this, AskDeleteReport));
                builder.AddComponentParameter(131, "OnRestore", EventCallback.Factory.Create<int>(this, HandleRestoreSingle));
                builder.AddComponentParameter(132, "OnHardDelete", EventCallback.Factory.Create<int>(this, AskHardDeleteSingle));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();

            // Модальне вікно імпорту
            builder.OpenComponent<ZReportImportModal>(134);
            // The import modal is always in the tree and shown through IsOpen. It gets company 0
            // when none is chosen, and closing it only hides it, because the next OpenImportModal
            // reloads allReportsForCheck.
            builder.AddComponentParameter(135, "IsOpen", showImportModal);
            builder.AddComponentParameter(136, "CompanyId", CompanyContext.CurrentCompanyId ?? 0);
            builder.AddComponentParameter(137, "ExistingReports", allReportsForCheck);
            builder.AddComponentParameter(138, "OnClose", EventCallback.Factory.Create(this, () => { showImportModal = false; }));
            builder.AddComponentParameter(139, "OnImportConfirmed", EventCallback.Factory.Create<List<ZReportImportPreviewDto>>(this, HandleImportConfirmed));
            builder.CloseComponent();

            // Модальне вікно підтвердження видалення
            builder.OpenComponent<AppModal>(141);
            // One confirmation modal serves single and batch, soft and hard deletes; every part
            // reads the flags that the Ask methods set.
            builder.AddComponentParameter(142, "IsOpen", showDeleteModal);
            // Title precedence is hard, then batch, then single, so a batch hard delete gets the
            // permanent-deletion title.
            builder.AddComponentParameter(143, "Title", isHardDelete ? "Остаточне видалення Z-звіту" : isBatchDelete ? "Переміщення в корзину" : "Видалення Z-звіту");
            builder.AddComponentParameter(144, "Icon", "bi-exclamation-triangle-fill");
            builder.AddComponentParameter(145, "IconColorClass", isHardDelete ? "text-danger" : "text-warning");
            builder.AddComponentParameter(146, "MaxWidth", "480px");
            builder.AddComponentParameter(147, "OnClose", EventCallback.Factory.Create(this, CloseDeleteModal));
            builder.AddAttribute(148, "ChildContent", (RenderFragment)(content =>
            {
                // Body chain: any hard delete, single or batch, shows only the irreversible
                // warning. A batch soft delete shows the selected count, and a single soft delete
                // shows the report's date, revenue and fiscal number.
                if (isHardDelete)
                {
                    content.AddMarkupContent(149,
                        "<p class=\"mb-3 text-danger fw-semibold\" style=\"font-size: 0.88rem; line-height: 1.45;\">" +
                        "Увага! Обрані Z-звіти будуть безповоротно стерті з бази даних.</p>");
                }
                else if (isBatchDelete)
                {
                    content.OpenElement(150, "p");
                    content.AddAttribute(151, "class", "mb-3 text-secondary");
                    content.AddAttribute(152, "style", "font-size: 0.88rem; line-height: 1.45;");
                    content.AddContent(153, "Ви дійсно бажаєте перемістити в корзину ");
                    content.OpenElement(154, "strong");
                    content.AddAttribute(155, "class", "text-main font-monospace fs-6");
                    content.AddContent(156, selectedIds.Count);
                    content.CloseElement();
                    content.AddContent(157, " обраних Z-звітів?");
                    content.CloseElement();
                }
                else if (reportToDelete != null)
                {
                    content.OpenElement(158, "p");
                    content.AddAttribute(159, "class", "mb-3 text-secondary");
                    content.AddAttribute(160, "style", "font-size: 0.88rem; line-height: 1.45;");
                    content.AddContent(161, "Перемістити Z-звіт від ");
                    content.OpenElement(162, "strong");
                    content.AddAttribute(163, "class", "text-main");
                    content.AddContent(164, reportToDelete.ReportDate.ToString("dd.MM.yyyy"));
                    content.CloseElement();
                    content.AddContent(165, " у корзину?");
                    content.CloseElement();

                    content.OpenElement(166, "div");
                    content.AddAttribute(167, "class", "p-3 rounded-3 mb-3 border");
                    content.AddAttribute(168, "style", "background-color: var(--control-bg); border: 1px solid var(--card-border);");

                    content.OpenElement(169, "div");
                    content.AddAttribute(170, "class", "d-flex justify-content-between align-items-center mb-2");
                    content.AddMarkupContent(171, "<span class=\"text-secondary small\">Сума виручки:</span>");
                    content.OpenElement(172, "strong");
                    content.AddAttribute(173, "class", "font-monospace fs-6");
                    content.AddAttribute(174, "style", "color: var(--success, #34a853);");
                    // N2 gives two decimals with group separators in the current culture, for
                    // example 12345.5 becomes "12,345.50" under an English culture.
                    content.AddContent(175, reportToDelete.TotalAmount.ToString("N2"));
                    content.AddContent(176, " ₴");
                    content.CloseElement();
                    content.CloseElement();

                    content.OpenElement(178, "div");
                    content.AddAttribute(179, "class", "d-flex justify-content-between align-items-center");
                    content.AddMarkupContent(180, "<span class=\"text-secondary small\">Фіскальний номер:</span>");
                    content.OpenElement(181, "strong");
                    content.AddAttribute(182, "class", "text-main font-monospace small");
                    // A null or empty fiscal number shows as a dash.
                    content.AddContent(183, string.IsNullOrEmpty(reportToDelete.FiscalNumber) ? "—" : reportToDelete.FiscalNumber);
                    content.CloseElement();
                    content.CloseElement();

                    content.CloseElement();
                }

                content.OpenElement(184, "p");
                content.AddAttribute(185, "class", "text-secondary small mb-0");
                content.AddAttribute(186, "style", "font-size: 0.78rem; line-height: 1.4;");
                // The footnote says that bin items can be restored, or that a hard delete is
                // final.
                content.AddContent(187, isHardDelete
                    ? "Цю дію неможливо скасувати."
                    : "Видалені звіти перестануть враховуватися у виручці та Книзі доходів, але їх можна відновити у вкладці «Корзина».");
                content.CloseElement();
            }));
            builder.AddAttribute(188, "FooterContent", (RenderFragment)(footer =>
            {
                footer.OpenElement(189, "button");
                footer.AddAttribute(190, "type", "button");
                footer.AddAttribute(191, "class", "btn btn-secondary px-3");
                footer.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDeleteModal));
                footer.AddAttribute(193, "disabled", isOperationBusy);
                footer.AddContent(194, "Скасувати");
                footer.CloseElement();

                footer.OpenElement(196, "button");
                footer.AddAttribute(197, "type", "button");
                footer.AddAttribute(198, "class", "btn " + (isHardDelete ? "btn-danger" : "btn-warning") + " px-3 d-inline-flex align-items-center gap-1.5");
                footer.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
                footer.AddAttribute(200, "disabled", isOperationBusy);
                // While the operation runs, the confirm button swaps its icon for a spinner and
                // both footer buttons are disabled.
                if (isOperationBusy)
                {
                    footer.AddMarkupContent(201, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span>");
                }
                else
                {
                    footer.OpenElement(202, "i");
                    footer.AddAttribute(203, "class", "bi " + (isHardDelete ? "bi-x-circle" : "bi-trash"));
                    footer.CloseElement();
                }
                footer.OpenElement(204, "span");
                footer.AddContent(205, isHardDelete ? "Так, стерти назавжди" : "Перемістити в корзину");
                footer.CloseElement();
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            // Subscribed before the first load so a company change that arrives during that load
            // also triggers a reload; Dispose removes the handler.
            CompanyContext.OnCompanyChanged += HandleGlobalCompanyChanged;
            await LoadData();
        }

        /// <summary>
        /// async void because the event's handlers return void. The service can raise it outside
        /// the renderer's synchronization context, so the reload and re-render run through
        /// InvokeAsync.
        /// </summary>
        private async void HandleGlobalCompanyChanged()
        {
            // The open import modal and the ticked ids belong to the previous company, so they are
            // dropped before the reload.
            showImportModal = false;
            selectedIds.Clear();

            // StateHasChanged is needed here because this call does not come from a UI event, so
            // nothing re-renders automatically.
            await InvokeAsync(async () =>
            {
                await LoadData();
                StateHasChanged();
            });
        }

        /// <summary>
        /// Refreshes the tab counts and the visible list for the current company, tab and period.
        /// It never renders by itself: event callbacks re-render after they finish, and the
        /// company-change handler calls StateHasChanged.
        /// </summary>
        private async Task LoadData()
        {
            // A null company maps to 0, which takes the reset branch: list, selection and both
            // counts are cleared, and no service call is made.
            int currentCompId = CompanyContext.CurrentCompanyId ?? 0;

            if (currentCompId == 0)
            {
                reportsList.Clear();
                selectedIds.Clear();
                activeCount = 0;
                deletedCount = 0;
                isLoading = false;
                return;
            }

            // Set here so any render that happens during the awaits below shows the spinner and
            // disables the filters.
            isLoading = true;

            try
            {
                // 1. Отримуємо динамічні лічильники вкладок
                var (countsActive, countsDeleted) = await ReportService.GetCountsAsync(currentCompId);
                // Counts are fetched before the list. If the list call then throws, the new counts
                // stay while the list becomes empty.
                activeCount = countsActive;
                deletedCount = countsDeleted;

                // 2. Отримуємо дані з бази даних
                int? filterMonth = selectedMonth > 0 ? selectedMonth : null;
                // Month 3 filters to March of selectedYear; month 0 passes null, which asks for
                // the whole year. showDeleted picks active or binned rows.
                var loadedReports = await ReportService.GetZReportsAsync(currentCompId, selectedYear, filterMonth, showDeleted);

                // A null result is treated as an empty list. The RemoveWhere below then prunes the
                // selection; for example, selected {5, 9} with reloaded ids {5, 7} leaves {5}.
                reportsList = loadedReports ?? new List<ZReport>();

                // Очищуємо обрані ID, якщо рядка більше немає у списку
                selectedIds.RemoveWhere(id => !reportsList.Any(r => r.Id == id));
            }
            catch (Exception ex)
            {
                // The failure message, including the exception text, goes to a toast instead of
                // propagating, so the page stays usable.
                reportsList = new List<ZReport>();
                Toast.ShowError("Помилка завантаження Z-звітів: " + ex.Message, "Помилка");
            }
            finally
            {
                // Cleared in every path so the spinner never sticks after an error.
                isLoading = false;
            }
        }

        // --- ЛОГІКА ВКЛАДОК (АКТИВНІ / КОРЗИНА) ---

        private async Task ToggleDeletedView(bool isDeleted)
        {
            // The segment buttons are already disabled while busy; this return also covers a click
            // that was queued before the render.
            if (isOperationBusy) return;
            showDeleted = isDeleted;
            // Selected ids refer to rows of the previous tab, so they are cleared before loading
            // the other tab.
            selectedIds.Clear();
            await LoadData();
        }

        private void HandleSelectionChanged(HashSet<int> ids)
        {
            // The set is replaced by the child's instance, not copied, so both components share it
            // from here on.
            selectedIds = ids;
            StateHasChanged();
        }

        // --- ЛОГІКА ІМПОРТУ EXCEL ---

        private async Task OpenImportModal()
        {
            // No busy check here; the import button is disabled while an operation runs.
            int currentCompId = CompanyContext.CurrentCompanyId ?? 0;
            if (currentCompId == 0) return;

            // Підтягуємо ВСІ активні звіти підприємства для повноцінної перевірки дублікатів
            var allReports = await ReportService.GetZReportsAsync(currentCompId, null, null, false);
            // Loaded with null year and month and the deleted flag false, so duplicates are looked
            // for across the company's whole active history and not just the shown period.
            allReportsForCheck = allReports ?? new List<ZReport>();

            showImportModal = true;
        }

        private async Task HandleImportConfirmed(List<ZReportImportPreviewDto> itemsToImport)
        {
            // Guards against a second confirmation while a save is still running.
            if (isOperationBusy) return;

            int currentCompId = CompanyContext.CurrentCompanyId ?? 0;
            if (currentCompId == 0) return;

            // Rendering before the first await shows the busy state right away.
            isOperationBusy = true;
            StateHasChanged();

            try
            {
                var reportsToSave = new List<ZReport>();

                foreach (var dto in itemsToImport)
                {
                    // Перевіряємо, чи є вже такий звіт у поточних даних (Дата + Номер РРО або однакова сума)
                    var existingReport = allReportsForCheck.FirstOrDefault(e =>
                        e.CompanyId == currentCompId &&
                        e.ReportDate.Date == dto.ReportDate.Date &&
                        (e.FiscalNumber == dto.FiscalNumber || e.TotalAmount == dto.TotalAmount));

                    // A preview row matches a stored report with the same company and calendar day
                    // when either the fiscal number or the total agrees. For example, stored 05.03
                    // number A total 1000 and a row 05.03 number B total 1000 match on the total.
                    // With no match, the new report's date is cut to midnight and only its Kind
                    // set to Utc, with no time-zone shift.
                    if (existingReport != null)
                    {
                        // ОНОВЛЕННЯ: Залишаємо оригінальний ID та кількість ПКО/ВКО прив'язок, перезаписуємо суми
                        existingReport.TotalAmount = dto.TotalAmount;
                        // The stored object is changed in place. Id, fiscal number and date stay,
                        // the four amounts are replaced, and ImportedAt becomes the current UTC
                        // time.
                        existingReport.CashAmount = dto.CashAmount;
                        existingReport.CardAmount = dto.CardAmount;
                        existingReport.ReturnAmount = dto.ReturnAmount;
                        existingReport.ImportedAt = DateTime.UtcNow;

                        // Updated and new reports go into one list so the service gets a single
                        // save call.
                        reportsToSave.Add(existingReport);
                    }
                    else
                    {
                        // СТВОРЕННЯ: Новий звіт
                        reportsToSave.Add(new ZReport
                        {
                            CompanyId = currentCompId,
                            FiscalNumber = dto.FiscalNumber,
                            ReportDate = DateTime.SpecifyKind(dto.ReportDate.Date, DateTimeKind.Utc),
                            TotalAmount = dto.TotalAmount,
                            CashAmount = dto.CashAmount,
                            CardAmount = dto.CardAmount,
                            ReturnAmount = dto.ReturnAmount,
                            ImportedAt = DateTime.UtcNow,
                            IsDeleted = false
                        });
                    }
                }

                // If this throws, the catch shows an error, and LoadData is skipped so the list
                // shows what was loaded before.
                await ReportService.SaveZReportsAsync(reportsToSave);

                // The count covers updates and inserts together, for example 3 updated plus 2 new
                // shows 5.
                Toast.ShowSuccess($"Успішно збережено {reportsToSave.Count} Z-звітів!", "Успішно");
                await LoadData();
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка збереження Z-звітів: " + ex.Message, "Помилка");
            }
            finally
            {
                // Cleared in finally so a failed save does not leave every action disabled.
                isOperationBusy = false;
                StateHasChanged();
            }
        }

        // --- ЛОГІКА ВИДАЛЕННЯ (М'ЯКЕ ТА ОСТАТОЧНЕ В КОРЗИНУ) ---

        private void AskDeleteReport(int id)
        {
            // Only opens the confirmation; nothing is deleted until ConfirmDelete.
            if (isOperationBusy) return;

            // The id is looked up in the visible rows; an id not found there leaves the modal
            // closed.
            reportToDelete = reportsList.FirstOrDefault(r => r.Id == id);
            if (reportToDelete != null)
            {
                isBatchDelete = false;
                isHardDelete = false;
                showDeleteModal = true;
            }
        }

        private void AskBatchDelete()
        {
            // Needs at least one selected row; the target ids are read from selectedIds only when
            // the deletion is confirmed.
            if (!selectedIds.Any() || isOperationBusy) return;

            isBatchDelete = true;
            isHardDelete = false;
            reportToDelete = null;
            showDeleteModal = true;
        }

        private void AskHardDeleteSingle(int id)
        {
            // Sets the same fields as AskDeleteReport but with isHardDelete, which makes the modal
            // show the permanent warning without the report's details.
            if (isOperationBusy) return;

            reportToDelete = reportsList.FirstOrDefault(r => r.Id == id);
            if (reportToDelete != null)
            {
                isBatchDelete = false;
                isHardDelete = true;
                showDeleteModal = true;
            }
        }

        private void AskBatchHardDelete()
        {
            if (!selectedIds.Any() || isOperationBusy) return;

            isBatchDelete = true;
            isHardDelete = true;
            reportToDelete = null;
            showDeleteModal = true;
        }

        private void CloseDeleteModal()
        {
            // While the service call runs, the modal cannot be closed and its targets are kept.
            if (isOperationBusy) return;

            showDeleteModal = false;
            isBatchDelete = false;
            isHardDelete = false;
            reportToDelete = null;
        }

        private async Task ConfirmDelete()
        {
            // Works on whatever the last Ask method set up: batch uses selectedIds, single uses
            // reportToDelete.
            if (isOperationBusy) return;

            isOperationBusy = true;
            StateHasChanged();

            try
            {
                // The single-report path relies on the Ask methods having set reportToDelete.
                List<int> deleteList = isBatchDelete
                    ? selectedIds.ToList()
                    : new List<int> { reportToDelete!.Id };

                // deleteList is a separate copy, so clearing selectedIds below does not change
                // what was sent to the service.
                if (isHardDelete)
                {
                    await ReportService.HardDeleteZReportsAsync(deleteList);

                    // Selection and modal are reset only after the service call succeeds. If it
                    // throws, the modal stays open with the same targets for a retry or a cancel.
                    selectedIds.Clear();
                    showDeleteModal = false;
                    await LoadData();

                    Toast.ShowSuccess("Z-звіти остаточно видалено з бази.", "Успішно");
                }
                else
                {
                    await ReportService.SoftDeleteZReportsAsync(deleteList);

                    selectedIds.Clear();
                    showDeleteModal = false;
                    await LoadData();

                    Toast.ShowWarning($"Z-звіти переміщено в корзину.", "Увага");
                }
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка видалення: " + ex.Message, "Помилка");
            }
            finally
            {
                isOperationBusy = false;
                StateHasChanged();
            }
        }

        private async Task HandleRestoreSingle(int id)
        {
            // Runs without confirmation. Unlike ConfirmDelete there is no explicit
            // StateHasChanged: the component's event handling re-renders when the handler first
            // yields at the await and again when it finishes.
            if (isOperationBusy) return;

            // The restored id stays in selectedIds, but LoadData removes any selected id that is
            // no longer in the reloaded list.
            isOperationBusy = true;
            try
            {
                await ReportService.RestoreZReportsAsync(new List<int> { id });

                await LoadData();
                Toast.ShowSuccess($"Z-звіт відновлено з корзини!", "Успішно");
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка відновлення: " + ex.Message, "Помилка");
            }
            finally
            {
                isOperationBusy = false;
            }
        }

        private async Task ConfirmBatchRestore()
        {
            // Does nothing when the selection is empty or an operation is already running.
            if (!selectedIds.Any() || isOperationBusy) return;

            isOperationBusy = true;
            try
            {
                // The copy keeps the count for the success toast after selectedIds is cleared.
                var ids = selectedIds.ToList();
                await ReportService.RestoreZReportsAsync(ids);

                selectedIds.Clear();
                await LoadData();
                Toast.ShowSuccess($"Відновлено {ids.Count} Z-звітів із корзини!", "Успішно");
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка відновлення: " + ex.Message, "Помилка");
            }
            finally
            {
                isOperationBusy = false;
            }
        }

        /// <summary>
        /// Removes the handler so the service no longer holds this page or calls into it after
        /// disposal.
        /// </summary>
        public void Dispose()
        {
            CompanyContext.OnCompanyChanged -= HandleGlobalCompanyChanged;
        }
    }
}
