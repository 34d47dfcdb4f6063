/*
 * A Blazor page that lists the current company's employees and lets the user pick some of them and
 * a submission date. It then asks the XML service to write a notification file for the chosen
 * employees. On start it subscribes to company-change events and loads employees, and every reload
 * clears the selection. The table component reports selection changes back through a callback that
 * replaces the selected set. Rendering uses the loading flag, the company id and the employee list
 * to pick one of four states, and Dispose removes the event subscription.
 */
using System.Globalization;
using ElbeDor.Components.Features.HrReports;
using ElbeDor.Domain;
using ElbeDor.Services;
using ElbeDor.Services.XmlTemplates;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElbeDor.Components.Pages;

[Route("/hr-xml-reports")]
public class HrReportsPage : ComponentBase, IDisposable
{
    [Inject] private ToastService Toast { get; set; } = default!;

    [Inject] private DpsNotificationXmlService XmlService { get; set; } = default!;

    [Inject] private CompanyContextService CompanyContext { get; set; } = default!;

    [Inject] private EmployeeService EmployeeService { get; set; } = default!;

    /// <summary>
    /// Replaced as a whole on each load and never edited in place. An empty list means no company,
    /// no employees, or a failed load.
    /// </summary>
    private List<Employee> employeesList = new();
    /// <summary>
    /// Ids chosen in the table. The table's callback replaces this set, and LoadEmployees clears
    /// it.
    /// </summary>
    private HashSet<int> selectedEmployeeIds = new();

    /// <summary>
    /// Defaults to today. It is bound to the date input through the yyyy-MM-dd invariant format and
    /// passed unchanged to the XML service.
    /// </summary>
    private DateTime reportDate = DateTime.Today;
    /// <summary>
    /// Starts true so the first render shows the spinner while OnInitializedAsync is still waiting
    /// on the employee load.
    /// </summary>
    private bool isLoading = true;

    // === РОЗМІТКА ===
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            titleBuilder.AddMarkupContent(2, "Кадрова звітність ДПС (XML)")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-container");

