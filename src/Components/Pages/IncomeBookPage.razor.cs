/*
 * Shows the income book for the currently selected company as a routed Blazor page, with the
 * markup built by hand in BuildRenderTree. OnInitializedAsync subscribes to the company context's
 * change event and runs LoadData. LoadData fills the entries, monthly summaries, summary, limit
 * and VAT fields, and the render tree reads only those fields. The year and period controls write
 * their field and call LoadData again, while the view-mode buttons only switch which table is
 * rendered. The export buttons fetch the whole year separately and pass it to the Excel or PDF
 * generator. Dispose removes the event subscription.
 */
using ElbeDor.Components.Features.IncomeBook;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Helpers;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ElbeDor.Components.Pages
{
    [Route("/income-book")]
    public class IncomeBookPage : ComponentBase, IDisposable
    {
        /// <summary>
        /// The four services are supplied by dependency injection before OnInitializedAsync runs,
        /// so the null-forgiving initialisers are never the values that get used.
        /// </summary>
        [Inject] private ToastService Toast { get; set; } = null!;
        [Inject] private TaxService TaxService { get; set; } = null!;
        [Inject] private CompanyContextService CompanyContext { get; set; } = null!;
        [Inject] private IncomeBookService IncomeService { get; set; } = null!;

        /// <summary>
        /// Rows for the daily table. LoadData replaces this with the service result, or clears it
        /// when no FOP company is selected.
        /// </summary>
        private List<IncomeBookEntry> entriesList = new();
        /// <summary>
        /// Rows for the monthly table. When a quarter is selected, LoadData keeps only the months
        /// whose QuarterNumber matches it.
        /// </summary>
        private List<MonthlyIncomeSummaryDto> monthlySummaries = new();
        private IncomeBookSummary summary = new();
        /// <summary>
        /// Starts at the enum's default value. The view-mode buttons are the only code that changes
        /// it, and they never trigger a reload.
        /// </summary>
        private IncomeBookViewMode viewMode;

        /// <summary>
        /// The default is the current calendar year. The year input changes it and then calls
        /// LoadData.
        /// </summary>
        private int selectedYear = DateTime.Today.Year;
        /// <summary>
        /// Holds "ALL" for the whole year or "Q1" to "Q4". LoadData turns a "Q" value into a
        /// quarter number.
        /// </summary>
        private string selectedPeriod = "ALL";
        /// <summary>
        /// Starts true so the first render, before OnInitializedAsync finishes, shows the spinner
        /// and disables the controls.
        /// </summary>
        private bool isLoading = true;
        private decimal currentLimit = 0;
        private string currentTaxTitle = "";
        /// <summary>
        /// This is evaluated on every access, so it always follows the context's current company.
        /// It is false when no company is set.
        /// </summary>
        private bool isCurrentCompanyFop => CompanyContext.CurrentCompany != null && CompanyContext.CurrentCompany.CompanyType == CompanyType.Fop;
        /// <summary>
        /// Set by LoadData from the company's tax system. It switches the page title, the subtitle
        /// and the ShowExpenses flag passed to both tables.
        /// </summary>
        private bool isExpenseRequired = false;

        /// <summary>
        /// These values are copied from the service result in LoadData and passed unchanged to
        /// IncomeBookSummaryCards.
        /// </summary>
        private bool isVatTrackingActive = false;
        private bool isAlreadyVatPayer = false;
        private decimal rolling12MonthsIncome = 0;
        private DateTime? rolling12MonthsStart = null;
        private DateTime? rolling12MonthsEnd = null;

        /// <summary>
        /// Sequence numbers must stay constant for each source position and must not repeat,
        /// because the renderer uses them to diff frames between renders. When you add or move an
        /// element, give it new numbers rather than renumbering the existing calls.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Книга обліку доходів ФОП")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "page-container d-flex flex-column gap-2.5 h-100 overflow-y-auto");
            builder.AddAttribute(6, "style", "min-height: 0;");

            // Header with title and export buttons
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "page-top-bar flex-shrink-0 m-0");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "page-title-group");
            builder.AddMarkupContent(11, "<div class=\"page-icon-box\"><i class=\"bi bi-journal-bookmark-fill fs-5\"></i></div>\r\n            ");
            builder.OpenElement(12, "div");
            builder.OpenElement(13, "h3");
            builder.AddAttribute(14, "class", "page-title");
            builder.AddContent(15, isExpenseRequired ? "Книга обліку доходів і витрат ФОП" : "Книга обліку доходів ФОП");
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n                ");
            builder.OpenElement(17, "p");
            builder.AddAttribute(18, "class", "page-subtitle");
            builder.AddContent(19, isExpenseRequired
                ? "Офіційний облік доходів, витрат та чистого прибутку (Типова форма Наказу Мінфіну № 261)"
                : "Розрахунок єдиного податку та контроль ліміту доходу (ст. 292, 296 ПКУ)");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The export buttons appear only for a FOP company. They are disabled while isLoading
            // is true, so an export cannot start during a reload.
            if (isCurrentCompanyFop)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "d-flex align-items-center gap-2");

                builder.OpenElement(22, "button");
                builder.AddAttribute(23, "class", "btn btn-secondary d-inline-flex align-items-center gap-2");
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcelAsync));
                builder.AddAttribute(25, "disabled", isLoading);
                builder.AddAttribute(26, "title", "Завантажити у форматі Excel");
                builder.AddMarkupContent(27, "<i class=\"bi bi-file-earmark-excel text-success\"></i>\r\n                    ");
                builder.AddMarkupContent(28, "<span>Excel (.xlsx)</span>");
                builder.CloseElement();
                builder.AddMarkupContent(29, "\r\n\r\n                ");

                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "class", "btn btn-secondary d-inline-flex align-items-center gap-2");
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportPdfAsync));
                builder.AddAttribute(33, "disabled", isLoading);
                builder.AddAttribute(34, "title", "Відкрити друковану форму PDF");
                builder.AddMarkupContent(35, "<i class=\"bi bi-file-earmark-pdf text-danger\"></i>\r\n                    ");
                builder.AddMarkupContent(36, "<span>PDF (.pdf)</span>");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            // Three exclusive states follow: no company selected (a null or 0 id), a company that
            // is not a FOP, or the full book. Only the last branch reads the data loaded by
            // LoadData.
            var selectedCompanyId = CompanyContext.CurrentCompanyId;
            if (selectedCompanyId == null || selectedCompanyId == 0)
            {
                builder.AddMarkupContent(37, "<div class=\"page-table-card flex-grow-1 m-0\"><div class=\"page-state-container\"><i class=\"bi bi-building-exclamation empty-state-icon\"></i>\r\n                <h5 class=\"mt-3 fw-semibold text-main fs-6\">Підприємство не обрано</h5>\r\n                <p class=\"page-subtitle max-w-sm mx-auto\">\r\n                    Оберіть діюче підприємство (ФОП) у верхній панелі для перегляду та розрахунку Книги обліку доходів.\r\n                </p></div></div>");
            }
            else if (!isCurrentCompanyFop)
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "page-table-card flex-grow-1 m-0");
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "page-state-container");
                builder.AddMarkupContent(42, "<i class=\"bi bi-exclamation-octagon empty-state-icon text-warning\"></i>\r\n                ");
                builder.AddMarkupContent(43, "<h5 class=\"mt-3 fw-semibold text-main fs-6\">Обране підприємство не є ФОП</h5>\r\n                ");
                builder.OpenElement(44, "p");
                builder.AddAttribute(45, "class", "page-subtitle max-w-sm mx-auto");
                builder.AddMarkupContent(46, "\r\n                    Книга обліку доходів ведеться виключно для Фізичних осіб-підприємців.\r\n                    Підприємство ");
                builder.OpenElement(47, "strong");
                builder.AddAttribute(48, "class", "text-main");
                builder.AddMarkupContent(49, "«");
                // The ?. guards against CurrentCompany being null here even though the id is
                // non-zero.
                builder.AddContent(50, CompanyContext.CurrentCompany?.Name);
                builder.AddMarkupContent(51, "»");
                builder.CloseElement();
                builder.AddMarkupContent(52, " має тип ");
                builder.OpenElement(53, "span");
                builder.AddAttribute(54, "class", "badge-custom-pill");
                builder.AddContent(55, CompanyContext.CurrentCompany?.CompanyType.ToDisplayName());
                builder.CloseElement();
                builder.AddMarkupContent(56, ".\r\n                ");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Toolbar: year, period and view mode
                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "page-toolbar-card flex-shrink-0 m-0");

                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "d-flex align-items-center gap-2 flex-wrap");
                builder.AddAttribute(61, "style", "max-width: 480px;");

                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "d-flex align-items-center gap-2");
                builder.AddAttribute(64, "style", "width: 140px;");
                builder.AddMarkupContent(65, "<label class=\"form-label mb-0 text-muted small text-nowrap\">Рік:</label>\r\n                    ");
                builder.OpenElement(66, "input");
                builder.AddAttribute(67, "type", "number");
                builder.AddAttribute(68, "class", "form-control form-control-sm font-monospace");
                builder.AddAttribute(69, "placeholder", "2026");
                builder.AddAttribute(70, "disabled", isLoading);
                // The value is formatted with the invariant culture, and the binder parses it back
                // the same way, so the number round-trips regardless of the user's locale.
                builder.AddAttribute(71, "value", BindConverter.FormatValue(selectedYear, CultureInfo.InvariantCulture));
                // A successfully parsed year is stored first and then LoadData runs. The order
                // matters because LoadData reads selectedYear.
                builder.AddAttribute(72, "onchange", EventCallback.Factory.CreateBinder(this, (int value) =>
                {
                    selectedYear = value;
                    return LoadData();
                }, selectedYear, CultureInfo.InvariantCulture));
                // Tells the renderer that the onchange handler updates the value attribute, which
                // keeps the DOM value and the field in sync after each change.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(73, "\r\n\r\n                ");

                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "d-flex align-items-center gap-2 flex-grow-1");
                builder.AddAttribute(76, "style", "min-width: 220px;");
                builder.AddMarkupContent(77, "<label class=\"form-label mb-0 text-muted small text-nowrap\">Період:</label>\r\n                    ");
                builder.OpenElement(78, "select");
                builder.AddAttribute(79, "class", "form-select form-select-sm");
                builder.AddAttribute(80, "disabled", isLoading);
                builder.AddAttribute(81, "value", BindConverter.FormatValue(selectedPeriod));
                // Stores the chosen option value, for example "Q2", before reloading, because
                // LoadData derives the quarter from selectedPeriod.
                builder.AddAttribute(82, "onchange", EventCallback.Factory.CreateBinder(this, value =>
                {
                    selectedPeriod = value;
                    return LoadData();
                }, selectedPeriod));
                builder.SetUpdatesAttributeName("value");

                // These option values are the exact strings that LoadData parses. A value starting
                // with "Q" must be followed by a number.
                builder.OpenElement(83, "option");
                builder.AddAttribute(84, "value", "ALL");
                builder.AddMarkupContent(85, "📅 Весь рік");
                builder.CloseElement();
                builder.AddMarkupContent(86, "\r\n                        ");
                builder.OpenElement(87, "option");
                builder.AddAttribute(88, "value", "Q1");
                builder.AddMarkupContent(89, "1 Квартал (Січ - Бер)");
                builder.CloseElement();
                builder.AddMarkupContent(90, "\r\n                        ");
                builder.OpenElement(91, "option");
                builder.AddAttribute(92, "value", "Q2");
                builder.AddMarkupContent(93, "2 Квартал (Кві - Чер)");
                builder.CloseElement();
                builder.AddMarkupContent(94, "\r\n                        ");
                builder.OpenElement(95, "option");
                builder.AddAttribute(96, "value", "Q3");
                builder.AddMarkupContent(97, "3 Квартал (Лип - Вер)");
                builder.CloseElement();
                builder.AddMarkupContent(98, "\r\n                        ");
                builder.OpenElement(99, "option");
                builder.AddAttribute(100, "value", "Q4");
                builder.AddMarkupContent(101, "4 Квартал (Жов - Гру)");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(102, "\r\n\r\n            ");

                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "segmented-control");

                builder.OpenElement(105, "button");
                builder.AddAttribute(106, "type", "button");
                builder.AddAttribute(107, "class", "segment-btn " + (viewMode == IncomeBookViewMode.Monthly ? "active" : ""));
                // Only the field changes here. The event callback re-renders the page, which then
                // swaps between the already loaded monthly and daily data without calling the
                // service.
                builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { viewMode = IncomeBookViewMode.Monthly; }));
                builder.AddMarkupContent(109, "<i class=\"bi bi-calendar-month\"></i>\r\n                    ");
                builder.AddMarkupContent(110, "<span>Помісячно</span>");
                builder.CloseElement();
                builder.AddMarkupContent(111, "\r\n                ");

                builder.OpenElement(112, "button");
                builder.AddAttribute(113, "type", "button");
                builder.AddAttribute(114, "class", "segment-btn " + (viewMode == IncomeBookViewMode.Daily ? "active" : ""));
                builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { viewMode = IncomeBookViewMode.Daily; }));
                builder.AddMarkupContent(116, "<i class=\"bi bi-list-check\"></i>\r\n                    ");
                builder.AddMarkupContent(117, "<span>Щоденно</span>");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();

                // This check is inside the FOP branch, so a missing or non-FOP company shows its
                // own message and never the spinner.
                if (isLoading)
                {
                    builder.AddMarkupContent(118, "<div class=\"page-table-card flex-grow-1 m-0\"><div class=\"page-state-container\"><div class=\"spinner-border text-primary mb-3\" style=\"width: 2.2rem; height: 2.2rem;\" role=\"status\"></div>\r\n                    <div class=\"text-muted fw-medium small\">Розрахунок книги та перевірка лімітів...</div></div></div>");
                }
                else
                {
                    builder.OpenElement(119, "div");
                    builder.AddAttribute(120, "class", "flex-shrink-0 m-0");
                    // Both the summary cards and the selected table receive the same loaded
                    // fields, so they always describe the same company, year and period.
                    builder.OpenComponent<IncomeBookSummaryCards>(121);
                    builder.AddComponentParameter(122, "Summary", summary);
                    builder.AddComponentParameter(123, "LimitAmount", currentLimit);
                    builder.AddComponentParameter(124, "TaxSystemTitle", currentTaxTitle);
                    builder.AddComponentParameter(125, "Year", selectedYear);
                    builder.AddComponentParameter(126, "IsVatTracking", isVatTrackingActive);
                    builder.AddComponentParameter(127, "RollingIncome", rolling12MonthsIncome);
                    builder.AddComponentParameter(128, "RollingStartDate", rolling12MonthsStart);
                    builder.AddComponentParameter(129, "RollingEndDate", rolling12MonthsEnd);
                    builder.AddComponentParameter(130, "IsAlreadyVatPayer", isAlreadyVatPayer);
                    builder.CloseComponent();
                    builder.CloseElement();

                    if (viewMode == IncomeBookViewMode.Monthly)
                    {
                        builder.OpenElement(131, "div");
                        builder.AddAttribute(132, "class", "flex-grow-1 flex-shrink-0");
                        builder.AddAttribute(133, "style", "min-height: 380px;");
                        builder.OpenComponent<IncomeBookMonthlyTable>(134);
                        // When a quarter is selected, this list holds only that quarter's months,
                        // because the filtering happened in LoadData.
                        builder.AddComponentParameter(135, "Summaries", monthlySummaries);
                        builder.AddComponentParameter(136, "Year", selectedYear);
                        builder.AddComponentParameter(137, "ShowExpenses", isExpenseRequired);
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(138, "div");
                        builder.AddAttribute(139, "class", "flex-grow-1 flex-shrink-0");
                        builder.AddAttribute(140, "style", "min-height: 380px;");
                        builder.OpenComponent<IncomeBookTable>(141);
                        builder.AddComponentParameter(142, "Entries", entriesList);
                        builder.AddComponentParameter(143, "ShowExpenses", isExpenseRequired);
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                }
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The subscription is made before the first load so that a company switch during that load
        /// still triggers a reload. Dispose removes it.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            CompanyContext.OnCompanyChanged += HandleGlobalCompanyChanged;
            await LoadData();
        }

        /// <summary>
        /// This is async void because it is an event handler, so any exception that escapes
        /// LoadData's own catch cannot be awaited by the raiser.
        /// </summary>
        private async void HandleGlobalCompanyChanged()
        {
            // InvokeAsync moves the work onto the component's renderer context, since the event
            // can be raised from outside it. StateHasChanged is then needed because this is not a
            // Blazor event callback, so nothing re-renders the page automatically.
            await InvokeAsync(async () =>
            {
                await LoadData();
                StateHasChanged();
            });
        }

        /// <summary>
        /// Returns early for a missing or non-FOP company, clearing both lists. The summary, limit
        /// and VAT fields then keep their previous values, but they are rendered only in the FOP
        /// branch.
        /// </summary>
        private async Task LoadData()
        {
            var companyId = CompanyContext.CurrentCompanyId ?? 0;
            if (companyId == 0 || !isCurrentCompanyFop)
            {
                entriesList.Clear();
                monthlySummaries.Clear();
                isLoading = false;
                return;
            }

            // The flag is set before the first await, so when LoadData runs from a UI event, the
            // render at that await shows the spinner and disables the inputs. The finally block
            // resets it on success and on error.
            isLoading = true;
            try
            {
                var comp = CompanyContext.CurrentCompany;
                if (comp != null)
                {
                    // The limit depends on both the company's tax system and the selected year, so
                    // it is recomputed on every load and not only when the company changes.
                    currentLimit = TaxService.GetIncomeLimit(comp.TaxSystem, selectedYear);
                    // Only these two tax systems turn on the expense columns and the alternative
                    // title. Every other tax system leaves the flag false.
                    isExpenseRequired = comp.TaxSystem == TaxSystemType.General || comp.TaxSystem == TaxSystemType.SingleTaxGroup3_3Pct;
                    currentTaxTitle = TaxSystemHelper.GetDisplayName(comp.TaxSystem);
                }

                int? quarter = null;
                // For example, "Q3" becomes "3" after Replace, and int.Parse gives 3. "ALL" does
                // not start with "Q", so quarter stays null and the whole year is requested.
                if (selectedPeriod.StartsWith("Q"))
                    quarter = int.Parse(selectedPeriod.Replace("Q", ""));

                // The requested quarter is passed to the service, and the monthly list is narrowed
                // again by QuarterNumber below.
                var result = await IncomeService.GetIncomeBookAsync(companyId, selectedYear, null, quarter);

                // A null Entries value from the service becomes an empty list, so the daily table
                // always receives a list.
                entriesList = result.Entries ?? new List<IncomeBookEntry>();

                if (quarter.HasValue)
                    monthlySummaries = result.MonthlySummaries.Where(m => m.QuarterNumber == quarter.Value).ToList();
                else
                    monthlySummaries = result.MonthlySummaries ?? new();

                // A null summary becomes an empty object, so the summary cards always receive an
                // instance.
                summary = result.Summary ?? new IncomeBookSummary();

                isVatTrackingActive = result.IsVatTrackingActive;
                isAlreadyVatPayer = result.IsAlreadyVatPayer;
                rolling12MonthsIncome = result.Rolling12MonthsIncome;
                rolling12MonthsStart = result.Rolling12MonthsStart;
                rolling12MonthsEnd = result.Rolling12MonthsEnd;
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка завантаження даних книги: " + ex.Message, "Помилка");
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>
        /// The export fetches the book again without a quarter, so it always covers the whole
        /// selected year even when the screen shows a single quarter.
        /// </summary>
        private async Task ExportExcelAsync()
        {
            var comp = CompanyContext.CurrentCompany;
            // This repeats the button's visibility condition, so a stale click after a company
            // switch does nothing unless the current company is a FOP.
            if (comp == null || !isCurrentCompanyFop) return;

            try
            {
                // The info toast appears before the request and the file generation. Errors from
                // either step reach the catch below.
                Toast.ShowInfo("Формування книги (Excel)...", "Інформація");
                var result = await IncomeService.GetIncomeBookAsync(comp.Id, selectedYear);
                await Services.PdfTemplates.IncomeBookExcelService.GenerateAndOpenExcelAsync(comp, selectedYear, result);
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка експорту в Excel: " + ex.Message, "Помилка");
            }
        }

        /// <summary>
        /// Follows the same steps as the Excel export, fetching the whole selected year, but passes
        /// the result to the PDF generator.
        /// </summary>
        private async Task ExportPdfAsync()
        {
            var comp = CompanyContext.CurrentCompany;
            if (comp == null || !isCurrentCompanyFop) return;

            try
            {
                Toast.ShowInfo("Формування книги (PDF)...", "Інформація");
                var result = await IncomeService.GetIncomeBookAsync(comp.Id, selectedYear);
                await Services.PdfTemplates.IncomeBookPdfService.GenerateAndOpenPdfAsync(comp, selectedYear, result);
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка експорту в PDF: " + ex.Message, "Помилка");
            }
        }

        /// <summary>
        /// Unsubscribing stops the context service from keeping a reference to a disposed page and
        /// from calling LoadData on it after navigation.
        /// </summary>
        public void Dispose()
        {
            CompanyContext.OnCompanyChanged -= HandleGlobalCompanyChanged;
        }
    }
}
