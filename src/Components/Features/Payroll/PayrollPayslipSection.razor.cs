/*
 * Renders a payroll statement page for the current company and a chosen month and year, building
 * its markup by hand in BuildRenderTree. The load button fetches saved payroll rows from the
 * salary service into activePayrolls and sets isCalculated. The render methods read that list to
 * pick either an empty-state message or the table with per-employee amounts and footer totals. A
 * change of month, year or global company calls ResetState, which empties the list so the table
 * never shows figures for a period other than the filters. Once rows exist, a print button sends
 * the same list, company and period to a PDF template.
 */
using ElbeDor.Domain;
using ElbeDor.Services;
using ElbeDor.Services.Payroll;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ElbeDor.Components.Features.Payroll
{
    /// <summary>
    /// Implements IDisposable to detach the handler it attaches to the shared company context event
    /// in OnInitialized.
    /// </summary>
    public class PayrollPayslipSection : ComponentBase, IDisposable
    {
        [Inject] private ToastService Toast { get; set; } = default!;
        /// <summary>
        /// Shared company context. Its CurrentCompanyId decides which empty state or table is shown
        /// and which company is loaded, and its OnCompanyChanged event resets this page.
        /// </summary>
        [Inject] private CompanyContextService CompanyContext { get; set; } = default!;
        [Inject] private SalaryCalculationService SalaryService { get; set; } = default!;
        [Parameter] public List<Company> Companies { get; set; } = new();
        /// <summary>
        /// Invoked by the header's back button; the parent decides what going back does.
        /// </summary>
        [Parameter] public EventCallback OnBack { get; set; }

        /// <summary>
        /// The period defaults to the current month and year when the component is created. After
        /// that only the filter controls change it, and each change clears loaded data.
        /// </summary>
        private int selectedMonth = DateTime.Today.Month;
        private int selectedYear = DateTime.Today.Year;

        /// <summary>
        /// Rows from the last load. LoadPayrolls replaces the whole list and ResetState clears it
        /// in place; the totals, the table and the print action all read from it.
        /// </summary>
        private List<MonthlyPayroll> activePayrolls = new();
        /// <summary>
        /// True once a load has been started for the current filters, even if it returned no rows.
        /// This separates the "choose a period" prompt from the "nothing found" message.
        /// </summary>
        private bool isCalculated = false;
        /// <summary>
        /// True for the duration of a fetch. It disables the period controls and the load button
        /// and swaps the button label for a spinner.
        /// </summary>
        private bool isLoading = false;

        // Динамічні показники
        private decimal AppliedPdfoRate => activePayrolls.FirstOrDefault(p => p.AppliedPdfoRate > 0)?.AppliedPdfoRate ?? 18.0m;
        /// <summary>
        /// Each rate comes from the first row whose stored rate is positive, so rows with a zero
        /// rate are skipped. With no such row the header falls back to 18 for the income tax and 5
        /// for this levy; for example, rows with rates 0 and 19.5 yield 19.5.
        /// </summary>
        private decimal AppliedVzRate => activePayrolls.FirstOrDefault(p => p.AppliedVzRate > 0)?.AppliedVzRate ?? 5.0m;

        // Підсумки
        private decimal TotalGross => activePayrolls.Sum(e => e.GrossSalary);
        /// <summary>
        /// Totals are recomputed on every access by summing the current list. They therefore stay
        /// in line with the rows after each load or reset and are zero for an empty list.
        /// </summary>
        private decimal TotalPit => activePayrolls.Sum(e => e.Pdfo);
        private decimal TotalMilitary => activePayrolls.Sum(e => e.Vz);
        private decimal TotalAdvance => activePayrolls.Sum(e => e.AdvanceAmount);
        private decimal TotalNet => activePayrolls.Sum(e => e.NetSalary);

        /// <summary>
        /// The layout is header, then filters, then a card whose content is chosen in order: no
        /// company, no load yet, empty result, table. hasData is computed once, so the print button
        /// and the count badge appear under exactly the same condition.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            bool hasData = isCalculated && activePayrolls.Any();

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "app-content-body");

            RenderHeader(builder, hasData);

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "p-3 d-flex flex-column gap-3 flex-grow-1 overflow-hidden");
            builder.AddAttribute(4, "style", "min-height: 0;");

            RenderFilters(builder, hasData);

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "page-table-card flex-grow-1 overflow-hidden");

            // A null id and an id of 0 both count as "no company" here, matching the early return
            // in LoadPayrolls.
            if ((CompanyContext.CurrentCompanyId ?? 0) == 0)
            {
                builder.AddMarkupContent(7, "<div class=\"page-state-container\"><i class=\"bi bi-building-exclamation empty-state-icon\"></i><h5 class=\"mt-3 fw-semibold text-main fs-6\">Підприємство не обрано</h5><p class=\"page-subtitle max-w-sm mx-auto\">Оберіть діюче підприємство у верхній панелі для роботи з відомістю.</p></div>");
            }
            else if (!isCalculated)
            {
                builder.AddMarkupContent(8, "<div class=\"page-state-container\"><i class=\"bi bi-file-earmark-spreadsheet empty-state-icon\"></i><h5 class=\"mt-3 fw-semibold text-main fs-6\">Оберіть період розрахунку</h5><p class=\"page-subtitle max-w-sm mx-auto\">Вкажіть місяць і рік та натисніть «Сформувати відомість».</p></div>");
            }
            else if (!activePayrolls.Any())
            {
                builder.AddMarkupContent(9, "<div class=\"page-state-container\"><i class=\"bi bi-calculator empty-state-icon\"></i><h5 class=\"mt-3 fw-semibold text-main fs-6\">Даних за обраний період не знайдено</h5><p class=\"page-subtitle max-w-sm mx-auto\">Спочатку сформуйте та збережіть зарплату у розділі «Розрахунок зарплати».</p></div>");
            }
            else
            {
                RenderTable(builder);
            }

            // These three closes end the card, the padded column and the outer body, in reverse
            // order of opening.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderHeader(RenderTreeBuilder builder, bool hasData)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page-toolbar-card border-0 border-bottom rounded-0 flex-shrink-0 px-3 py-2");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "page-top-bar w-100");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "page-title-group overflow-hidden");

            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", "btn btn-secondary d-flex align-items-center gap-2");
            // Re-wraps OnBack as a mouse-event callback so a click on the button invokes the
            // parent's handler.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
            builder.AddAttribute(10, "title", "Повернутися до меню");
            builder.AddMarkupContent(11, "<i class=\"bi bi-arrow-left\"></i>");
            builder.AddMarkupContent(12, "<span class=\"d-none d-sm-inline\">До меню</span>");
            builder.CloseElement();

            builder.AddMarkupContent(13, "<div class=\"vr mx-1\" style=\"color: var(--card-border);\"></div>");
            builder.AddMarkupContent(14, "<div class=\"page-icon-box\"><i class=\"bi bi-calculator fs-5\"></i></div>");
            builder.AddMarkupContent(15, "<div class=\"d-flex flex-column justify-content-center text-truncate\"><h3 class=\"page-title text-truncate\" style=\"font-size: 1.15rem;\">Розрахунково-платіжна відомість (Форма П-7)</h3><div class=\"page-subtitle text-truncate\">Деталізований звіт нарахувань, утримань, авансу та суми до видачі</div></div>");
            builder.CloseElement();

            // The print button exists only when loaded rows exist, so GeneratePdf normally runs
            // with a non-empty list.
            if (hasData)
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "d-flex align-items-center gap-2 flex-shrink-0");
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "type", "button");
                builder.AddAttribute(20, "class", "btn btn-primary px-3 d-inline-flex align-items-center gap-2");
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GeneratePdf));
                builder.AddMarkupContent(22, "<i class=\"bi bi-printer\"></i>");
                builder.AddMarkupContent(23, "<span>Друк Форми № П-7 (PDF)</span>");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderFilters(RenderTreeBuilder builder, bool hasData)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page-toolbar-card");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex align-items-center gap-2 flex-wrap");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "min-width: 170px;");
            builder.OpenElement(6, "select");
            builder.AddAttribute(7, "class", "form-select");
            // Disabled while loading so the period cannot change while a fetch for the old period
            // is still in flight.
            builder.AddAttribute(8, "disabled", isLoading);
            builder.AddAttribute(9, "value", BindConverter.FormatValue(selectedMonth));
            // The binder parses the selected option's value back to an int. Storing it and calling
            // ResetState means the user must load again for the new month.
            builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder<int>(this, value =>
            {
                selectedMonth = value;
                ResetState();
            }, selectedMonth));
            // Tells the renderer that this handler updates the element's value, so the DOM value
            // and the rendered attribute stay in step.
            builder.SetUpdatesAttributeName("value");
            // Options are numbered 1 to 12 with invariant-culture values, matching the int the
            // binder parses; GetMonthName supplies the labels.
            for (int month = 1; month <= 12; month++)
            {
                builder.OpenElement(11, "option");
                builder.AddAttribute(12, "value", month.ToString(CultureInfo.InvariantCulture));
                builder.AddContent(13, GetMonthName(month));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "style", "width: 110px;");
            builder.OpenElement(16, "input");
            builder.AddAttribute(17, "type", "number");
            builder.AddAttribute(18, "class", "form-control font-monospace text-center");
            builder.AddAttribute(19, "disabled", isLoading);
            // The year is formatted and parsed with the invariant culture, so the value
            // round-trips without culture-specific digit grouping.
            builder.AddAttribute(20, "value", BindConverter.FormatValue(selectedYear, CultureInfo.InvariantCulture));
            builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder<int>(this, value =>
            {
                selectedYear = value;
                ResetState();
            }, selectedYear, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(22, "<div class=\"vr mx-1 d-none d-md-block\" style=\"color: var(--card-border);\"></div>");

            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "btn btn-primary d-inline-flex align-items-center gap-2");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadPayrolls));
            // Only a null company id disables the button. An id of 0 leaves it enabled, and
            // LoadPayrolls then returns without doing anything.
            builder.AddAttribute(27, "disabled", CompanyContext.CurrentCompanyId == null || isLoading);
            if (isLoading)
            {
                builder.AddMarkupContent(28, "<span class=\"spinner-border spinner-border-sm\"></span>");
                builder.AddMarkupContent(29, "<span>Формування...</span>");
            }
            else
            {
                builder.AddMarkupContent(30, "<i class=\"bi bi-gear-fill\"></i>");
                builder.AddMarkupContent(31, "<span>Сформувати відомість</span>");
            }
            builder.CloseElement();
            builder.CloseElement();

            // The employee count badge appears only after a load that returned rows.
            if (hasData)
            {
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "badge-custom-pill badge-pill-primary");
                builder.AddContent(34, "Працівників: ");
                builder.AddContent(35, activePayrolls.Count);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Builds a caption bar with the period and total net pay, then one table row per payroll
        /// in list order. A footer of column totals follows, with cells in the same order and with
        /// matching colour styles.
        /// </summary>
        private void RenderTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "p-2.5 px-3 border-bottom d-flex justify-content-between align-items-center flex-wrap gap-2 flex-shrink-0");
            builder.AddAttribute(2, "style", "background-color: var(--table-header-bg); border-color: var(--card-border) !important;");
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "fw-semibold text-main");
            builder.AddAttribute(5, "style", "font-size: 0.9rem;");
            // The caption uses the month and year from the filters. They match the loaded data
            // because any filter change clears it.
            builder.AddContent(6, $"Відомість за {GetMonthName(selectedMonth)} {selectedYear} року");
            builder.CloseElement();
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "text-secondary small");
            builder.AddContent(9, "До виплати всього: ");
            builder.OpenElement(10, "strong");
            builder.AddAttribute(11, "class", "font-monospace fw-bold");
            builder.AddAttribute(12, "style", "color: var(--success, #81c995);");
            builder.AddContent(13, TotalNet.ToString("N2") + " ₴");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "table-scroll-area");
            builder.OpenElement(16, "table");
            builder.AddAttribute(17, "class", "custom-table text-nowrap");

            builder.OpenElement(18, "thead");
            builder.OpenElement(19, "tr");
            builder.AddMarkupContent(20,
                "<th style=\"width: 45px;\" class=\"text-center ps-3\">№</th>" +
                "<th style=\"min-width: 200px;\">Працівник</th>" +
                "<th style=\"min-width: 140px;\">Посада</th>" +
                "<th class=\"text-end\">Оклад за дні</th>" +
                "<th class=\"text-end\">Відпускні</th>" +
                "<th class=\"text-end\">Лікарняні</th>" +
                "<th class=\"text-end\" style=\"color: var(--primary-accent, #8ab4f8);\">Всього нараховано</th>");
            builder.OpenElement(21, "th");
            builder.AddAttribute(22, "class", "text-end");
            builder.AddAttribute(23, "style", "color: var(--danger, #f28b82);");
            // The rate is formatted with "0.##", so 18.0 shows as 18 and 19.50 as 19.5.
            builder.AddContent(24, $"ПДФО ({AppliedPdfoRate.ToString("0.##")}%)");
            builder.CloseElement();
            builder.OpenElement(25, "th");
            builder.AddAttribute(26, "class", "text-end");
            builder.AddAttribute(27, "style", "color: var(--warning, #fdd663);");
            builder.AddContent(28, $"ВЗ ({AppliedVzRate.ToString("0.##")}%)");
            builder.CloseElement();
            builder.AddMarkupContent(29,
                "<th class=\"text-end\" style=\"color: var(--danger, #f28b82);\">Аванс</th>" +
                "<th class=\"text-end pe-3\" style=\"color: var(--success, #81c995);\">ДО ВИПЛАТИ</th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(30, "tbody");
            // Row numbers start at 1 and follow the order of the list returned by the service.
            int rowNumber = 1;
            foreach (var payroll in activePayrolls)
            {
                // Every row reuses the same sequence numbers. With no key set, the diff matches
                // rows by position.
                builder.OpenElement(31, "tr");

                builder.OpenElement(32, "td");
                builder.AddAttribute(33, "class", "text-center text-muted font-monospace ps-3");
                builder.AddContent(34, rowNumber++);
                builder.CloseElement();

                builder.OpenElement(35, "td");
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "fw-semibold text-main");
                // A row without an employee shows a dash instead of a name.
                builder.AddContent(38, payroll.Employee?.FullName ?? "—");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(39, "td");
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "text-secondary small");
                builder.AddContent(42, payroll.Employee?.Position ?? "—");
                builder.CloseElement();
                builder.CloseElement();

                AddAmountCell(builder, "text-end font-monospace text-main", null, payroll.SalaryForWorkedDays);
                AddAmountCell(builder, "text-end font-monospace text-secondary", null, payroll.VacationPay);
                // Sick pay is shown as one column holding the employer part plus SickPayPfu. For
                // example, 1200.00 and 800.00 display as a single 2000.00, grouped per culture.
                AddAmountCell(builder, "text-end font-monospace text-secondary", null, payroll.SickPayEmployer + payroll.SickPayPfu);
                AddAmountCell(builder, "text-end font-monospace fw-semibold", "color: var(--primary-accent, #8ab4f8);", payroll.GrossSalary);
                AddAmountCell(builder, "text-end font-monospace", "color: var(--danger, #f28b82);", payroll.Pdfo);
                AddAmountCell(builder, "text-end font-monospace", "color: var(--warning, #fdd663);", payroll.Vz);
                AddAmountCell(builder, "text-end font-monospace", "color: var(--danger, #f28b82);", payroll.AdvanceAmount);
                AddAmountCell(builder, "text-end font-monospace fw-bold pe-3", "color: var(--success, #81c995); font-size: 0.9rem;", payroll.NetSalary);

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(43, "tfoot");
            builder.AddAttribute(44, "class", "border-top");
            builder.AddAttribute(45, "style", "background-color: var(--table-header-bg); font-weight: 700;");
            builder.OpenElement(46, "tr");
            // colspan 3 spans the number, name and position columns, so the eight totals line up
            // under the eight amount columns.
            builder.AddMarkupContent(47, "<td colspan=\"3\" class=\"text-end ps-3 text-secondary text-uppercase\" style=\"font-size: 0.76rem; letter-spacing: 0.5px;\">ВСЬОГО:</td>");
            AddAmountCell(builder, "text-end font-monospace text-main", null, activePayrolls.Sum(p => p.SalaryForWorkedDays));
            AddAmountCell(builder, "text-end font-monospace text-secondary", null, activePayrolls.Sum(p => p.VacationPay));
            // Sums the same combined sick pay as the rows, so this footer cell equals the sum of
            // the cells shown above it.
            AddAmountCell(builder, "text-end font-monospace text-secondary", null, activePayrolls.Sum(p => p.SickPayEmployer + p.SickPayPfu));
            AddAmountCell(builder, "text-end font-monospace", "color: var(--primary-accent, #8ab4f8);", TotalGross);
            AddAmountCell(builder, "text-end font-monospace", "color: var(--danger, #f28b82);", TotalPit);
            AddAmountCell(builder, "text-end font-monospace", "color: var(--warning, #fdd663);", TotalMilitary);
            AddAmountCell(builder, "text-end font-monospace", "color: var(--danger, #f28b82);", TotalAdvance);
            AddAmountCell(builder, "text-end font-monospace fw-bold pe-3", "color: var(--success, #81c995); font-size: 0.95rem;", TotalNet);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Used by both rows and footer, and the style attribute is left out when null. N2 gives
        /// two decimals with the current culture's separators, so 1234.5 appears as 1,234.50 under
        /// an English culture.
        /// </summary>
        private static void AddAmountCell(RenderTreeBuilder builder, string cssClass, string? style, decimal amount)
        {
            builder.OpenElement(0, "td");
            builder.AddAttribute(1, "class", cssClass);
            if (style != null)
            {
                builder.AddAttribute(2, "style", style);
            }
            builder.AddContent(3, amount.ToString("N2"));
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            // Dispose removes this same handler.
            CompanyContext.OnCompanyChanged += HandleGlobalCompanyChanged;
        }

        /// <summary>
        /// The re-render is scheduled through InvokeAsync so it runs on the renderer's context
        /// whichever thread raises the event. ResetState runs first, so the new render shows the
        /// period prompt for the new company.
        /// </summary>
        private void HandleGlobalCompanyChanged()
        {
            ResetState();
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Clears the list in place and drops the loaded flag. The next render then shows the
        /// period prompt and hides the print button and count badge.
        /// </summary>
        private void ResetState()
        {
            activePayrolls.Clear();
            isCalculated = false;
        }

        private async Task LoadPayrolls()
        {
            // The company id is read at click time; a null or 0 id returns before any state
            // changes.
            int companyId = CompanyContext.CurrentCompanyId ?? 0;
            if (companyId == 0) return;

            // Set before the await, so the render that happens at the first await shows the
            // spinner and disabled controls.
            isLoading = true;
            try
            {
                // Set before the fetch, so an empty result leads to the "no data found" message
                // rather than the period prompt.
                isCalculated = true;
                // The returned list replaces the field, so later ResetState calls clear this new
                // list.
                activePayrolls = await SalaryService.GetPayrollsWithDetailsAsync(companyId, selectedYear, selectedMonth);

                if (activePayrolls.Any())
                {
                    Toast.ShowSuccess($"Форма П-7 сформована ({activePayrolls.Count} працівників).", "Успішно");
                }
                else
                {
                    Toast.ShowWarning("Даних за цей місяць не знайдено.", "Увага");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the fetch becomes an error toast with its message instead of
                // escaping the click handler.
                Toast.ShowError("Помилка завантаження: " + ex.Message, "Помилка");
            }
            finally
            {
                // Cleared in finally, so the controls re-enable after success and failure alike.
                // The component re-renders once the handler's task completes.
                isLoading = false;
            }
        }

        /// <summary>
        /// Returns Ukrainian month names for 1 to 12 and an empty string for any other value.
        /// </summary>
        private string GetMonthName(int month)
        {
            return month switch
            {
                1 => "Січень", 2 => "Лютий", 3 => "Березень", 4 => "Квітень", 5 => "Травень", 6 => "Червень",
                7 => "Липень", 8 => "Серпень", 9 => "Вересень", 10 => "Жовтень", 11 => "Листопад", 12 => "Грудень",
                _ => ""
            };
        }

        /// <summary>
        /// Builds the PDF from the rows, company and period currently shown, then hands the bytes
        /// to the file launcher with the form's title.
        /// </summary>
        private async Task GeneratePdf()
        {
            try
            {
                // Does nothing when there are no rows to print.
                if (!activePayrolls.Any()) return;
                var company = CompanyContext.CurrentCompany;
                // The template needs the full company object, not just its id, so a missing
                // CurrentCompany ends here with an error toast asking for a reload.
                if (company == null) { Toast.ShowError("Дані підприємства не знайдено. Перезавантажте сторінку.", "Помилка"); return; }

                // The info toast is raised before the template call, which runs synchronously
                // within this handler.
                Toast.ShowInfo("Формування звіту Форми № П-7...", "Інформація");
                var pdfBytes = ElbeDor.Services.PdfTemplates.FormP7PdfTemplate.GeneratePdf(
                    company, activePayrolls, selectedMonth, selectedYear);
                await ElbeDor.Services.Export.FileLauncherService.OpenAsync(pdfBytes, "Форма П-7");
            }
            catch (Exception ex) { Toast.ShowError("Помилка друку: " + ex.Message, "Помилка"); }
        }

        /// <summary>
        /// Detaches the handler so the context service no longer calls into this component after it
        /// is removed.
        /// </summary>
        public void Dispose()
        {
            CompanyContext.OnCompanyChanged -= HandleGlobalCompanyChanged;
        }
    }
}
