/*
 * Builds an employee's personal-details form tab as a hand-written Blazor render tree. The parent
 * owns every value. Each field displays its parameter and reports edits through the matching
 * *Changed callback, so what is shown changes only when the parent re-renders with new parameters.
 * The company selector is the exception: it appears only when SelectedCompanyId is 0 and writes
 * directly into Employee.CompanyId. Tax-ID lookup is delegated to the parent through OnTaxIdBlur.
 * Birth date and gender go through handlers that parse the browser's string values before raising
 * their callbacks.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElbeDor.Components.Features.Employees;

/// <summary>
/// Has no state of its own beyond parameters, so every re-render reflects exactly what the parent
/// last passed in.
/// </summary>
public class EmployeePersonalTab : ComponentBase
{
    /// <summary>
    /// Zero means no company was preselected, and it is the only value that makes the enrolment
    /// selector render.
    /// </summary>
    [Parameter] public int SelectedCompanyId { get; set; }

    /// <summary>
    /// Only CompanyId is read or written here; the selector's binder assigns it on this instance
    /// without going through a callback.
    /// </summary>
    [Parameter] public Employee Employee { get; set; } = new();
    /// <summary>
    /// Each entry becomes one option after the placeholder; an empty list leaves only the
    /// placeholder with value 0.
    /// </summary>
    [Parameter] public List<Company> Companies { get; set; } = new();

    /// <summary>
    /// The name callbacks receive the raw input text on every keystroke; the value can be null when
    /// the event carries no value.
    /// </summary>
    [Parameter] public EventCallback<string> LastNameChanged { get; set; }
    [Parameter] public EventCallback<string> FirstNameChanged { get; set; }
    [Parameter] public EventCallback<string> PatronymicChanged { get; set; }

    /// <summary>
    /// These are displayed but never assigned by this component, so typed text persists across
    /// renders only if the parent feeds it back.
    /// </summary>
    [Parameter] public string LastName { get; set; } = "";
    [Parameter] public string FirstName { get; set; } = "";
    [Parameter] public string Patronymic { get; set; } = "";

    /// <summary>
    /// Length is capped at 10 only by the input's maxlength attribute; nothing here checks that the
    /// characters are digits.
    /// </summary>
    [Parameter] public string TaxId { get; set; } = "";
    [Parameter] public EventCallback<string> TaxIdChanged { get; set; }

    /// <summary>
    /// Null renders an empty date input because the conditional format yields no value.
    /// </summary>
    [Parameter] public DateTime? BirthDate { get; set; }
    [Parameter] public EventCallback<DateTime?> BirthDateChanged { get; set; }

    [Parameter] public Gender Gender { get; set; } = Gender.Male;
    [Parameter] public EventCallback<Gender> GenderChanged { get; set; }

    [Parameter] public string Citizenship { get; set; } = "Україна";
    [Parameter] public EventCallback<string> CitizenshipChanged { get; set; }

    /// <summary>
    /// Raised both when the tax-ID input loses focus and when the search button is clicked, so the
    /// parent may receive it twice for one lookup; event arguments are discarded.
    /// </summary>
    [Parameter] public EventCallback OnTaxIdBlur { get; set; }

    /// <summary>
    /// Sequence numbers are tied to source position rather than to runtime order, so the loop
    /// reuses 15–18 for every company. Each element's attributes are added before its children, as
    /// the builder requires.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "py-2");
        builder.AddMarkupContent(2, "<div class=\"d-flex align-items-center gap-2 mb-3\"><i class=\"bi bi-info-circle fs-5\" style=\"color: var(--primary-accent, #4285f4);\"></i>\r\n        <h6 class=\"m-0 fw-semibold\" style=\"color: var(--text-main);\">\r\n            Загальна інформація\r\n        </h6></div>");

        // Because this test reads the parameter rather than Employee.CompanyId, picking a company
        // does not hide the selector.
        if (SelectedCompanyId == 0)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "row g-3 mb-3");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "col-12");
            builder.AddMarkupContent(7, "<label class=\"form-label\">\r\n                    Підприємство для зарахування <span class=\"text-danger\">*</span></label>\r\n                ");
            builder.OpenElement(8, "select");
            builder.AddAttribute(9, "class", "form-select");
            // BindConverter formats the int the same way the binder later parses it, so the
            // current company's option stays selected.
            builder.AddAttribute(10, "value", BindConverter.FormatValue(Employee.CompanyId));
            // The binder converts the chosen option's string to int and assigns it; choosing the
            // placeholder sets CompanyId back to 0.
            builder.AddAttribute(11, "onchange",
                EventCallback.Factory.CreateBinder<int>(this, value => Employee.CompanyId = value, Employee.CompanyId));
            // Marks "value" as updated by the onchange event, so the renderer's diff treats the
            // browser's new selection as current.
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(12, "option");
            builder.AddAttribute(13, "value", "0");
            builder.AddMarkupContent(14, "-- Оберіть підприємство --");
            builder.CloseElement();
            foreach (var company in Companies)
            {
                builder.OpenElement(15, "option");
                builder.AddAttribute(16, "value", company.Id);
                builder.AddMarkupContent(17, "🏢 ");
                builder.AddContent(18, company.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "row g-3 mb-3");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "col-md-6");
        builder.AddMarkupContent(23, "<label class=\"form-label\">\r\n                РНОКПП (ІПН працівника) — 10 цифр <span class=\"text-danger\">*</span></label>\r\n            ");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "input-group");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "maxlength", "10");
        builder.AddAttribute(28, "class", "form-control font-monospace");
        builder.AddAttribute(29, "placeholder", "Введіть 10 цифр ІПН");
        builder.AddAttribute(30, "value", TaxId);
        // oninput fires per keystroke rather than on commit, so the parent sees every intermediate
        // value of the tax ID.
        builder.AddAttribute(31, "oninput",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => TaxIdChanged.InvokeAsync(e.Value?.ToString())));
        // Wrapping the parameterless callback lets it serve as a focus handler; the FocusEventArgs
        // are ignored.
        builder.AddAttribute(32, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnTaxIdBlur));
        builder.CloseElement();
        builder.AddMarkupContent(33, "\r\n                ");
        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "class", "btn btn-primary d-inline-flex align-items-center gap-1.5 px-3");
        builder.AddAttribute(36, "type", "button");
        // type="button" keeps a click from submitting any enclosing form, so it only triggers the
        // lookup.
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnTaxIdBlur));
        builder.AddAttribute(38, "title", "Знайти людину за ІПН та підставити дані");
        builder.AddMarkupContent(39, "<i class=\"bi bi-search\"></i>\r\n                    ");
        builder.AddMarkupContent(40, "<span>Знайти</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(41, "\r\n            ");
        builder.AddMarkupContent(42, "<div class=\"page-subtitle mt-1\" style=\"font-size: 0.76rem;\">Введіть ІПН та натисніть «Знайти» для автозаповнення з бази</div>");
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n\r\n        ");

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "col-md-6");
        builder.AddMarkupContent(46, "<label class=\"form-label\">\r\n                Дата народження працівника\r\n            </label>\r\n            ");
        builder.OpenElement(47, "input");
        builder.AddAttribute(48, "type", "date");
        builder.AddAttribute(49, "class", "form-control font-monospace");
        // Date inputs accept only ISO form, e.g. 5 March 1990 renders as "1990-03-05".
        builder.AddAttribute(50, "value", BirthDate?.ToString("yyyy-MM-dd"));
        // Uses change rather than input, so the callback fires once a full date is picked or the
        // field is cleared.
        builder.AddAttribute(51, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnBirthDateChange));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(52, "\r\n\r\n    ");

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "row g-3 mb-3");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "col-md-4");
        builder.AddMarkupContent(57, "<label class=\"form-label\">\r\n                Прізвище працівника <span class=\"text-danger\">*</span></label>\r\n            ");
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "class", "form-control");
        builder.AddAttribute(60, "placeholder", "Шевченко");
        builder.AddAttribute(61, "value", LastName);
        builder.AddAttribute(62, "oninput",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => LastNameChanged.InvokeAsync(e.Value?.ToString())));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(63, "\r\n        ");

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "col-md-4");
        builder.AddMarkupContent(66, "<label class=\"form-label\">\r\n                Ім'я <span class=\"text-danger\">*</span></label>\r\n            ");
        builder.OpenElement(67, "input");
        builder.AddAttribute(68, "class", "form-control");
        builder.AddAttribute(69, "placeholder", "Тарас");
        builder.AddAttribute(70, "value", FirstName);
        builder.AddAttribute(71, "oninput",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => FirstNameChanged.InvokeAsync(e.Value?.ToString())));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(72, "\r\n        ");

        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "col-md-4");
        builder.AddMarkupContent(75, "<label class=\"form-label\">\r\n                По батькові\r\n            </label>\r\n            ");
        builder.OpenElement(76, "input");
        builder.AddAttribute(77, "class", "form-control");
        builder.AddAttribute(78, "placeholder", "Григорович");
        builder.AddAttribute(79, "value", Patronymic);
        builder.AddAttribute(80, "oninput",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => PatronymicChanged.InvokeAsync(e.Value?.ToString())));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(81, "\r\n\r\n    ");

        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "row g-3 mb-3");

        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "col-md-6");
        builder.AddMarkupContent(86, "<label class=\"form-label\">\r\n                Стать\r\n            </label>\r\n            ");
        builder.OpenElement(87, "select");
        builder.AddAttribute(88, "class", "form-select");
        // Options carry the enum values themselves, and OnGenderChange parses the submitted text
        // back with Enum.TryParse, so the rendered option values and that parse must agree.
        builder.AddAttribute(89, "value", (object)Gender);
        builder.AddAttribute(90, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnGenderChange));
        builder.OpenElement(91, "option");
        builder.AddAttribute(92, "value", (object)Gender.Male);
        builder.AddMarkupContent(93, "чоловіча");
        builder.CloseElement();
        builder.AddMarkupContent(94, "\r\n                ");
        builder.OpenElement(95, "option");
        builder.AddAttribute(96, "value", (object)Gender.Female);
        builder.AddMarkupContent(97, "жіноча");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(98, "\r\n        ");

        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "col-md-6");
        builder.AddMarkupContent(101, "<label class=\"form-label\">\r\n                Громадянство\r\n            </label>\r\n            ");
        builder.OpenElement(102, "input");
        builder.AddAttribute(103, "class", "form-control");
        builder.AddAttribute(104, "placeholder", "Україна");
        builder.AddAttribute(105, "value", Citizenship);
        builder.AddAttribute(106, "oninput",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => CitizenshipChanged.InvokeAsync(e.Value?.ToString())));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Closes the outer py-2 container opened at the top.
        builder.CloseElement();
    }

    /// <summary>
    /// Parses the browser string with DateTime.TryParse, e.g. "1990-03-05" becomes that date at
    /// midnight. A cleared field sends an empty string, which fails to parse and reports null, so
    /// clearing the input clears the parent's date.
    /// </summary>
    private async Task OnBirthDateChange(ChangeEventArgs e)
    {
        if (DateTime.TryParse(e.Value?.ToString(), out var date))
            await BirthDateChanged.InvokeAsync(date);
        else
            await BirthDateChanged.InvokeAsync(null);
    }

    /// <summary>
    /// An unparseable value raises no callback at all, leaving the parent's Gender unchanged,
    /// unlike the birth date, which falls back to null.
    /// </summary>
    private async Task OnGenderChange(ChangeEventArgs e)
    {
        if (Enum.TryParse<Gender>(e.Value?.ToString(), out var gender))
        {
            await GenderChanged.InvokeAsync(gender);
        }
    }
}
