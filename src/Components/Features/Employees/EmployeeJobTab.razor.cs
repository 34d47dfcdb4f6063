/*
 * Renders an employee's job-terms tab: position and classifier code, monthly salary, work rate,
 * payment method, and the main-job and disability switches. The render tree is built by hand in
 * BuildRenderTree. Most inputs use binders that write straight into the Employee parameter's
 * properties. The work rate is different: it is only read from WorkRateString and reported back
 * through WorkRateStringChanged, so the parent keeps that value. When Employee.HasOrder is true, a
 * badge and a notice appear, the profession picker is greyed out, most inputs are disabled, and
 * OnProfessionPicked ignores picks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using System.Globalization;

namespace ElbeDor.Components.Features.Employees
{
    public class EmployeeJobTab : ComponentBase
    {
        /// <summary>
        /// The default instance lets the tab render without a value from the parent. Every binder
        /// below assigns into this object's properties rather than keeping local state.
        /// </summary>
        [Parameter] public Employee Employee { get; set; } = new();
        /// <summary>
        /// This string is matched against the option values "1.0", "0.75", "0.5" and "0.25" as
        /// text, not as a number.
        /// </summary>
        [Parameter] public string WorkRateString { get; set; } = "1.0";
        /// <summary>
        /// The component never assigns WorkRateString itself. It only raises this callback with the
        /// chosen option's text, so the select shows a new rate only after the parent passes it
        /// back in.
        /// </summary>
        [Parameter] public EventCallback<string> WorkRateStringChanged { get; set; }

        /// <summary>
        /// Sequence numbers are literal constants that the renderer uses to match frames between
        /// renders. The conditional blocks at 5 and 6 have their own numbers, so toggling the lock
        /// does not shift the frames that follow them.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The lock is read once per render and drives every disabled flag in this pass.
            // OnProfessionPicked checks HasOrder again, because the value may change between a
            // render and a later event.
            var locked = Employee.HasOrder;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "py-2");

            // Header
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center mb-3 flex-wrap gap-2");
            builder.AddMarkupContent(4, "<div class=\"d-flex align-items-center gap-2\"><i class=\"bi bi-briefcase fs-5\" style=\"color: var(--primary-accent, #4285f4);\"></i>\r\n            <h6 class=\"m-0 fw-semibold\" style=\"color: var(--text-main);\">\r\n                Посада та умови праці\r\n            </h6></div>");
            // The lock badge sits inside the header's flex row, next to the title.
            if (locked)
            {
                builder.AddMarkupContent(5, "<span class=\"badge-custom-pill badge-pill-warning\"><i class=\"bi bi-lock-fill me-1\"></i>Зафіксовано наказом про прийняття\r\n            </span>");
            }
            builder.CloseElement();

            // The explanatory notice is a separate block under the header. It is emitted only in
            // the locked state.
            if (locked)
            {
                builder.AddMarkupContent(6, "<div class=\"p-3 mb-4 rounded-3 border d-flex align-items-start gap-3\" style=\"background-color: var(--info-subtle, rgba(0, 188, 212, 0.08)); border-color: rgba(0, 188, 212, 0.25) !important; border-left: 4px solid var(--info, #78d9ec) !important;\"><i class=\"bi bi-info-circle-fill fs-5 flex-shrink-0 mt-0.5\" style=\"color: var(--info, #78d9ec);\"></i>\r\n            <div class=\"small text-secondary\" style=\"font-size: 0.85rem; line-height: 1.45;\">\r\n                Посаду та оклад заблоковано. Для зміни створіть <strong class=\"text-main\">«Наказ про зміну окладу»</strong> або <strong class=\"text-main\">«Наказ про переведення»</strong>. Для виправлення помилки прийому — видаліть первинний наказ у розділі «Кадрові документи».\r\n            </div></div>");
            }

            // Profession picker
            builder.OpenElement(7, "div");
            // ProfessionSelector gets no disabled parameter, so the lock is applied to this
            // wrapper through Bootstrap's pe-none and opacity classes. This only blocks pointer
            // input and dims the picker; the guard in OnProfessionPicked is what keeps the values
            // unchanged.
            builder.AddAttribute(8, "class", "mb-3 " + (locked ? "pe-none opacity-50" : ""));
            builder.OpenComponent<ProfessionSelector>(9);
            builder.AddComponentParameter(10, "SelectedPosition", Employee.Position);
            builder.AddComponentParameter(11, "SelectedCode", Employee.ProfessionCode);
            // The selector reports a (position, code) tuple. Because the callback's receiver is
            // this component, the component re-renders after the handler runs, and the text inputs
            // below then show the picked values.
            builder.AddComponentParameter(12, "OnSelected", EventCallback.Factory.Create<(string, string)>(this, OnProfessionPicked));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(13, "\r\n\r\n    \r\n    ");

            // Position and classifier code
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "row g-3 mb-3");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "col-md-8");
            builder.AddMarkupContent(18, "<label class=\"form-label\">\r\n                Посада працівника <span class=\"text-danger\">*</span></label>\r\n            ");
            builder.OpenElement(19, "input");
            builder.AddAttribute(20, "class", "form-control");
            builder.AddAttribute(21, "placeholder", "напр. Головний бухгалтер");
            builder.AddAttribute(22, "disabled", locked);
            // This is the expanded form of @bind. The current value is formatted into "value", and
            // onchange converts the entered text and assigns it. SetUpdatesAttributeName tells the
            // renderer that the element itself changes "value", so user edits are not overwritten
            // on diff.
            builder.AddAttribute(23, "value", BindConverter.FormatValue(Employee.Position, null));
            builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Employee.Position = value, Employee.Position, null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(25, "\r\n        ");

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "col-md-4");
            builder.AddMarkupContent(28, "<label class=\"form-label\">\r\n                Код КП (Класифікатор)\r\n            </label>\r\n            ");
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "class", "form-control font-monospace");
            builder.AddAttribute(31, "placeholder", "1231.2");
            builder.AddAttribute(32, "disabled", locked);
            // The classifier code is edited as free text. The selector above can overwrite both
            // this field and the position at once.
            builder.AddAttribute(33, "value", BindConverter.FormatValue(Employee.ProfessionCode, null));
            builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Employee.ProfessionCode = value, Employee.ProfessionCode, null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(35, "\r\n\r\n    \r\n    ");

            // Salary, work rate, payment type
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "row g-3 mb-4");

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "col-md-4");
            builder.AddMarkupContent(40, "<label class=\"form-label\">\r\n                Посадовий оклад (грн / місяць) <span class=\"text-danger\">*</span></label>\r\n            ");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "input-group");
            builder.AddMarkupContent(43, "<span class=\"input-group-text font-monospace\">₴</span>\r\n                ");
            builder.OpenElement(44, "input");
            builder.AddAttribute(45, "type", "number");
            builder.AddAttribute(46, "step", "100.00");
            builder.AddAttribute(47, "class", "form-control font-monospace");
            builder.AddAttribute(48, "placeholder", "8000.00");
            builder.AddAttribute(49, "disabled", locked);
            // Invariant culture keeps a '.' decimal separator, which matches what a number input
            // accepts. For example, 8000.5 is written as "8000.5" even under a culture that uses a
            // comma.
            builder.AddAttribute(50, "value", BindConverter.FormatValue(Employee.BaseSalary, CultureInfo.InvariantCulture));
            // The binder parses with the same invariant culture, so values round-trip between
            // formatting and parsing.
            builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, (decimal value) => Employee.BaseSalary = value, Employee.BaseSalary, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n        ");

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "col-md-4");
            builder.AddMarkupContent(55, "<label class=\"form-label\">\r\n                Зайнятість / Ставка\r\n            </label>\r\n            ");
            builder.OpenElement(56, "select");
            builder.AddAttribute(57, "class", "form-select");
            // The select is not bound with a binder. Its value comes from the parameter, and the
            // change handler forwards e.Value as text, or null when no value is present.
            builder.AddAttribute(58, "value", WorkRateString);
            builder.AddAttribute(59, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => WorkRateStringChanged.InvokeAsync(e.Value?.ToString())));
            builder.AddAttribute(60, "disabled", locked);
            builder.OpenElement(61, "option");
            builder.AddAttribute(62, "value", "1.0");
            builder.AddMarkupContent(63, "1.0 (Повна ставка — 8 год/день)");
            builder.CloseElement();
            builder.AddMarkupContent(64, "\r\n                ");
            builder.OpenElement(65, "option");
            builder.AddAttribute(66, "value", "0.75");
            builder.AddMarkupContent(67, "0.75 ставки (6 год/день)");
            builder.CloseElement();
            builder.AddMarkupContent(68, "\r\n                ");
            builder.OpenElement(69, "option");
            builder.AddAttribute(70, "value", "0.5");
            builder.AddMarkupContent(71, "0.5 ставки (4 год/день)");
            builder.CloseElement();
            builder.AddMarkupContent(72, "\r\n                ");
            builder.OpenElement(73, "option");
            builder.AddAttribute(74, "value", "0.25");
            builder.AddMarkupContent(75, "0.25 ставки (2 год/день)");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(76, "\r\n        ");

            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "col-md-4");
            builder.AddMarkupContent(79, "<label class=\"form-label\">\r\n                Спосіб виплати зарплати\r\n            </label>\r\n            ");
            builder.OpenElement(80, "select");
            builder.AddAttribute(81, "class", "form-select fw-medium");
            // The enum is formatted as its member name. The option values at 85 and 89 are enum
            // values, which the renderer also turns into their names, so the current member's
            // option shows as selected.
            builder.AddAttribute(82, "value", BindConverter.FormatValue<SalaryPaymentType>(Employee.PaymentType, null));
            // The binder converts the chosen option's name back into a SalaryPaymentType. This
            // select has no disabled attribute, so the payment method stays editable even while
            // the tab is locked.
            builder.AddAttribute(83, "onchange", EventCallback.Factory.CreateBinder<SalaryPaymentType>(this, value => Employee.PaymentType = value, Employee.PaymentType, null));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(84, "option");
            builder.AddAttribute(85, "value", SalaryPaymentType.Cash);
            builder.AddMarkupContent(86, "Готівкою");
            builder.CloseElement();
            builder.AddMarkupContent(87, "\r\n                ");
            builder.OpenElement(88, "option");
            builder.AddAttribute(89, "value", SalaryPaymentType.BankCard);
            builder.AddMarkupContent(90, "На картку");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(91, "\r\n\r\n    <hr class=\"my-4\" style=\"border-color: var(--card-border, #2e3135); opacity: 1;\">\r\n\r\n    \r\n    ");

            // Main job and disability switches
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "row g-3");

            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "col-md-6");
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "p-3 rounded-3 border h-100 d-flex flex-column justify-content-between");
            builder.AddAttribute(98, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "form-check form-switch mb-1 d-flex align-items-center gap-2");
            builder.OpenElement(101, "input");
            builder.AddAttribute(102, "class", "form-check-input");
            builder.AddAttribute(103, "type", "checkbox");
            builder.AddAttribute(104, "id", "isMainJobSwitch");
            builder.AddAttribute(105, "disabled", locked);
            builder.AddAttribute(106, "style", "cursor: pointer;");
            // The checkbox's "checked" state is bound the same way as the text inputs.
            // SetUpdatesAttributeName at 178 names "checked" instead of "value".
            builder.AddAttribute(107, "checked", BindConverter.FormatValue(Employee.IsMainJob, null));
            builder.AddAttribute(108, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => Employee.IsMainJob = value, Employee.IsMainJob, null));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(109, "\r\n                    ");
            builder.OpenElement(110, "label");
            builder.AddAttribute(111, "class", "form-check-label fw-semibold small");
            builder.AddAttribute(112, "for", "isMainJobSwitch");
            builder.AddAttribute(113, "style", "color: var(--text-main); cursor: pointer;");
            // The label text follows the current flag. Toggling the switch re-renders it at once,
            // for example from main job to part-time wording.
            builder.AddContent(114, Employee.IsMainJob ? "Основне місце роботи" : "Робота за сумісництвом");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(115, "\r\n                ");
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "page-subtitle mt-1");
            builder.AddAttribute(118, "style", "font-size: 0.78rem; line-height: 1.35;");
            // This hint is display text only. No contribution amount is calculated in this
            // component.
            builder.AddContent(119, Employee.IsMainJob
                ? "Діє вимога доплати ЄСВ до мінімального страхового внеску."
                : "ЄСВ нараховується виключно на фактичну суму доходу без дотяжки.");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(120, "\r\n\r\n        \r\n        ");

            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "col-md-6");
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "p-3 rounded-3 border h-100 d-flex flex-column justify-content-between");
            builder.AddAttribute(125, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "form-check form-switch mb-1 d-flex align-items-center gap-2");
            // Unlike the main-job switch, this input receives no disabled attribute, so the
            // disability flag can change regardless of the lock.
            builder.OpenElement(128, "input");
            builder.AddAttribute(129, "class", "form-check-input");
            builder.AddAttribute(130, "type", "checkbox");
            builder.AddAttribute(131, "id", "isDisabledSwitch");
            builder.AddAttribute(132, "style", "cursor: pointer;");
            builder.AddAttribute(133, "checked", BindConverter.FormatValue(Employee.IsDisabled, null));
            builder.AddAttribute(134, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => Employee.IsDisabled = value, Employee.IsDisabled, null));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(135, "\r\n                    ");
            builder.OpenElement(136, "label");
            builder.AddAttribute(137, "class", "form-check-label fw-semibold small");
            builder.AddAttribute(138, "for", "isDisabledSwitch");
            builder.AddAttribute(139, "style", "color: var(--text-main); cursor: pointer;");
            // Both labels append a title from TaxConstants, so the shown rate names come from that
            // class rather than from this component.
            builder.AddContent(140, Employee.IsDisabled
                ? "Особа з інвалідністю (" + TaxConstants.EsvDisabledTitle + ")"
                : "Звичайний працівник (" + TaxConstants.EsvTitle + ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(141, "\r\n                ");
            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "page-subtitle mt-1");
            builder.AddAttribute(144, "style", "font-size: 0.78rem; line-height: 1.35;");
            // The subtitle repeats the same TaxConstants titles. It switches between the
            // reduced-rate wording and the base-rate wording.
            builder.AddContent(145, Employee.IsDisabled
                ? "Застосовується пільгова ставка " + TaxConstants.EsvDisabledTitle + " згідно з довідкою МСЕК."
                : "Застосовується базова ставка " + TaxConstants.EsvTitle + ".");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // These two closes end the switches row and the root div opened at sequence 0. Every
            // OpenElement above must have a matching close for the tree to stay balanced.
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Called by ProfessionSelector with a position and code pair; unless a hiring order locks
        /// them, both values are stored as given, including null or empty ones.
        /// </summary>
        private void OnProfessionPicked((string position, string code) data)
        {
            // The lock is checked at the moment of the call, so a pick that arrives while an order
            // exists leaves Position and ProfessionCode untouched.
            if (Employee.HasOrder) return;
            // Position and code are written together, so the two stored fields always come from
            // the same selection.
            Employee.Position = data.position;
            Employee.ProfessionCode = data.code;
        }
    }
}