        // Верхня панель
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-top-bar");
        builder.AddMarkupContent(8, "<div class=\"page-title-group\"><div class=\"page-icon-box\"><i class=\"bi bi-file-earmark-code-fill fs-5\"></i></div>\r\n            <div><h3 class=\"page-title\">Кадрова звітність ДПС (XML)</h3>\r\n                <p class=\"page-subtitle\">\r\n                    Формування та експорт повідомлень про прийняття працівників (Форма F/J3001005)\r\n                </p></div></div>\r\n\r\n        ");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn btn-primary d-inline-flex align-items-center gap-2");
        // Enabled only when at least one id is selected, no load is running and a company is set.
        // For example, 3 selected ids with a company and no load give an active button labelled
        // with 3.
        builder.AddAttribute(11, "disabled", !selectedEmployeeIds.Any() || isLoading || !CompanyContext.CurrentCompanyId.HasValue);
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateXml));
        builder.AddMarkupContent(13, "<i class=\"bi bi-file-earmark-arrow-down\"></i>\r\n            ");
        builder.OpenElement(14, "span");
        builder.AddMarkupContent(15, "Згенерувати XML (");
        builder.AddContent(16, selectedEmployeeIds.Count);
        builder.AddContent(17, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n\r\n    \r\n    ");

        // Інформаційна картка та панель інструментів
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "d-flex flex-column gap-2 flex-shrink-0");
        builder.OpenComponent<HrXmlInfoCard>(21);
        builder.CloseComponent();
        builder.AddMarkupContent(22, "\r\n\r\n        \r\n        ");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "page-toolbar-card");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "d-flex align-items-center gap-2");
        builder.AddAttribute(27, "style", "max-width: 320px;");
        builder.AddMarkupContent(28, "<label class=\"form-label mb-0 text-muted small text-nowrap\"><i class=\"bi bi-calendar-event me-1\"></i>Дата подання:\r\n                </label>\r\n                ");
        builder.OpenElement(29, "input");
        builder.AddAttribute(30, "type", "date");
        builder.AddAttribute(31, "class", "form-control form-control-sm font-monospace");
        builder.AddAttribute(32, "disabled", !CompanyContext.CurrentCompanyId.HasValue || isLoading);
        // Formatting here and parsing in the binder below use the same format and culture, so a
        // date written out as 2024-03-05 parses back to the same value.
        builder.AddAttribute(33, "value", BindConverter.FormatValue(reportDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => reportDate = value, reportDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Marks value as the attribute the onchange binder updates, so the renderer keeps the
        // input's value in step with reportDate.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(35, "\r\n\r\n            ");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "d-flex align-items-center gap-2");
        builder.AddMarkupContent(38, "<span class=\"text-muted small\">Обрано для включення:</span>\r\n                ");
        builder.OpenElement(39, "span");
        // The primary style is added only while the selection is non-empty.
        builder.AddAttribute(40, "class", $"badge-custom-pill {(selectedEmployeeIds.Any() ? "badge-pill-primary" : "")} font-monospace");
        builder.AddContent(41, selectedEmployeeIds.Count);
        builder.AddMarkupContent(42, " працівн.\r\n                ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n\r\n    \r\n    ");

        // Таблиця працівників
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "page-table-card");
        var companyId = CompanyContext.CurrentCompanyId;
        // Order of checks matters: loading wins over everything, then a missing company, then an
        // empty list. A company id of 0 counts as no company, the same way LoadEmployees treats
        // it.
        if (isLoading)
        {
            builder.AddMarkupContent(46, "<div class=\"page-state-container\"><div class=\"spinner-border text-primary mb-3\" style=\"width: 2.2rem; height: 2.2rem;\" role=\"status\"></div>\r\n                <div class=\"text-muted fw-medium small\">Завантаження співробітників для кадрової звітності...</div></div>");
        }
        else if (companyId is null or 0)
        {
            builder.AddMarkupContent(47, "<div class=\"page-state-container\"><i class=\"bi bi-building-exclamation empty-state-icon\"></i>\r\n                <h5 class=\"mt-3 fw-semibold text-main fs-6\">Підприємство не обрано</h5>\r\n                <p class=\"page-subtitle max-w-sm mx-auto\">\r\n                    Оберіть діюче підприємство у верхній панелі для формування кадрових повідомлень до ДПС.\r\n                </p></div>");
        }
        else if (!employeesList.Any())
        {
            builder.AddMarkupContent(48, "<div class=\"page-state-container\"><i class=\"bi bi-people empty-state-icon\"></i>\r\n                <h5 class=\"mt-3 fw-semibold text-main fs-6\">Працівників не знайдено</h5>\r\n                <p class=\"page-subtitle max-w-sm mx-auto\">\r\n                    У поточному підприємстві ще немає оформлених працівників для включення у звітність.\r\n                </p></div>");
        }
        else
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "table-scroll-area");
            builder.OpenComponent<HrEmployeeSelectTable>(51);
            // The table gets the current list and selection instances; any new selection comes
            // back through OnSelectionChanged.
            builder.AddComponentParameter(52, "Employees", employeesList);
            builder.AddComponentParameter(53, "SelectedEmployeeIds", selectedEmployeeIds);
            builder.AddComponentParameter(54, "OnSelectionChanged", EventCallback.Factory.Create<HashSet<int>>(this, HandleSelectionChanged));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    // === LIFECYCLE ===
    protected override async Task OnInitializedAsync()
    {
        // The handler stays attached until Dispose removes it, so every company switch reloads the
        // list.
        CompanyContext.OnCompanyChanged += HandleGlobalCompanyChanged;
        await LoadEmployees();
    }

    private async void HandleGlobalCompanyChanged()
    {
        // The event can be raised outside the renderer's context. InvokeAsync runs the reload
        // there, and StateHasChanged is needed because an event-handler call does not trigger a
        // re-render by itself.
        await InvokeAsync(async () =>
        {
            await LoadEmployees();
            StateHasChanged();
        });
    }

    private async Task LoadEmployees()
    {
        // Clearing first keeps ids from a previous company out of the next XML generation.
        selectedEmployeeIds.Clear();

        var companyId = CompanyContext.CurrentCompanyId ?? 0;
        // No company: the list is emptied and loading ends without calling the employee service.
        if (companyId == 0)
        {
            employeesList.Clear();
            isLoading = false;
            return;
        }

        // While the service call is pending, the button and date input stay disabled and the table
        // area shows the spinner.
        isLoading = true;
        try
        {
            var list = await EmployeeService.GetEmployeesByCompanyAsync(companyId);
            // A null result is stored as an empty list, so the page shows the no-employees state.
            employeesList = list ?? new();
        }
        catch (Exception ex)
        {
            // On failure the list is emptied and the error shown as a toast. The finally block
            // resets isLoading on both paths.
            employeesList = new();
            Toast.ShowError($"Помилка завантаження працівників: {ex.Message}", "Помилка");
        }
        finally
        {
            isLoading = false;
        }
    }

    private void HandleSelectionChanged(HashSet<int> ids)
    {
        // Stores the table's set as-is. The EventCallback targets this component, so a re-render
        // follows.
        selectedEmployeeIds = ids;
    }

    // === ГЕНЕРАЦІЯ XML ===
    private void GenerateXml()
    {
        var company = CompanyContext.CurrentCompany;
        // Only ids present in the current list count. With employees 1, 2 and 3 and a selection of
        // {2, 5}, only employee 2 goes into the report.
        var selectedEmployees = employeesList.Where(e => selectedEmployeeIds.Contains(e.Id)).ToList();

        // A missing company also ends here, with the same warning about selecting employees.
        if (company == null || !selectedEmployees.Any())
        {
            Toast.ShowWarning("Оберіть хоча б одного працівника для включення у звіт.", "Увага");
            return;
        }

        try
        {
            // The service returns a file path. A null or empty path is treated as failure, and
            // only the file name part is shown to the user.
            var filePath = XmlService.GenerateNotificationXml(company, selectedEmployees, reportDate);

            if (!string.IsNullOrEmpty(filePath))
            {
                var fileName = Path.GetFileName(filePath);
                Toast.ShowSuccess($"XML-файл успішно створено ({selectedEmployees.Count} працівн.): {fileName}", "Успішно");
            }
            else
            {
                Toast.ShowError("Не вдалося сформувати XML-файл.", "Помилка");
            }
        }
        catch (Exception ex)
        {
            // Any exception from generation becomes an error toast with its message instead of
            // reaching the renderer.
            Toast.ShowError($"Помилка генерації XML для ДПС: {ex.Message}", "Помилка");
        }
    }

    public void Dispose()
    {
        // Without this, the company context would keep calling the handler of a page that is
        // already gone.
        CompanyContext.OnCompanyChanged -= HandleGlobalCompanyChanged;
    }
}
