/*
 * Renders the vacations and sick-leave page for the company currently chosen in the shared company
 * context. On start it subscribes to that context's change event and loads the company's employees
 * through the employee service. Each later company change reloads the employees and re-renders the
 * page. While loading, the page shows a spinner and disables both tab buttons. With no company
 * chosen, it shows a prompt instead. Otherwise it passes the company id and employee list to the
 * active tab component, and Dispose removes the subscription.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Domain;
using ElbeDor.Services;
using ElbeDor.Components.Features.VacationsSickLeaves;

namespace ElbeDor.Components.Pages;

[Route("/vacations-sickleaves")]
public class VacationsSickLeavesPage : ComponentBase, IDisposable
{
    [Inject]
    private ToastService Toast { get; set; }

    [Inject]
    private CompanyContextService CompanyContext { get; set; }

    [Inject]
    private EmployeeService EmployeeService { get; set; }

    /// <summary>
    /// Внутрішня змінна для зберігання активної вкладки. 
    /// Значення за замовчуванням: перша вкладка "Відпустки".
    /// </summary>
    private ElbeDor.Domain.Enums.VacationsSickLeavesTab activeTab = ElbeDor.Domain.Enums.VacationsSickLeavesTab.Vacations;

    /// <summary>
    /// Starts true so the first render, which runs before the employee load finishes, shows the
    /// spinner and keeps both tab buttons disabled.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Passed to the active tab component as its Employees parameter; a successful or failed load
    /// replaces it with a new list, while the no-company case clears it in place.
    /// </summary>
    private List<Employee> employeesList = new List<Employee>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Computed once per render and reused for the header icon, the first button's active class
        // and the choice of tab component.
        bool vacationsActive = activeTab == ElbeDor.Domain.Enums.VacationsSickLeavesTab.Vacations;

        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Відпустки та лікарняні")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-container d-flex flex-column h-100 min-h-0 overflow-hidden");
        builder.AddAttribute(6, "style", "gap: 12px;");

        // Верхня панель із заголовком та перемикачем вкладок
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "page-top-bar flex-shrink-0 m-0");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "page-title-group overflow-hidden");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "page-icon-box");
        builder.OpenElement(13, "i");
        builder.AddAttribute(14, "class", "bi " + (vacationsActive ? "bi-calendar2-week-fill" : "bi-clipboard2-pulse-fill") + " fs-5");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n            ");
        builder.AddMarkupContent(16, "<div class=\"d-flex flex-column justify-content-center text-truncate\"><h3 class=\"page-title text-truncate\" style=\"font-size: 1.15rem;\">Відпустки та Лікарняні</h3>\r\n                <p class=\"page-subtitle text-truncate\">\r\n                    Графік і накази на відпустки, заяви-розрахунки та е-лікарняні ПФУ\r\n                </p></div>");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n\r\n        \r\n        ");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "segmented-control flex-shrink-0");

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", "segment-btn " + (vacationsActive ? "active" : ""));
        // The callback is bound to this component, so the page re-renders after SetTab runs
        // without an explicit StateHasChanged.
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTab(ElbeDor.Domain.Enums.VacationsSickLeavesTab.Vacations)));
        builder.AddAttribute(24, "disabled", isLoading);
        builder.AddMarkupContent(25, "<i class=\"bi bi-calendar-check me-1.5\"></i>\r\n                ");
        builder.AddMarkupContent(26, "<span>Відпустки</span>");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n            ");

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "class", "segment-btn " + (activeTab == ElbeDor.Domain.Enums.VacationsSickLeavesTab.SickLeaves ? "active" : ""));
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTab(ElbeDor.Domain.Enums.VacationsSickLeavesTab.SickLeaves)));
        builder.AddAttribute(32, "disabled", isLoading);
        builder.AddMarkupContent(33, "<i class=\"bi bi-clipboard2-pulse me-1.5\"></i>\r\n                ");
        builder.AddMarkupContent(34, "<span>е-Лікарняні (ПФУ)</span>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // The states are checked in order, so the spinner shows even when no company is chosen;
        // both null and 0 count as no company, matching LoadEmployees.
        if (isLoading)
        {
            builder.AddMarkupContent(35, "<div class=\"page-table-card flex-grow-1 m-0\"><div class=\"page-state-container\"><div class=\"spinner-border text-primary mb-3\" style=\"width: 2.2rem; height: 2.2rem;\" role=\"status\"></div>\r\n                <div class=\"text-muted fw-medium small\">Завантаження кадрових даних підприємства...</div></div></div>");
        }
        else if (CompanyContext.CurrentCompanyId is null or 0)
        {
            builder.AddMarkupContent(36, "<div class=\"page-table-card flex-grow-1 m-0\"><div class=\"page-state-container\"><i class=\"bi bi-building-exclamation empty-state-icon\"></i>\r\n                <h5 class=\"mt-3 fw-semibold text-main fs-6\">Підприємство не обрано</h5>\r\n                <p class=\"page-subtitle max-w-sm mx-auto\">\r\n                    Оберіть діюче підприємство у верхній панелі для роботи з графіком відпусток та е-лікарняними.\r\n                </p></div></div>");
        }
        else
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "flex-grow-1 overflow-hidden d-flex flex-column min-h-0");
            if (vacationsActive)
            {
                builder.OpenComponent<VacationsTab>(39);
                // Value cannot fail here because the branch above already excluded null.
                builder.AddComponentParameter(40, "CompanyId", CompanyContext.CurrentCompanyId.Value);
                builder.AddComponentParameter(41, "Employees", employeesList);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<SickLeavesTab>(42);
                builder.AddComponentParameter(43, "CompanyId", CompanyContext.CurrentCompanyId.Value);
                builder.AddComponentParameter(44, "Employees", employeesList);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Підписуємося на сповіщення про зміну обраного підприємства
        CompanyContext.OnCompanyChanged += HandleGlobalCompanyChanged;

        // Первинне завантаження працівників поточного обраного підприємства
        await LoadEmployees();
    }

    /// <summary>
    /// Declared async void because it is an event handler; InvokeAsync runs the reload and
    /// StateHasChanged on the component's dispatcher, and StateHasChanged is needed because no UI
    /// event started this change.
    /// </summary>
    private async void HandleGlobalCompanyChanged()
    {
        await InvokeAsync(async () =>
        {
            await LoadEmployees();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Встановлює активну вкладку.
    /// </summary>
    private void SetTab(ElbeDor.Domain.Enums.VacationsSickLeavesTab tab)
    {
        activeTab = tab;
    }

    /// <summary>
    /// Асинхронно завантажує список працівників поточного обраного підприємства.
    /// </summary>
    private async Task LoadEmployees()
    {
        // A null company id is folded to 0, so both mean no company: the list is cleared, loading
        // ends and the service is never called.
        var currentCompanyId = CompanyContext.CurrentCompanyId ?? 0;
        if (currentCompanyId == 0)
        {
            employeesList.Clear();
            isLoading = false;
            return;
        }

        isLoading = true;
        try
        {
            var dbEmployees = await EmployeeService.GetEmployeesByCompanyAsync(currentCompanyId);
            // Example: for company id 5 the service is asked for company 5's employees, and a null
            // result becomes an empty list so the tab components never receive null.
            employeesList = dbEmployees ?? new List<Employee>();
        }
        catch (Exception ex)
        {
            // On any failure the tabs get an empty list and the exception message appears in an
            // error toast; the exception is not rethrown.
            employeesList = new List<Employee>();
            Toast.ShowError($"Помилка завантаження працівників: {ex.Message}", "Помилка");
        }
        finally
        {
            // Runs on success and failure alike, so the loading state always ends once the load
            // finishes; the caller decides when to re-render.
            isLoading = false;
        }
    }

    public void Dispose()
    {
        // Removes the handler so the company context stops calling into this page and no longer
        // references it after disposal.
        CompanyContext.OnCompanyChanged -= HandleGlobalCompanyChanged;
    }
}
