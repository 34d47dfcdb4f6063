/*
 * Renders an employee's contact details, identity-document fields and address as a form built by
 * hand in the render tree. The parent owns every value: each field shows a parameter and reports
 * edits through its paired callback. The text inputs forward raw text on every keystroke through
 * ForwardText. The document-type select and the date input go through handlers that parse the
 * value first and report either the parsed value or, for the date, null. The selected PassportType
 * controls the number placeholder, the issuer column width and whether the UNZR field is rendered
 * at all.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElbeDor.Domain.Enums;
using ElbeDor.Helpers;

namespace ElbeDor.Components.Features.Employees
{
    public class EmployeePassportTab : ComponentBase
    {
        // Параметри форми з двостороннім зв'язуванням
        [Parameter] public string Phone { get; set; } = "";
        [Parameter] public EventCallback<string> PhoneChanged { get; set; }

        [Parameter] public string Email { get; set; } = "";
        [Parameter] public EventCallback<string> EmailChanged { get; set; }

        /// <summary>
        /// Without a value from the parent, the form starts as an ID card, so the UNZR field shows
        /// and the nine-digit placeholder is used.
        /// </summary>
        [Parameter] public PassportType PassportType { get; set; } = PassportType.IdCard;
        [Parameter] public EventCallback<PassportType> PassportTypeChanged { get; set; }

        [Parameter] public string PassportSeriesNumber { get; set; } = "";
        [Parameter] public EventCallback<string> PassportSeriesNumberChanged { get; set; }

        /// <summary>
        /// Null renders an empty date input; the handler below also reports null when the input is
        /// cleared.
        /// </summary>
        [Parameter] public DateTime? PassportIssueDate { get; set; }
        [Parameter] public EventCallback<DateTime?> PassportIssueDateChanged { get; set; }

        [Parameter] public string PassportIssuedBy { get; set; } = "";
        [Parameter] public EventCallback<string> PassportIssuedByChanged { get; set; }

        /// <summary>
        /// Only editable while the type is IdCard, and this component does not clear it when
        /// another type is chosen, so the parent still holds the earlier value.
        /// </summary>
        [Parameter] public string Unzr { get; set; } = "";
        [Parameter] public EventCallback<string> UnzrChanged { get; set; }

        [Parameter] public string Address { get; set; } = "";
        [Parameter] public EventCallback<string> AddressChanged { get; set; }

        // Передає введений текст у відповідний зворотний виклик
        private EventCallback<ChangeEventArgs> ForwardText(EventCallback<string> target)
        {
            // Wraps a string callback so it can receive ChangeEventArgs, passing Value as text, or
            // null when Value is null; giving this as receiver makes the component re-render after
            // the parent's handler runs.
            return EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => target.InvokeAsync(e.Value?.ToString()));
        }

        /// <summary>
        /// Sequence numbers are fixed literals that only increase through the method, so the diff
        /// can match elements between renders; the conditional UNZR block keeps its own numbers, so
        /// showing or hiding it never shifts the numbers of later elements.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "py-2");

            // Контактна інформація
            builder.AddMarkupContent(2, "<div class=\"d-flex align-items-center gap-2 mb-3\"><i class=\"bi bi-person-lines-fill fs-5\" style=\"color: var(--primary-accent, #4285f4);\"></i>\r\n        <h6 class=\"m-0 fw-semibold\" style=\"color: var(--text-main);\">\r\n            Контактна інформація\r\n        </h6></div>\r\n\r\n    \r\n    ");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "row g-3 mb-3");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "col-md-6");
            builder.AddMarkupContent(7, "<label class=\"form-label\">\r\n                Контактний телефон\r\n            </label>\r\n            ");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "input-group");
            builder.AddMarkupContent(10, "<span class=\"input-group-text\"><i class=\"bi bi-telephone\"></i></span>\r\n                ");
            builder.OpenElement(11, "input");
            builder.AddAttribute(12, "class", "form-control font-monospace");
            builder.AddAttribute(13, "placeholder", "+380...");
            builder.AddAttribute(14, "value", Phone);
            // oninput rather than onchange, so the parent gets the text after each keystroke, not
            // only when focus leaves.
            builder.AddAttribute(15, "oninput", ForwardText(PhoneChanged));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(16, "\r\n        ");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "col-md-6");
            builder.AddMarkupContent(19, "<label class=\"form-label\">\r\n                Електронна пошта (Email)\r\n            </label>\r\n            ");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "input-group");
            builder.AddMarkupContent(22, "<span class=\"input-group-text\"><i class=\"bi bi-envelope\"></i></span>\r\n                ");
            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "type", "email");
            builder.AddAttribute(25, "class", "form-control");
            builder.AddAttribute(26, "placeholder", "company@example.com");
            builder.AddAttribute(27, "value", Email);
            builder.AddAttribute(28, "oninput", ForwardText(EmailChanged));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // Closes the contact row that holds both the phone and email columns.
            builder.CloseElement();

            // Документ, що посвідчує особу
            builder.AddMarkupContent(29, "\r\n\r\n    <hr class=\"my-4\" style=\"border-color: var(--card-border, #2e3135); opacity: 1;\">\r\n\r\n    \r\n    ");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "p-3 mb-4 rounded-3 border");
            builder.AddAttribute(32, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
            builder.AddMarkupContent(33, "<div class=\"d-flex align-items-center gap-2 mb-3\"><i class=\"bi bi-person-vcard text-secondary\"></i>\r\n            <h6 class=\"m-0 fw-semibold text-uppercase font-monospace text-secondary\" style=\"font-size: 0.78rem; letter-spacing: 0.5px;\">\r\n                Документ, що посвідчує особу\r\n            </h6></div>\r\n\r\n        ");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "row g-3 mb-3");

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "col-md-4");
            builder.AddMarkupContent(38, "<label class=\"form-label\">\r\n                    Тип документа\r\n                </label>\r\n                ");
            builder.OpenElement(39, "select");
            builder.AddAttribute(40, "class", "form-select");
            // The enum is boxed and written out as its name, the same form the option values below
            // use, which lets the select show the current type and lets OnPassportTypeSelect parse
            // the chosen name back.
            builder.AddAttribute(41, "value", (object)PassportType);
            builder.AddAttribute(42, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPassportTypeSelect));

            builder.OpenElement(43, "option");
            builder.AddAttribute(44, "value", (object)PassportType.IdCard);
            builder.AddContent(45, PassportType.IdCard.ToDisplayName());
            // The shown label is the enum's display name followed by this fixed suffix, while the
            // option value stays the enum name.
            builder.AddMarkupContent(46, " (Паспорт нового зразка)");
            builder.CloseElement();
            builder.AddMarkupContent(47, "\r\n                    ");
            builder.OpenElement(48, "option");
            builder.AddAttribute(49, "value", (object)PassportType.Booklet);
            builder.AddContent(50, PassportType.Booklet.ToDisplayName());
            builder.AddMarkupContent(51, " (Зразок 1994 року)");
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n                    ");
            builder.OpenElement(53, "option");
            builder.AddAttribute(54, "value", (object)PassportType.Foreign);
            builder.AddContent(55, PassportType.Foreign.ToDisplayName());
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(56, "\r\n            ");
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "col-md-4");
            builder.AddMarkupContent(59, "<label class=\"form-label\">\r\n                    Номер документа / Серія та номер\r\n                </label>\r\n                ");
            builder.OpenElement(60, "input");
            builder.AddAttribute(61, "class", "form-control font-monospace");
            // Only IdCard gets the nine-digit example; Booklet and Foreign both fall to the
            // two-letters-six-digits example.
            builder.AddAttribute(62, "placeholder", PassportType == PassportType.IdCard ? "001234567 (9 цифр)" : "АА 123456 (2 букви, 6 цифр)");
            builder.AddAttribute(63, "value", PassportSeriesNumber);
            builder.AddAttribute(64, "oninput", ForwardText(PassportSeriesNumberChanged));
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(65, "\r\n            ");
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "col-md-4");
            builder.AddMarkupContent(68, "<label class=\"form-label\">\r\n                    Дата видачі\r\n                </label>\r\n                ");
            builder.OpenElement(69, "input");
            builder.AddAttribute(70, "type", "date");
            builder.AddAttribute(71, "class", "form-control font-monospace");
            // The yyyy-MM-dd form is what an HTML date input accepts as its value; a null date
            // yields a null attribute and an empty picker.
            builder.AddAttribute(72, "value", PassportIssueDate?.ToString("yyyy-MM-dd"));
            // A date picker reports through onchange once a date is picked or cleared, and the
            // handler parses that text.
            builder.AddAttribute(73, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnIssueDateChange));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(74, "\r\n\r\n        ");
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "row g-3");
            builder.OpenElement(77, "div");
            // With an ID card the issuer field takes 7 of 12 columns so the 5-column UNZR field
            // fits beside it; for any other type it takes the full row of 12.
            builder.AddAttribute(78, "class", "col-md-" + (PassportType == PassportType.IdCard ? "7" : "12"));
            builder.AddMarkupContent(79, "<label class=\"form-label\">\r\n                    Ким виданий (орган / код підрозділу)\r\n                </label>\r\n                ");
            builder.OpenElement(80, "input");
            builder.AddAttribute(81, "class", "form-control");
            builder.AddAttribute(82, "placeholder", "напр. 1234 або Шевченківським РУ ГУ ДМС");
            builder.AddAttribute(83, "value", PassportIssuedBy);
            builder.AddAttribute(84, "oninput", ForwardText(PassportIssuedByChanged));
            builder.CloseElement();
            builder.CloseElement();

            // УНЗР є лише на ID-картці
            if (PassportType == PassportType.IdCard)
            {
                // Present only for IdCard; its numbers 85 to 92 stay reserved even when this block
                // is skipped.
                builder.OpenElement(85, "div");
                builder.AddAttribute(86, "class", "col-md-5");
                builder.AddMarkupContent(87, "<label class=\"form-label\">\r\n                        УНЗР (Запис № на ID-картці)\r\n                    </label>\r\n                    ");
                builder.OpenElement(88, "input");
                builder.AddAttribute(89, "class", "form-control font-monospace");
                builder.AddAttribute(90, "placeholder", "19900101-12345");
                builder.AddAttribute(91, "value", Unzr);
                builder.AddAttribute(92, "oninput", ForwardText(UnzrChanged));
                builder.CloseElement();
                builder.CloseElement();
            }
            // Closes the issuer/UNZR row, then the bordered document block opened at sequence 30.
            builder.CloseElement();
            builder.CloseElement();

            // Адреса реєстрації / місця проживання
            builder.AddMarkupContent(93, "\r\n\r\n    \r\n    ");
            builder.AddMarkupContent(94, "<div class=\"d-flex align-items-center gap-2 mb-3\"><i class=\"bi bi-geo-alt fs-5\" style=\"color: var(--primary-accent, #4285f4);\"></i>\r\n        <h6 class=\"m-0 fw-semibold\" style=\"color: var(--text-main);\">\r\n            Адреса реєстрації / місця проживання\r\n        </h6></div>\r\n\r\n    ");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "mb-3");
            builder.AddMarkupContent(97, "<label class=\"form-label\">\r\n            Адреса суб'єкта (як у паспорті або витягу):\r\n        </label>\r\n        ");
            builder.OpenElement(98, "input");
            builder.AddAttribute(99, "class", "form-control");
            builder.AddAttribute(100, "placeholder", "01001, Київська обл., м. Київ, вул. Прикладна, буд. 1, оф. 1");
            builder.AddAttribute(101, "value", Address);
            // The whole address is one free-text input, forwarded raw like the other text fields.
            builder.AddAttribute(102, "oninput", ForwardText(AddressChanged));
            builder.CloseElement();
            builder.AddMarkupContent(103, "\r\n        ");
            // Static hint under the address input; AddMarkupContent inserts it as prepared markup
            // with no binding.
            builder.AddMarkupContent(104, "<div class=\"page-subtitle mt-1\" style=\"font-size: 0.76rem;\">Можна скопіювати повний рядок з паспорта або витягу</div>");
            builder.CloseElement();

            // Closes the outer py-2 container; every OpenElement above must be matched here for
            // the tree to balance.
            builder.CloseElement();
        }

        // Обробник вибору типу паспорта з випадаючого списку
        private async Task OnPassportTypeSelect(ChangeEventArgs e)
        {
            // The value is the enum name sent by the chosen option; if it fails to parse, no
            // callback fires and the parent keeps its current type, whereas a numeric string would
            // also parse under Enum.TryParse.
            if (Enum.TryParse<PassportType>(e.Value?.ToString(), out var val))
            {
                // Awaited so the parent's change, such as showing or hiding UNZR, completes before
                // this handler's task ends.
                await PassportTypeChanged.InvokeAsync(val);
            }
        }

        // Обробник зміни календаря дати видачі
        private async Task OnIssueDateChange(ChangeEventArgs e)
        {
            // DateTime.TryParse uses the current culture; the parsed result carries no time of day
            // beyond what the input sends.
            if (DateTime.TryParse(e.Value?.ToString(), out var dt))
            {
                await PassportIssueDateChanged.InvokeAsync(dt);
            }
            else
            {
                // A cleared picker sends an empty string, which fails to parse and lands here, so
                // the parent's date is reset to null rather than left at the old value.
                await PassportIssueDateChanged.InvokeAsync(null);
            }
        }
    }
}
