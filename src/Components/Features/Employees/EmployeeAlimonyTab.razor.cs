/*
 * Renders an employee's alimony withholding settings as a hand-built Blazor form, writing every
 * edit straight into the properties of the Employee parameter. A switch bound to HasAlimony
 * decides whether the rest of the form is drawn at all. When it is on, the form shows the writ
 * number and withholding dates, a calculation-type select whose value picks either a percent input
 * or a fixed-amount input, and the recipient's name, tax number and IBAN. Every field except the
 * IBAN uses Blazor's change binders. The IBAN goes through OnIbanInput on each keystroke, which
 * cleans and trims the text before storing it.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Components.Features.Employees;

/// <summary>
/// Overrides BuildRenderTree directly instead of using Razor markup. The integers passed to the
/// builder calls are sequence numbers that the renderer's diff uses to match elements between
/// renders. Each one must stay a constant literal tied to its position in the code, and a new
/// element needs an unused number, not a computed one.
/// </summary>
public class EmployeeAlimonyTab : ComponentBase
{
    /// <summary>
    /// Used only by OnIbanInput for cutting input. The label text and the counter suffix write 29
    /// as literal text, so changing this constant does not change what the user reads.
    /// </summary>
    private const int IbanLength = 29;

    /// <summary>
    /// The default instance lets the tab render before a parent supplies a value. Bindings below
    /// write into whatever instance is set here, and this component keeps no copy of its own.
    /// </summary>
    [Parameter] public Employee Employee { get; set; } = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "py-2");

        // Withholding switch
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "p-3 mb-4 rounded-3 border d-flex flex-column gap-1");
        builder.AddAttribute(4, "style", "background-color: var(--warning-subtle, rgba(251, 188, 4, 0.08)); border-left: 4px solid var(--warning, #fbbc04) !important; border-color: rgba(251, 188, 4, 0.25) !important;");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "form-check form-switch m-0 d-flex align-items-center gap-2");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "class", "form-check-input");
        builder.AddAttribute(9, "type", "checkbox");
        builder.AddAttribute(10, "id", "hasAlimonySwitch");
        builder.AddAttribute(11, "style", "cursor: pointer;");
        // FormatValue on a bool yields a bool, so the checked attribute is present only while
        // HasAlimony is true and is omitted otherwise.
        builder.AddAttribute(12, "checked", BindConverter.FormatValue(Employee.HasAlimony));
        builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this,
            (bool value) => Employee.HasAlimony = value, Employee.HasAlimony));
        // Marks the onchange binder just added as the one that updates checked, so the renderer
        // keeps the DOM checkbox and the bound value in step. It must follow the handler attribute
        // and come before the element closes.
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        // Whitespace text nodes like this one keep the same spacing between inline elements that
        // Razor markup would produce.
        builder.AddMarkupContent(14, "\r\n            ");
        // The for value must match the input's id so that clicking the label toggles the switch.
        builder.AddMarkupContent(15, "<label class=\"form-check-label fw-semibold\" for=\"hasAlimonySwitch\" style=\"color: var(--text-main); cursor: pointer;\"><i class=\"bi bi-cash-stack me-1\" style=\"color: var(--danger, #ea4335);\"></i> Утримувати аліменти з доходів працівника\r\n            </label>");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n        ");
        builder.AddMarkupContent(17, "<div class=\"page-subtitle mt-1\" style=\"font-size: 0.78rem; line-height: 1.35;\">\r\n            Аліменти списуються з чистого доходу працівника (після сплати ПДФО та Військового збору) при виплаті другої половини зарплати.\r\n        </div>");
        builder.CloseElement();

        // Because the handlers are created with this component as receiver, the component
        // re-renders after each one runs, and this section appears or disappears as soon as the
        // switch changes. Turning the switch off only hides the fields, because nothing here
        // clears the values already stored in Employee.
        if (Employee.HasAlimony)
        {
            // Writ / application parameters
            builder.AddMarkupContent(18, "<div class=\"d-flex align-items-center gap-2 mb-3\"><i class=\"bi bi-file-earmark-ruled fs-5\" style=\"color: var(--primary-accent, #4285f4);\"></i>\r\n            <h6 class=\"m-0 fw-semibold\" style=\"color: var(--text-main);\">\r\n                Параметри виконавчого листа / заяви\r\n            </h6></div>");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "row g-3 mb-3");

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "col-md-4");
            builder.AddMarkupContent(23, "<label class=\"form-label\">\r\n                    № виконавчого листа / заяви <span class=\"text-danger\">*</span></label>\r\n                ");
            builder.OpenElement(24, "input");
            builder.AddAttribute(25, "class", "form-control font-monospace");
            builder.AddAttribute(26, "placeholder", "напр. 123/45-ВЛ");
            builder.AddAttribute(27, "value", BindConverter.FormatValue(Employee.AlimonyDocNumber));
            // A text input raises change when the value is committed, for example on blur, not on
            // each keystroke, so the doc number is stored only then.
            builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this,
                (string value) => Employee.AlimonyDocNumber = value, Employee.AlimonyDocNumber));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(29, "\r\n            ");

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "col-md-4");
            builder.AddMarkupContent(32, "<label class=\"form-label\">\r\n                    Дата початку утримання <span class=\"text-danger\">*</span></label>\r\n                ");
            builder.OpenElement(33, "input");
            builder.AddAttribute(34, "type", "date");
            builder.AddAttribute(35, "class", "form-control font-monospace");
            // HTML date inputs exchange values as year-month-day, so the invariant culture and
            // this fixed pattern keep the format independent of the server's culture. A null date
            // renders as an empty field.
            builder.AddAttribute(36, "value", BindConverter.FormatValue(Employee.AlimonyStartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            // The binder parses with the same pattern, and a cleared field stores null in the
            // nullable start date.
            builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this,
                (DateTime? value) => Employee.AlimonyStartDate = value, Employee.AlimonyStartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n            ");

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "col-md-4");
            builder.AddMarkupContent(41, "<label class=\"form-label\">\r\n                    Дата закінчення (до 18 років)\r\n                </label>\r\n                ");
            builder.OpenElement(42, "input");
            builder.AddAttribute(43, "type", "date");
            builder.AddAttribute(44, "class", "form-control font-monospace");
            builder.AddAttribute(45, "value", BindConverter.FormatValue(Employee.AlimonyEndDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this,
                (DateTime? value) => Employee.AlimonyEndDate = value, Employee.AlimonyEndDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Calculation method and amount
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "row g-3 mb-4");

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "col-md-6 col-lg-4");
            builder.AddMarkupContent(51, "<label class=\"form-label\">Спосіб розрахунку</label>\r\n                ");
            builder.OpenElement(52, "select");
            builder.AddAttribute(53, "class", "form-select");
            // The enum is formatted as its member name. The option values below pass the enum
            // values themselves, which render as the same names, so the select can find and show
            // its current option.
            builder.AddAttribute(54, "value", BindConverter.FormatValue<AlimonyCalculationType>(Employee.AlimonyType));
            builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder<AlimonyCalculationType>(this,
                value => Employee.AlimonyType = value, Employee.AlimonyType));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(56, "option");
            builder.AddAttribute(57, "value", AlimonyCalculationType.Percentage);
            builder.AddMarkupContent(58, "Відсоток (%) від чистого доходу");
            builder.CloseElement();
            builder.AddMarkupContent(59, "\r\n                    ");
            builder.OpenElement(60, "option");
            builder.AddAttribute(61, "value", AlimonyCalculationType.FixedAmount);
            builder.AddMarkupContent(62, "Фіксована сума (грн)");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(63, "\r\n            ");

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "col-md-6 col-lg-4");
            // Only one amount input exists at a time. Switching type leaves the other amount in
            // Employee untouched, so switching back shows the earlier value again.
            if (Employee.AlimonyType == AlimonyCalculationType.Percentage)
            {
                builder.AddMarkupContent(66, "<label class=\"form-label\">\r\n                        Розмір утримання (%) <span class=\"text-danger\">*</span></label>\r\n                    ");
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "input-group");
                builder.OpenElement(69, "input");
                builder.AddAttribute(70, "type", "number");
                // step, min and max are browser-side hints for the spinner and form validation
                // only. The binder stores any decimal that parses.
                builder.AddAttribute(71, "step", "0.5");
                builder.AddAttribute(72, "min", "1");
                builder.AddAttribute(73, "max", "70");
                builder.AddAttribute(74, "class", "form-control font-monospace");
                builder.AddAttribute(75, "placeholder", "25");
                // The invariant culture keeps the decimal point as a dot, which is what a number
                // input sends and expects, whatever the server culture is.
                builder.AddAttribute(76, "value", BindConverter.FormatValue(Employee.AlimonyPercent, CultureInfo.InvariantCulture));
                builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this,
                    (decimal value) => Employee.AlimonyPercent = value, Employee.AlimonyPercent, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(78, "\r\n                        ");
                builder.AddMarkupContent(79, "<span class=\"input-group-text font-monospace\">%</span>");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(80, "<label class=\"form-label\">\r\n                        Фіксована сума (грн) <span class=\"text-danger\">*</span></label>\r\n                    ");
                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "input-group");
                builder.AddMarkupContent(83, "<span class=\"input-group-text font-monospace\">₴</span>\r\n                        ");
                builder.OpenElement(84, "input");
                builder.AddAttribute(85, "type", "number");
                builder.AddAttribute(86, "step", "100.00");
                builder.AddAttribute(87, "min", "1");
                builder.AddAttribute(88, "class", "form-control font-monospace");
                builder.AddAttribute(89, "placeholder", "3000.00");
                // The fixed amount is formatted and parsed with the invariant culture for the same
                // reason as the percent field.
                builder.AddAttribute(90, "value", BindConverter.FormatValue(Employee.AlimonyFixedAmount, CultureInfo.InvariantCulture));
                builder.AddAttribute(91, "onchange", EventCallback.Factory.CreateBinder(this,
                    (decimal value) => Employee.AlimonyFixedAmount = value, Employee.AlimonyFixedAmount, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Recipient details
            builder.AddMarkupContent(92, "<hr class=\"my-4\" style=\"border-color: var(--card-border, #2e3135); opacity: 1;\">");
            builder.AddMarkupContent(93, "<div class=\"d-flex align-items-center gap-2 mb-3\"><i class=\"bi bi-bank fs-5\" style=\"color: var(--primary-accent, #4285f4);\"></i>\r\n            <h6 class=\"m-0 fw-semibold\" style=\"color: var(--text-main);\">\r\n                Реквізити одержувача аліментів\r\n            </h6></div>");
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "row g-3 mb-3");

            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "col-md-6");
            builder.AddMarkupContent(98, "<label class=\"form-label\">\r\n                    Одержувач (ПІБ або Відділ ДВС) <span class=\"text-danger\">*</span></label>\r\n                ");
            builder.OpenElement(99, "input");
            builder.AddAttribute(100, "class", "form-control");
            builder.AddAttribute(101, "placeholder", "Петренко Ганна Сергіївна");
            builder.AddAttribute(102, "value", BindConverter.FormatValue(Employee.AlimonyRecipientName));
            builder.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder(this,
                (string value) => Employee.AlimonyRecipientName = value, Employee.AlimonyRecipientName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(104, "\r\n            ");

            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "col-md-6");
            builder.AddMarkupContent(107, "<label class=\"form-label\">\r\n                    РНОКПП / ЄДРПОУ одержувача\r\n                </label>\r\n                ");
            builder.OpenElement(108, "input");
            // maxlength limits only what the browser lets the user type. This code applies no
            // other check to the tax number.
            builder.AddAttribute(109, "maxlength", "10");
            builder.AddAttribute(110, "class", "form-control font-monospace");
            builder.AddAttribute(111, "placeholder", "2345678901");
            builder.AddAttribute(112, "value", BindConverter.FormatValue(Employee.AlimonyRecipientTaxId));
            builder.AddAttribute(113, "onchange", EventCallback.Factory.CreateBinder(this,
                (string value) => Employee.AlimonyRecipientTaxId = value, Employee.AlimonyRecipientTaxId));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "row g-3 mb-3");
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "col-12");
            builder.AddMarkupContent(118, "<label class=\"form-label\">\r\n                    Рахунок одержувача IBAN (29 символів) <span class=\"text-danger\">*</span></label>\r\n                ");
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "input-group");
            builder.AddMarkupContent(121, "<span class=\"input-group-text\"><i class=\"bi bi-credit-card-2-front\"></i></span>\r\n                    ");
            builder.OpenElement(122, "input");
            // The IBAN is not bound with a binder. The value attribute is set from the stored
            // string, and no updates-attribute name is registered for this input.
            builder.AddAttribute(123, "value", Employee.AlimonyRecipientIban);
            // oninput fires on every keystroke or paste, so the stored IBAN and the counter below
            // follow the text while it is typed, not only when focus leaves the field.
            builder.AddAttribute(124, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnIbanInput));
            builder.AddAttribute(126, "class", "form-control font-monospace text-uppercase");
            builder.AddAttribute(127, "placeholder", "UA213052990000026001234567890");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(128, "\r\n                ");
            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "page-subtitle font-monospace mt-1");
            builder.AddAttribute(131, "style", "font-size: 0.76rem;");
            builder.AddMarkupContent(132, "\r\n                    Символів: ");
            builder.OpenElement(133, "strong");
            builder.AddAttribute(134, "class", "text-main");
            // The counter shows the length of the stored, cleaned IBAN, so it never exceeds 29,
            // and a null IBAN shows 0.
            builder.AddContent(135, Employee.AlimonyRecipientIban?.Length ?? 0);
            builder.AddContent(136, " / 29");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the outer py-2 container. It runs whether or not the alimony section was drawn,
        // so the container stays balanced on both branches.
        builder.CloseElement();
    }

    /// <summary>
    /// Normalizes raw input text before it is stored. Because its EventCallback targets this
    /// component, a re-render follows and pushes the cleaned string back into the value attribute
    /// and the counter.
    /// </summary>
    private void OnIbanInput(ChangeEventArgs e)
    {
        // A null event value becomes an empty string. The regex removes every run of whitespace,
        // including spaces, tabs and line breaks, and the result is upper-cased. For example, "
        // ua21 3052 " becomes "UA213052".
        string iban = Regex.Replace(e.Value?.ToString() ?? "", "\\s+", "").ToUpper();
        // Input longer than 29 characters after cleaning is cut at the end, not rejected. The input
        // has no maxlength attribute, because it would count the spaces a pasted value may contain.
        if (iban.Length > IbanLength)
        {
            iban = iban.Substring(0, IbanLength);
        }
        // Stores even an empty string, so clearing the field leaves an empty IBAN rather than
        // null.
        Employee.AlimonyRecipientIban = iban;
    }
}
