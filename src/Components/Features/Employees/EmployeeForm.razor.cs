/*
 * Renders an employee create/edit form as a hand-built render tree with a toolbar, four tab
 * buttons and the component for whichever tab is active. Person fields (name, tax ID, passport,
 * contacts) are held in local fields that OnParametersSet fills from Employee.Person and that the
 * Personal and Passport tabs update through two-way callbacks. The Job and Alimony tabs receive
 * Employee itself instead. Leaving the tax ID field can fill the person fields from an existing
 * person record. SaveEmployee validates in a fixed order, builds a Person from the local fields,
 * saves it with Employee through EmployeeService and reports the result through OnSaved.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using Microsoft.JSInterop;

namespace ElbeDor.Components.Features.Employees;

public class EmployeeForm : ComponentBase
{
    [Parameter] public Employee Employee { get; set; } = new();
    [Parameter] public List<Company> Companies { get; set; } = new();
    [Parameter] public int SelectedCompanyId { get; set; }

    /// <summary>
    /// Raised after a successful save with whether the record was new before saving, the ID the
    /// service returned and the person's full name built from the trimmed input.
    /// </summary>
    [Parameter] public EventCallback<(bool isNew, int employeeId, string name)> OnSaved { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private EmployeeService EmpService { get; set; } = null!;

    /// <summary>
    /// Decides which tab component is rendered. Validation failures in SaveEmployee switch it to
    /// the tab holding the bad field.
    /// </summary>
    private EmployeeFormTab activeFormTab = EmployeeFormTab.Personal;
    /// <summary>
    /// True while a save is running. It disables every button and tab, makes SaveEmployee and
    /// OnTaxIdBlur return early, and swaps the save button's content for a spinner.
    /// </summary>
    private bool isSaving = false;

    // Локальні змінні вкладок для коректного біндингу форм
    private string empLastName = "";
    /// <summary>
    /// Only the active tab's component exists at any time, so values typed on a hidden tab must
    /// live here to survive switching tabs.
    /// </summary>
    private string empFirstName = "";
    private string empPatronymic = "";
    private string empTaxId = "";
    private DateTime? empBirthDate = null;
    private Gender empGender = Gender.Male;
    private string empCitizenship = "Україна";
    private string empPhone = "";
    private string empEmail = "";

    /// <summary>
    /// Kept as text for the Job tab's rate picker. SyncWorkRate sets it from Employee.WorkRate, and
    /// SaveEmployee parses it back into Employee.WorkRate.
    /// </summary>
    private string empWorkRateString = "1.0";

    private PassportType empPassportType = PassportType.IdCard;
    private string empPassportSeriesNumber = "";
    private DateTime? empPassportIssueDate = null;
    private string empPassportIssuedBy = "";
    private string empUnzr = "";
    private string empAddress = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An Id of 0 marks a record that has not been saved yet. It selects the icon, the title
        // and the subtitle below.
        bool isNewEmployee = Employee.Id == 0;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-content-body");

        // Верхня панель: повернення до списку, заголовок та дії
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-toolbar-card border-0 border-bottom rounded-0 flex-shrink-0 px-3 py-2");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-top-bar w-100");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-title-group overflow-hidden");

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "btn btn-secondary d-flex align-items-center gap-2");
        // Wraps the parent's OnCancel so the back button and the Cancel button both hand control
        // back to the parent without any local handling.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddAttribute(12, "disabled", isSaving);
        builder.AddAttribute(13, "title", "Повернутися до списку");
        builder.AddMarkupContent(14, "<i class=\"bi bi-arrow-left\"></i> <span class=\"d-none d-sm-inline\">До списку</span>");
        builder.CloseElement();

        builder.AddMarkupContent(15, "<div class=\"vr mx-1\" style=\"color: var(--card-border);\"></div>");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "page-icon-box");
        builder.OpenElement(18, "i");
        builder.AddAttribute(19, "class", "bi " + (isNewEmployee ? "bi-person-plus-fill" : "bi-pencil-square") + " fs-5");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "d-flex flex-column justify-content-center text-truncate");
        builder.OpenElement(22, "h3");
        builder.AddAttribute(23, "class", "page-title text-truncate");
        builder.AddAttribute(24, "style", "font-size: 1.15rem;");
        // An existing record shows Person.FullName first, then Employee.FullName, then a generic
        // label when both are null.
        builder.AddContent(25, isNewEmployee
            ? "Новий працівник"
            : Employee.Person?.FullName ?? Employee.FullName ?? "Працівник");
        builder.CloseElement();
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "page-subtitle");
        builder.AddContent(28, isNewEmployee ? "Створення особової картки" : "Редагування реквізитів");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "d-flex align-items-center gap-2 flex-shrink-0");

        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "class", "btn btn-secondary px-3");
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddAttribute(35, "disabled", isSaving);
        builder.AddContent(36, "Скасувати");
        builder.CloseElement();

        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "class", "btn btn-primary px-3 d-flex align-items-center gap-2");
        // The two branches below use different sequence numbers (42 and 43) so the diff treats
        // spinner and icon as distinct content rather than patching one into the other.
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEmployee));
        builder.AddAttribute(41, "disabled", isSaving);
        if (isSaving)
        {
            builder.AddMarkupContent(42, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span> <span>Збереження...</span>");
        }
        else
        {
            builder.AddMarkupContent(43, "<i class=\"bi bi-check2\"></i> <span>Зберегти</span>");
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Вкладки форми
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "form-tabs-bar flex-shrink-0");
        AddTabButton(builder, 46, EmployeeFormTab.Personal, "bi-person-badge", "1. Основні дані");
        AddTabButton(builder, 47, EmployeeFormTab.Job, "bi-briefcase", "2. Посада та оклад");
        AddTabButton(builder, 48, EmployeeFormTab.Passport, "bi-card-heading", "3. Паспортні дані та адреса");
        // The alimony tab gets a warning badge only while Employee.HasAlimony is set, flagging
        // that its required fields will be checked on save.
        AddTabButton(builder, 49, EmployeeFormTab.Alimony, "bi-cash-stack", "4. Утримання та аліменти", Employee.HasAlimony);
        builder.CloseElement();

        // Вміст активної вкладки
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "form-scroll-area");
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "style", "max-width: 960px; margin: 0 auto; width: 100%;");

        // Exactly one of these four branches matches activeFormTab, so at most one tab component
        // is in the tree.
        if (activeFormTab == EmployeeFormTab.Personal)
        {
            // Each value parameter is paired with a matching Changed callback, giving the child
            // two-way binding onto the local fields here. The child holds no state that outlives a
            // tab switch.
            builder.OpenComponent<EmployeePersonalTab>(54);
            builder.AddComponentParameter(55, "Employee", Employee);
            builder.AddComponentParameter(56, "SelectedCompanyId", SelectedCompanyId);
            builder.AddComponentParameter(57, "Companies", Companies);
            // Passing a callback here lets the child trigger the tax ID lookup in OnTaxIdBlur when
            // the field loses focus.
            builder.AddComponentParameter(58, "OnTaxIdBlur", EventCallback.Factory.Create(this, OnTaxIdBlur));
            builder.AddComponentParameter(59, "LastName", empLastName);
            builder.AddComponentParameter(60, "LastNameChanged", Bind<string>(v => empLastName = v));
            builder.AddComponentParameter(61, "FirstName", empFirstName);
            builder.AddComponentParameter(62, "FirstNameChanged", Bind<string>(v => empFirstName = v));
            builder.AddComponentParameter(63, "Patronymic", empPatronymic);
            builder.AddComponentParameter(64, "PatronymicChanged", Bind<string>(v => empPatronymic = v));
            builder.AddComponentParameter(65, "TaxId", empTaxId);
            builder.AddComponentParameter(66, "TaxIdChanged", Bind<string>(v => empTaxId = v));
            builder.AddComponentParameter(67, "BirthDate", empBirthDate);
            builder.AddComponentParameter(68, "BirthDateChanged", Bind<DateTime?>(v => empBirthDate = v));
            builder.AddComponentParameter(69, "Gender", empGender);
            builder.AddComponentParameter(70, "GenderChanged", Bind<Gender>(v => empGender = v));
            builder.AddComponentParameter(71, "Citizenship", empCitizenship);
            builder.AddComponentParameter(72, "CitizenshipChanged", Bind<string>(v => empCitizenship = v));
            builder.CloseComponent();
        }

        if (activeFormTab == EmployeeFormTab.Job)
        {
            builder.OpenComponent<EmployeeJobTab>(73);
            // The Job tab edits Employee directly. SaveEmployee later reads Position and
            // BaseSalary from Employee, not from local fields. Only the rate text is bound
            // separately.
            builder.AddComponentParameter(74, "Employee", Employee);
            builder.AddComponentParameter(75, "WorkRateString", empWorkRateString);
            builder.AddComponentParameter(76, "WorkRateStringChanged", Bind<string>(v => empWorkRateString = v));
            builder.CloseComponent();
        }

        if (activeFormTab == EmployeeFormTab.Passport)
        {
            builder.OpenComponent<EmployeePassportTab>(77);
            builder.AddComponentParameter(78, "Phone", empPhone);
            builder.AddComponentParameter(79, "PhoneChanged", Bind<string>(v => empPhone = v));
            builder.AddComponentParameter(80, "Email", empEmail);
            builder.AddComponentParameter(81, "EmailChanged", Bind<string>(v => empEmail = v));
            builder.AddComponentParameter(82, "PassportType", empPassportType);
            builder.AddComponentParameter(83, "PassportTypeChanged", Bind<PassportType>(v => empPassportType = v));
            builder.AddComponentParameter(84, "PassportSeriesNumber", empPassportSeriesNumber);
            builder.AddComponentParameter(85, "PassportSeriesNumberChanged", Bind<string>(v => empPassportSeriesNumber = v));
            builder.AddComponentParameter(86, "PassportIssueDate", empPassportIssueDate);
            builder.AddComponentParameter(87, "PassportIssueDateChanged", Bind<DateTime?>(v => empPassportIssueDate = v));
            builder.AddComponentParameter(88, "PassportIssuedBy", empPassportIssuedBy);
            builder.AddComponentParameter(89, "PassportIssuedByChanged", Bind<string>(v => empPassportIssuedBy = v));
            builder.AddComponentParameter(90, "Unzr", empUnzr);
            builder.AddComponentParameter(91, "UnzrChanged", Bind<string>(v => empUnzr = v));
            builder.AddComponentParameter(92, "Address", empAddress);
            builder.AddComponentParameter(93, "AddressChanged", Bind<string>(v => empAddress = v));
            builder.CloseComponent();
        }

        if (activeFormTab == EmployeeFormTab.Alimony)
        {
            // The Alimony tab gets only Employee. Every alimony field that SaveEmployee validates
            // is read from Employee.
            builder.OpenComponent<EmployeeAlimonyTab>(94);
            builder.AddComponentParameter(95, "Employee", Employee);
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one tab button. The caller's sequence opens a region, so the fixed numbers 0 to 6
    /// inside it stay unique across the four calls (46 to 49) without clashing.
    /// </summary>
    private void AddTabButton(RenderTreeBuilder builder, int sequence, EmployeeFormTab tab, string icon, string title, bool showBadge = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "form-tab-btn " + (activeFormTab == tab ? "active" : "") + " d-flex align-items-center gap-2");
        // The lambda captures this call's tab value. Because the callback targets this component,
        // a click both switches activeFormTab and triggers a re-render.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => activeFormTab = tab));
        builder.AddAttribute(4, "disabled", isSaving);
        builder.AddMarkupContent(5, $"<i class=\"bi {icon}\"></i> <span>{title}</span>");
        if (showBadge)
        {
            builder.AddMarkupContent(6, "<span class=\"badge-custom-pill badge-pill-warning\">1</span>");
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds a typed callback whose receiver is this component, so after a child reports a new
    /// value the setter runs and this form re-renders with it.
    /// </summary>
    private EventCallback<T> Bind<T>(Action<T> setter) => EventCallback.Factory.Create(this, setter);

    /// <summary>
    /// Runs once before the first render so the rate string matches Employee. OnParametersSet
    /// follows and syncs again.
    /// </summary>
    protected override void OnInitialized()
    {
        SyncWorkRate();
    }

    /// <summary>
    /// Runs on every parameter update. When Person is present, every local person field is reloaded
    /// from it, replacing anything typed since. When Person is null, such as for a new employee,
    /// the fields keep their current values.
    /// </summary>
    protected override void OnParametersSet()
    {
        SyncWorkRate();
        
        if (Employee.Person != null)
        {
            empLastName = Employee.Person.LastName ?? "";
            empFirstName = Employee.Person.FirstName ?? "";
            empPatronymic = Employee.Person.Patronymic ?? "";
            empTaxId = Employee.Person.TaxId ?? "";
            empBirthDate = Employee.Person.BirthDate;
            empGender = Employee.Person.Gender;
            // Blank or whitespace citizenship falls back to the default value, the same rule
            // OnTaxIdBlur and SaveEmployee apply.
            empCitizenship = string.IsNullOrWhiteSpace(Employee.Person.Citizenship) ? "Україна" : Employee.Person.Citizenship;
            empPhone = Employee.Person.Phone ?? "";
            empEmail = Employee.Person.Email ?? "";
            empPassportType = Employee.Person.PassportType;
            empPassportSeriesNumber = Employee.Person.PassportSeriesNumber ?? "";
            empPassportIssuedBy = Employee.Person.PassportIssuedBy ?? "";
            empPassportIssueDate = Employee.Person.PassportIssueDate;
            empUnzr = Employee.Person.Unzr ?? "";
            empAddress = Employee.Person.Address ?? "";
        }
    }

    /// <summary>
    /// Maps Employee.WorkRate to one of four picker values. 0.75, 0.5 and 0.25 map to their text.
    /// Anything else, such as 0 on a fresh record or 0.6, becomes "1.0", and WorkRate on the
    /// parameter object is also set to 1.0.
    /// </summary>
    private void SyncWorkRate()
    {
        if (Employee.WorkRate == 0.75m) empWorkRateString = "0.75";
        else if (Employee.WorkRate == 0.5m) empWorkRateString = "0.5";
        else if (Employee.WorkRate == 0.25m) empWorkRateString = "0.25";
        else
        {
            empWorkRateString = "1.0";
            Employee.WorkRate = 1.0m;
        }
    }

    /// <summary>
    /// Runs when the tax ID field loses focus. A non-blank ID is trimmed and looked up. On a match,
    /// every person field except the tax ID is overwritten with the stored values, and a success
    /// toast names the person. No match leaves the form unchanged.
    /// </summary>
    private async Task OnTaxIdBlur()
    {
        if (!string.IsNullOrWhiteSpace(empTaxId) && !isSaving)
        {
            var existing = await EmpService.FindPersonByTaxIdAsync(empTaxId.Trim());
            if (existing != null)
            {
                empLastName = existing.LastName;
                empFirstName = existing.FirstName;
                empPatronymic = existing.Patronymic ?? "";
                empBirthDate = existing.BirthDate;
                empGender = existing.Gender;
                empCitizenship = string.IsNullOrWhiteSpace(existing.Citizenship) ? "Україна" : existing.Citizenship;
                empPhone = existing.Phone ?? "";
                empEmail = existing.Email ?? "";
                empPassportType = existing.PassportType;
                empPassportSeriesNumber = existing.PassportSeriesNumber ?? "";
                empPassportIssuedBy = existing.PassportIssuedBy ?? "";
                empPassportIssueDate = existing.PassportIssueDate;
                empUnzr = existing.Unzr ?? "";
                empAddress = existing.Address ?? "";

                Toast.ShowSuccess($"Дані особи «{existing.FullName}» підтягнуто за ІПН!", "Успішно");
            }
        }
    }

    private async Task SaveEmployee()
    {
        // Repeat clicks while a save is awaiting are ignored.
        if (isSaving) return;

        // An employee without a company inherits the company currently selected by the parent. For
        // example, CompanyId 0 with SelectedCompanyId 5 becomes 5. An existing positive CompanyId
        // is kept.
        if (Employee.CompanyId <= 0 && SelectedCompanyId > 0)
        {
            Employee.CompanyId = SelectedCompanyId;
        }

        // Each check below shows an error, switches to the tab holding the field and returns
        // before isSaving is set, so a failed check leaves the form editable.
        if (Employee.CompanyId <= 0)
        {
            activeFormTab = EmployeeFormTab.Personal;
            Toast.ShowError("Оберіть підприємство для зарахування працівника (Вкладка 1).", "Помилка");
            return;
        }

        // If the company ID is not in the Companies list, targetCompany is null, both comparisons
        // are false and the save continues.
        var targetCompany = Companies.FirstOrDefault(c => c.Id == Employee.CompanyId);
        // A sole proprietor on single-tax group 1 is rejected as an employer, per the rule quoted
        // in the message below.
        if (targetCompany?.CompanyType == CompanyType.Fop && targetCompany?.TaxSystem == TaxSystemType.SingleTaxGroup1)
        {
            activeFormTab = EmployeeFormTab.Personal;
            Toast.ShowError("Обране підприємство є ФОП на 1 групі єдиного податку. Закон забороняє наймати працівників на 1 групі (пп. 1 п. 291.4 ПКУ).", "Помилка");
            return;
        }

        if (string.IsNullOrWhiteSpace(empLastName) || string.IsNullOrWhiteSpace(empFirstName))
        {
            activeFormTab = EmployeeFormTab.Personal;
            Toast.ShowError("Заповніть обов'язкові поля: Прізвище та Ім'я працівника (Вкладка 1).", "Помилка");
            return;
        }

        // The trimmed ID must be exactly ten digits. For example, " 1234567890 " passes as
        // "1234567890", while "12345" or "12345678AB" fail. The trimmed value is also what gets
        // stored.
        var cleanTaxId = empTaxId.Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(cleanTaxId, @"^\d+$") || cleanTaxId.Length != 10)
        {
            activeFormTab = EmployeeFormTab.Personal;
            Toast.ShowError("ІПН (РНОКПП) повинен складатись рівно з 10 цифр (Вкладка 1).", "Помилка");
            return;
        }

        if (string.IsNullOrWhiteSpace(Employee.Position))
        {
            activeFormTab = EmployeeFormTab.Job;
            Toast.ShowError("Вкажіть посаду працівника (Вкладка 2).", "Помилка");
            return;
        }

        if (Employee.BaseSalary <= 0)
        {
            activeFormTab = EmployeeFormTab.Job;
            Toast.ShowError("Вкажіть посадовий оклад (сума повинна бути більше 0 грн, Вкладка 2).", "Помилка");
            return;
        }

        // Parses the rate text with invariant culture, so "0.75" yields 0.75 whatever the UI
        // culture. If parsing fails, Employee.WorkRate keeps its previous value and the save
        // continues.
        if (decimal.TryParse(empWorkRateString, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsedRate))
        {
            Employee.WorkRate = parsedRate;
        }

        // Alimony fields are checked only when alimony is enabled. Otherwise whatever they hold is
        // saved unchecked.
        if (Employee.HasAlimony)
        {
            if (string.IsNullOrWhiteSpace(Employee.AlimonyDocNumber))
            {
                activeFormTab = EmployeeFormTab.Alimony;
                Toast.ShowError("Вкажіть № виконавчого документа для аліментів (Вкладка 4).", "Помилка");
                return;
            }
            if (!Employee.AlimonyStartDate.HasValue)
            {
                activeFormTab = EmployeeFormTab.Alimony;
                Toast.ShowError("Вкажіть дату початку утримання аліментів (Вкладка 4).", "Помилка");
                return;
            }
            if (Employee.AlimonyType == AlimonyCalculationType.Percentage)
            {
                // The accepted range is above 0 and up to 70. For example, 0 or 75 is rejected and
                // 70 is accepted.
                if (Employee.AlimonyPercent <= 0 || Employee.AlimonyPercent > 70)
                {
                    activeFormTab = EmployeeFormTab.Alimony;
                    Toast.ShowError("Розмір відсотка аліментів повинен бути від 1% до 70% (Вкладка 4).", "Помилка");
                    return;
                }
            }
            if (Employee.AlimonyType == AlimonyCalculationType.FixedAmount && Employee.AlimonyFixedAmount <= 0)
            {
                activeFormTab = EmployeeFormTab.Alimony;
                Toast.ShowError("Фіксована сума аліментів повинна бути більшою за 0 грн (Вкладка 4).", "Помилка");
                return;
            }
            if (string.IsNullOrWhiteSpace(Employee.AlimonyRecipientName))
            {
                activeFormTab = EmployeeFormTab.Alimony;
                Toast.ShowError("Вкажіть одержувача аліментів (Вкладка 4).", "Помилка");
                return;
            }
        }

        // The flag is set and a render is forced before the first await, so the spinner and
        // disabled buttons appear while the service call is still running.
        isSaving = true;
        StateHasChanged();

        try
        {
            // Assembles the person record only from the local fields, trimming text. Phone is
            // copied as typed.
            var personData = new Person
            {
                TaxId = cleanTaxId,
                LastName = empLastName.Trim(),
                FirstName = empFirstName.Trim(),
                Patronymic = empPatronymic?.Trim(),
                BirthDate = empBirthDate,
                Gender = empGender,
                Citizenship = string.IsNullOrWhiteSpace(empCitizenship) ? "Україна" : empCitizenship.Trim(),
                Phone = empPhone,
                Email = empEmail?.Trim(),
                PassportType = empPassportType,
                PassportSeriesNumber = empPassportSeriesNumber?.Trim(),
                PassportIssuedBy = empPassportIssuedBy?.Trim(),
                PassportIssueDate = empPassportIssueDate,
                Unzr = empPassportType == PassportType.IdCard ? empUnzr?.Trim() : null,
                Address = empAddress?.Trim()
            };

            // Captured before the save call from the Id at submit time, and passed to OnSaved to
            // tell a create from an update.
            bool isNew = (Employee.Id == 0);
            int savedId = await EmpService.SaveEmployeeWithPersonAsync(Employee, personData);

            // OnSaved runs inside the try, so an exception from the parent's handler is also
            // reported by the error toast below.
            await OnSaved.InvokeAsync((isNew, savedId, personData.FullName));
        }
        catch (Exception ex)
        {
            // A failed save shows the exception message and skips OnSaved, leaving the form open
            // with its input intact.
            Toast.ShowError($"Помилка збереження: {ex.Message}", "Помилка");
        }
        finally
        {
            // Clears the flag and re-renders after both success and failure, so the buttons become
            // usable again.
            isSaving = false;
            StateHasChanged();
        }
    }
}
