/*
 * Shows a small round button that, when clicked, opens a floating card with a read-only breakdown
 * of one MonthlyPayroll record: accruals for days worked, any supplements, gross pay, deductions,
 * net pay and the employer social contribution. The only state is isOpen plus the card position,
 * both set by the click handlers; Blazor re-renders after each EventCallback, and BuildRenderTree
 * then emits or omits the backdrop and card. Every monetary amount is read from Payroll as stored
 * and is never recalculated here. The fallback properties (rate, norm days, tax percentages)
 * change only the labels and the formula text.
 */
using System;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Domain;

namespace ElbeDor.Components.Features.Payroll.Salary
{
    /// <summary>
    /// Popover component for a single payroll record. It keeps no data of its own beyond whether
    /// the card is open and where it sits on screen.
    /// </summary>
    public class PayrollSalaryBreakdownPopover : ComponentBase
    {
        /// <summary>
        /// Must be non-null by the time the component first renders, because the computed
        /// properties and BuildRenderTree read its members without a null check. EditorRequired
        /// only raises a tooling warning and does not enforce this at runtime.
        /// </summary>
        [Parameter, EditorRequired]
        public MonthlyPayroll Payroll { get; set; }

        /// <summary>
        /// Controls whether the backdrop and card are part of the render tree. TogglePopover sets
        /// or clears it, and Close clears it.
        /// </summary>
        private bool isOpen = false;
        /// <summary>
        /// Viewport pixel coordinates used in the card's fixed-position style. They are written
        /// only when the card opens, so a re-render while it is open keeps the card in place.
        /// </summary>
        private double posX = 0;
        private double posY = 0;

        // Витягуємо параметри (з підставленням fallback-значень, якщо значення не задані)
        private decimal baseSalary => Payroll.Employee?.BaseSalary ?? 0m;
        /// <summary>
        /// The pattern match rejects both a missing value and a non-positive one. For example, a
        /// rate of 0.5 stays 0.5, while null, 0 or -1 all display as 1.
        /// </summary>
        private decimal workRate => (Payroll.Employee?.WorkRate is decimal rate && rate > 0) ? rate : 1.0m;
        /// <summary>
        /// Clamped to at least 1, so the formula line never shows a divisor of zero. A NormDays of
        /// 0 is displayed as 1, while WorkedDays is still shown unchanged.
        /// </summary>
        private int normDays => Payroll.NormDays > 0 ? Payroll.NormDays : 1;

        /// <summary>
        /// A rate of zero or below is replaced by a default only in the percentage label. The
        /// deducted amount shown beside it still comes from Payroll.Pdfo. The same rule holds for
        /// the two properties that follow.
        /// </summary>
        private decimal appliedPdfo => Payroll.AppliedPdfoRate > 0 ? Payroll.AppliedPdfoRate : 18.0m;
        private decimal appliedVz => Payroll.AppliedVzRate > 0 ? Payroll.AppliedVzRate : 5.0m;
        private decimal appliedEsv => Payroll.AppliedEsvRate > 0 ? Payroll.AppliedEsvRate : 22.0m;

        // Перевіряємо, чи є якісь із доплат або компенсацій для рендерингу блоку
        private bool HasSupplements =>
            Payroll.MinWageSupplement > 0 ||
            Payroll.IndexationAmount > 0 ||
            Payroll.SickPayEmployer > 0 ||
            Payroll.SickPayPfu > 0 ||
            Payroll.VacationPay > 0 ||
            Payroll.VacationCompensation > 0;

        /// <summary>
        /// Acts as the bubble button's click handler. A click while open closes the card. A click
        /// while closed records a position derived from the mouse's viewport coordinates, then
        /// opens the card.
        /// </summary>
        private void TogglePopover(MouseEventArgs e)
        {
            // Returns before the position is recalculated, so closing never moves the card.
            if (isOpen) { isOpen = false; return; }

            // Позиціюємо картку зліва від мишки, щоб вона не вилазила за краї екрана
            posX = Math.Max(15, e.ClientX - 340);
            // The left edge sits 340px left of the cursor and never below 15. The top sits 80px
            // above the cursor, clamped to the range 20–520. For example, a click at (500, 700)
            // gives left 160 and top 520, and a click at (200, 50) gives left 15 and top 20.
            posY = Math.Max(20, Math.Min(e.ClientY - 80, 520));
            isOpen = true;
        }

        /// <summary>
        /// Shared by the full-screen backdrop and the header close button. Clicking either one
        /// hides the card without changing the stored position.
        /// </summary>
        private void Close() => isOpen = false;

        /// <summary>
        /// The integer passed first to each builder call is a sequence number that Blazor's diffing
        /// uses to match frames between renders. Each number must stay fixed to its place in the
        /// code, including inside the conditional blocks, and new frames need their own unused
        /// numbers.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "d-inline-flex align-items-center");
            __builder.OpenElement(2, "button");
            __builder.AddAttribute(3, "type", "button");
            // Adds the active class while the card is open, so the bubble keeps its hover colours
            // as an open indicator.
            __builder.AddAttribute(4, "class", "btn-calc-bubble " + (isOpen ? "active" : ""));
            __builder.AddAttribute(5, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, TogglePopover));
            // Stops the click from bubbling to enclosing elements, so a parent row or cell handler
            // does not fire when the bubble is toggled.
            __builder.AddEventStopPropagationAttribute(6, "onclick", true);
            __builder.AddAttribute(7, "title", "Деталізація розрахунку заробітної плати");
            __builder.AddMarkupContent(8, "<i class=\"bi bi-chat-left-dots\"></i>");
            __builder.CloseElement();
            // The backdrop and the card exist in the DOM only while open, so closing removes them
            // entirely rather than hiding them.
            if (isOpen) {
            // Transparent, fixed, full-viewport layer placed below the card (z-index 2090 against
            // 2100). Any click outside the card lands here and calls Close.
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "calc-popover-backdrop");
            __builder.AddAttribute(11, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Close));
            __builder.AddEventStopPropagationAttribute(12, "onclick", true);
            __builder.CloseElement();

            // The card is a sibling of the backdrop, not its child, so clicks inside the card
            // never reach the backdrop's close handler.
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "calc-popover-card shadow-lg");
            // Invariant culture keeps a dot as the decimal separator. A culture such as Ukrainian
            // would write a comma, which CSS would not accept as a length.
            __builder.AddAttribute(15, "style", "top: " + posY.ToString(CultureInfo.InvariantCulture) + "px; left: " + posX.ToString(CultureInfo.InvariantCulture) + "px;");
            // Stops clicks anywhere inside the card, including text selection clicks, from
            // bubbling to ancestor handlers.
            __builder.AddEventStopPropagationAttribute(16, "onclick", true);

            // --- 1. ЗАГОЛОВОК ---
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "d-flex justify-content-between align-items-center pb-2 mb-2 border-bottom");
            __builder.AddAttribute(19, "style", "border-color: var(--card-border) !important;");
            // Static header markup is written as a single prebuilt fragment. The close button
            // follows as a real element because it needs an event handler.
            __builder.AddMarkupContent(20, "<div class=\"d-flex align-items-center gap-1.5\"><i class=\"bi bi-calculator text-primary fs-6\"></i>\r\n                    <span class=\"fw-bold small text-main font-monospace\" style=\"font-size: 0.8rem; letter-spacing: 0.3px;\">\r\n                        РОЗРАХУНОК ЗАРПЛАТИ\r\n                    </span></div>\r\n                ");
            __builder.OpenElement(21, "button");
            __builder.AddAttribute(22, "type", "button");
            __builder.AddAttribute(23, "class", "btn-popover-close");
            __builder.AddAttribute(24, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Close));
            __builder.AddAttribute(25, "title", "Закрити");
            __builder.AddMarkupContent(26, "<i class=\"bi bi-x-lg\"></i>");
            __builder.CloseElement();
            __builder.CloseElement();

            // --- 2. БЛОК: НАРАХУВАННЯ ---
            __builder.AddMarkupContent(27, "\r\n\r\n            \r\n            ");
            __builder.OpenElement(28, "div");
            __builder.AddAttribute(29, "class", "calc-section");

            //   Посадовий оклад:          4000.00 ₴
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "class", "calc-row");
            __builder.AddMarkupContent(32, "<span class=\"calc-label\">Посадовий оклад:</span>\r\n                    ");
            __builder.OpenElement(33, "span");
            __builder.AddAttribute(34, "class", "calc-val text-main font-monospace");
            // N2 uses the current culture, so grouping and decimal separators follow the server or
            // browser culture rather than a fixed format.
            __builder.AddContent(35, baseSalary.ToString("N2"));
            __builder.AddMarkupContent(36, " ₴");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(37, "\r\n                ");

            //   Кількість ставок:          1.0
            __builder.OpenElement(38, "div");
            __builder.AddAttribute(39, "class", "calc-row");
            __builder.AddMarkupContent(40, "<span class=\"calc-label\">Кількість ставок:</span>\r\n                    ");
            __builder.OpenElement(41, "span");
            __builder.AddAttribute(42, "class", "calc-val text-main font-monospace");
            // The "0.##" format drops trailing zeros, so 1.0 prints as "1" and 0.75 prints as
            // "0.75".
            __builder.AddContent(43, workRate.ToString("0.##"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(44, "\r\n                ");

            //   Відпрацьовано / Норма:     18 з 22 роб. дн.
            __builder.OpenElement(45, "div");
            __builder.AddAttribute(46, "class", "calc-row");
            __builder.AddMarkupContent(47, "<span class=\"calc-label\">Відпрацьовано / Норма:</span>\r\n                    ");
            __builder.OpenElement(48, "span");
            __builder.AddAttribute(49, "class", "calc-val text-main font-monospace");
            __builder.OpenElement(50, "strong");
            // WorkedDays is printed as stored, while the norm beside it uses the clamped normDays
            // value.
            __builder.AddContent(51, Payroll.WorkedDays);
            __builder.CloseElement();
            __builder.AddMarkupContent(52, " з ");
            __builder.OpenElement(53, "strong");
            __builder.AddContent(54, normDays);
            __builder.CloseElement();
            __builder.AddMarkupContent(55, " роб. дн.\r\n                    ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(56, "\r\n\r\n                \r\n                ");

            //   (2500.00 × 1.0 / 22) × 18 = 2045.45 ₴
            __builder.OpenElement(57, "div");
            // Builds the displayed formula from the fallback-adjusted values. With salary 2500,
            // rate 1, norm 22 and 18 worked days, it reads "(2,500 × 1 / 22) × 18 =". The salary
            // is rounded to whole units here.
            __builder.AddAttribute(58, "class", "calc-formula-box mt-1.5 p-2 rounded-2");
            __builder.OpenElement(59, "div");
            __builder.AddAttribute(60, "class", "text-secondary small");
            __builder.AddAttribute(61, "style", "font-size: 0.72rem; line-height: 1.3;");
            __builder.AddMarkupContent(62, "\r\n                        (");
            __builder.AddContent(63, baseSalary.ToString("N0"));
            __builder.AddMarkupContent(64, " × ");
            __builder.AddContent(65, workRate.ToString("0.##"));
            __builder.AddContent(66, " / ");
            __builder.AddContent(67, normDays);
            __builder.AddMarkupContent(68, ") × ");
            __builder.AddContent(69, Payroll.WorkedDays);
            __builder.AddMarkupContent(70, " =\r\n                    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(71, "\r\n                    ");
            __builder.OpenElement(72, "div");
            __builder.AddAttribute(73, "class", "fw-bold font-monospace text-primary text-end");
            __builder.AddAttribute(74, "style", "font-size: 0.86rem;");
            // The result is Payroll.SalaryForWorkedDays as stored, not computed from the formula
            // above. If fallbacks were applied, the two may not agree.
            __builder.AddContent(75, Payroll.SalaryForWorkedDays.ToString("N2"));
            __builder.AddMarkupContent(76, " ₴\r\n                    ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            //   Доплати та компенсації (МЗП, індексація, лікарняні, відпускні)
            if (HasSupplements) {
            __builder.OpenElement(77, "div");
            __builder.AddAttribute(78, "class", "calc-section mt-2 pt-2 border-top");
            __builder.AddAttribute(79, "style", "border-color: var(--card-border) !important;");
            __builder.AddMarkupContent(80, "<span class=\"calc-sub-header\">Доплати та компенсації:</span>");
            // Each supplement row follows the same pattern: it renders only for a positive amount,
            // shown with an explicit "+" sign and the current culture's N2 format.
            if (Payroll.MinWageSupplement > 0) {
            __builder.OpenElement(81, "div");
            __builder.AddAttribute(82, "class", "calc-row");
            __builder.AddMarkupContent(83, "<span class=\"calc-label text-warning\">Доплата до МЗП:</span>\r\n                            ");
            __builder.OpenElement(84, "span");
            __builder.AddAttribute(85, "class", "calc-val font-monospace text-warning");
            __builder.AddContent(86, "+");
            __builder.AddContent(87, Payroll.MinWageSupplement.ToString("N2"));
            __builder.AddMarkupContent(88, " ₴");
            __builder.CloseElement();
            __builder.CloseElement();
            }
            if (Payroll.IndexationAmount > 0) {
            __builder.OpenElement(89, "div");
            __builder.AddAttribute(90, "class", "calc-row");
            __builder.AddMarkupContent(91, "<span class=\"calc-label text-primary\">Індексація зарплати:</span>\r\n                            ");
            __builder.OpenElement(92, "span");
            __builder.AddAttribute(93, "class", "calc-val font-monospace text-primary");
            __builder.AddContent(94, "+");
            __builder.AddContent(95, Payroll.IndexationAmount.ToString("N2"));
            __builder.AddMarkupContent(96, " ₴");
            __builder.CloseElement();
            __builder.CloseElement();
            }
            if (Payroll.SickPayEmployer > 0) {
            __builder.OpenElement(97, "div");
            __builder.AddAttribute(98, "class", "calc-row");
            __builder.AddMarkupContent(99, "<span class=\"calc-label\">Лікарняні (фірма, 1–5 дн):</span>\r\n                            ");
            __builder.OpenElement(100, "span");
            __builder.AddAttribute(101, "class", "calc-val font-monospace text-main");
            __builder.AddContent(102, "+");
            __builder.AddContent(103, Payroll.SickPayEmployer.ToString("N2"));
            __builder.AddMarkupContent(104, " ₴");
            __builder.CloseElement();
            __builder.CloseElement();
            }
            if (Payroll.SickPayPfu > 0) {
            __builder.OpenElement(105, "div");
            __builder.AddAttribute(106, "class", "calc-row");
            __builder.AddMarkupContent(107, "<span class=\"calc-label\">Лікарняні (ПФУ, з 6 дн):</span>\r\n                            ");
            __builder.OpenElement(108, "span");
            __builder.AddAttribute(109, "class", "calc-val font-monospace text-main");
            __builder.AddContent(110, "+");
            __builder.AddContent(111, Payroll.SickPayPfu.ToString("N2"));
            __builder.AddMarkupContent(112, " ₴");
            __builder.CloseElement();
            __builder.CloseElement();
            }
            if (Payroll.VacationPay > 0) {
            __builder.OpenElement(113, "div");
            __builder.AddAttribute(114, "class", "calc-row");
            __builder.AddMarkupContent(115, "<span class=\"calc-label\">Відпускні:</span>\r\n                            ");
            __builder.OpenElement(116, "span");
            __builder.AddAttribute(117, "class", "calc-val font-monospace text-main");
            __builder.AddContent(118, "+");
            __builder.AddContent(119, Payroll.VacationPay.ToString("N2"));
            __builder.AddMarkupContent(120, " ₴");
            __builder.CloseElement();
            __builder.CloseElement();
            }
            if (Payroll.VacationCompensation > 0) {
            __builder.OpenElement(121, "div");
            __builder.AddAttribute(122, "class", "calc-row");
            __builder.AddMarkupContent(123, "<span class=\"calc-label text-success\">Компенсація відпустки:</span>\r\n                            ");
            __builder.OpenElement(124, "span");
            __builder.AddAttribute(125, "class", "calc-val font-monospace text-success");
            __builder.AddContent(126, "+");
            __builder.AddContent(127, Payroll.VacationCompensation.ToString("N2"));
            __builder.AddMarkupContent(128, " ₴");
            __builder.CloseElement();
            __builder.CloseElement();
            }
            // Closes the supplements section opened at the start of this conditional block. It
            // must stay inside the HasSupplements branch so the element nesting balances.
            __builder.CloseElement();
            }

            //   Всього нараховано: 2200.50 ₴
            __builder.OpenElement(129, "div");
            __builder.AddAttribute(130, "class", "calc-total-row my-2 p-2 rounded-2 d-flex justify-content-between align-items-center");
            __builder.AddMarkupContent(131, "<span class=\"fw-bold small text-main\">Всього нараховано (Gross):</span>\r\n                ");
            __builder.OpenElement(132, "span");
            __builder.AddAttribute(133, "class", "fw-bold font-monospace fs-6");
            __builder.AddAttribute(134, "style", "color: var(--primary-accent, #4285f4);");
            // GrossSalary is shown exactly as stored. It is not summed from the rows above here,
            // so any mismatch would have to originate in the payroll data.
            __builder.AddContent(135, Payroll.GrossSalary.ToString("N2"));
            __builder.AddMarkupContent(136, " ₴\r\n                ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(137, "\r\n\r\n            \r\n            ");

            // --- 3. БЛОК: УТРИМАННЯ ---
            __builder.OpenElement(138, "div");
            // The deductions section holds the tax rows, the optional advance and alimony rows,
            // and the net total, all within one flex column.
            __builder.AddAttribute(139, "class", "calc-section pt-1");

            //   ПДФО (18.0%):              -275.55 ₴
            __builder.OpenElement(140, "div");
            __builder.AddAttribute(141, "class", "calc-row");
            __builder.OpenElement(142, "span");
            __builder.AddAttribute(143, "class", "calc-label");
            // The label combines fixed text with the applied percentage. A stored rate of 0 still
            // shows the default percentage, even if Payroll.Pdfo is 0.
            __builder.AddMarkupContent(144, "ПДФО (");
            __builder.AddContent(145, appliedPdfo.ToString("0.##"));
            __builder.AddContent(146, "%):");
            __builder.CloseElement();
            __builder.AddMarkupContent(147, "\r\n                    ");
            __builder.OpenElement(148, "span");
            __builder.AddAttribute(149, "class", "calc-val font-monospace");
            __builder.AddAttribute(150, "style", "color: var(--danger, #f28b82);");
            // The minus sign is prepended as text, so the stored amount is expected to be
            // non-negative. A negative value would display as "--".
            __builder.AddContent(151, "-");
            __builder.AddContent(152, Payroll.Pdfo.ToString("N2"));
            __builder.AddMarkupContent(153, " ₴");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(154, "\r\n                ");

            //   Збір (ВЗ) (5.0%):              -110.02 ₴
            __builder.OpenElement(155, "div");
            __builder.AddAttribute(156, "class", "calc-row");
            __builder.OpenElement(157, "span");
            __builder.AddAttribute(158, "class", "calc-label");
            __builder.AddMarkupContent(159, "Військовий збір (");
            __builder.AddContent(160, appliedVz.ToString("0.##"));
            __builder.AddContent(161, "%):");
            __builder.CloseElement();
            __builder.AddMarkupContent(162, "\r\n                    ");
            __builder.OpenElement(163, "span");
            __builder.AddAttribute(164, "class", "calc-val font-monospace");
            __builder.AddAttribute(165, "style", "color: var(--warning, #fdd663);");
            __builder.AddContent(166, "-");
            __builder.AddContent(167, Payroll.Vz.ToString("N2"));
            __builder.AddMarkupContent(168, " ₴");
            __builder.CloseElement();
            __builder.CloseElement();

            //   Виплачений аванс:        -1000.00 ₴
            if (Payroll.AdvanceAmount > 0) {
            __builder.OpenElement(169, "div");
            __builder.AddAttribute(170, "class", "calc-row");
            __builder.AddMarkupContent(171, "<span class=\"calc-label\">Виплачений аванс:</span>\r\n                        ");
            __builder.OpenElement(172, "span");
            __builder.AddAttribute(173, "class", "calc-val font-monospace");
            __builder.AddAttribute(174, "style", "color: var(--danger, #f28b82);");
            __builder.AddContent(175, "-");
            __builder.AddContent(176, Payroll.AdvanceAmount.ToString("N2"));
            __builder.AddMarkupContent(177, " ₴");
            __builder.CloseElement();
            __builder.CloseElement();
            }

            //   Утримані аліменти:       -... ₴
            if (Payroll.AlimonyAmount > 0) {
            __builder.OpenElement(178, "div");
            __builder.AddAttribute(179, "class", "calc-row");
            __builder.AddMarkupContent(180, "<span class=\"calc-label\">Утримано аліментів:</span>\r\n                        ");
            __builder.OpenElement(181, "span");
            __builder.AddAttribute(182, "class", "calc-val font-monospace");
            __builder.AddAttribute(183, "style", "color: var(--danger, #f28b82);");
            __builder.AddContent(184, "-");
            __builder.AddContent(185, Payroll.AlimonyAmount.ToString("N2"));
            __builder.AddMarkupContent(186, " ₴");
            __builder.CloseElement();
            __builder.CloseElement();
            }

            //   До виплати (Net): 915.98 ₴
            __builder.OpenElement(187, "div");
            __builder.AddAttribute(188, "class", "calc-row mt-1 pt-1 border-top");
            __builder.AddAttribute(189, "style", "border-color: var(--card-border) !important;");
            __builder.AddMarkupContent(190, "<span class=\"fw-bold small text-main\">До виплати (Net):</span>\r\n                    ");
            __builder.OpenElement(191, "span");
            __builder.AddAttribute(192, "class", "fw-bold font-monospace");
            __builder.AddAttribute(193, "style", "color: var(--success, #81c995);");
            // NetSalary is taken from Payroll as stored. It is not derived here from gross minus
            // the deductions listed above.
            __builder.AddContent(194, Payroll.NetSalary.ToString("N2"));
            __builder.AddMarkupContent(195, " ₴\r\n                    ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            // --- 4. БЛОК: СОЦІАЛЬНИЙ ВНЕСОК ЄСВ (РОБОТОДАВЕЦЬ) ---
            __builder.AddMarkupContent(196, "\r\n\r\n            \r\n            ");
            // The employer contribution footer stays inside the card but sits outside the
            // deductions section, since it is not taken from the employee's pay.
            __builder.OpenElement(197, "div");
            __builder.AddAttribute(198, "class", "mt-2 pt-1.5 border-top d-flex justify-content-between align-items-center small font-monospace");
            __builder.AddAttribute(199, "style", "border-color: var(--card-border) !important; font-size: 0.72rem; color: var(--text-muted);");

            //   ЄСВ роботодавця (22%): 120.30 ₴
            __builder.OpenElement(200, "span");
            __builder.AddMarkupContent(201, "ЄСВ роботодавця (");
            __builder.AddContent(202, appliedEsv.ToString("0.##"));
            __builder.AddContent(203, "%):");
            __builder.CloseElement();
            __builder.AddMarkupContent(204, "\r\n                ");
            __builder.OpenElement(205, "span");
            // The displayed total includes the top-up. For example, Esv 1100 and EsvDiff 230 show
            // "1,330.00 ₴" followed by "(+230.00)".
            __builder.AddContent(206, (Payroll.Esv + Payroll.EsvDiff).ToString("N2"));
            __builder.AddMarkupContent(207, " ₴\r\n");
            // The top-up part is shown separately only when positive, with a tooltip naming it.
            if (Payroll.EsvDiff > 0) {
            __builder.OpenElement(208, "span");
            __builder.AddAttribute(209, "class", "text-warning");
            __builder.AddAttribute(210, "title", "Дотяжка до мінімального внеску");
            __builder.AddContent(211, "(+");
            __builder.AddContent(212, Payroll.EsvDiff.ToString("N2"));
            __builder.AddContent(213, ")");
            __builder.CloseElement();
            }
            // Closes, in order, the value span, the footer row, the card, and then (outside the
            // isOpen branch) the outer wrapper opened before the bubble button.
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(214, "\r\n\r\n");
            // The style block is emitted on every render of every instance, outside the isOpen
            // branch, so the bubble button is styled even while the card is closed. The z-index
            // values here must keep the card above the backdrop.
            __builder.AddMarkupContent(215, "<style>\r\n    /* Кнопка-бульбашка */\r\n    .btn-calc-bubble {\r\n        width: 22px;\r\n        height: 22px;\r\n        border-radius: 50%;\r\n        border: 1px solid var(--card-border, #3c4045);\r\n        background: var(--control-bg, #282a2c);\r\n        color: var(--primary-accent, #4285f4);\r\n        display: inline-flex;\r\n        align-items: center;\r\n        justify-content: center;\r\n        font-size: 0.72rem;\r\n        cursor: pointer;\r\n        padding: 0;\r\n        margin-left: 4px;\r\n        flex-shrink: 0;\r\n        transition: all 0.15s ease;\r\n    }\r\n\r\n    .btn-calc-bubble:hover, .btn-calc-bubble.active {\r\n        background-color: var(--primary, #1a73e8);\r\n        border-color: var(--primary, #1a73e8);\r\n        color: #ffffff;\r\n        transform: scale(1.08);\r\n    }\r\n\r\n    /* Фоновий клік-оверлей для закриття */\r\n    .calc-popover-backdrop {\r\n        position: fixed;\r\n        inset: 0;\r\n        z-index: 2090;\r\n        background: transparent;\r\n    }\r\n\r\n    /* Картка з розрахунком */\r\n    .calc-popover-card {\r\n        position: fixed;\r\n        width: 330px;\r\n        background-color: var(--card-bg, #1e1f20);\r\n        border: 1px solid var(--card-border, #3c4045);\r\n        border-radius: 12px;\r\n        padding: 12px 14px;\r\n        z-index: 2100;\r\n        box-shadow: 0 12px 36px rgba(0, 0, 0, 0.45);\r\n        animation: popoverFadeIn 0.12s ease-out;\r\n        user-select: text;\r\n    }\r\n\r\n    @keyframes popoverFadeIn {\r\n        from {\r\n            opacity: 0;\r\n            transform: scale(0.96) translateY(-4px);\r\n        }\r\n        to {\r\n            opacity: 1;\r\n            transform: scale(1) translateY(0);\r\n        }\r\n    }\r\n\r\n    .btn-popover-close {\r\n        background: transparent;\r\n        border: none;\r\n        color: var(--text-muted);\r\n        font-size: 0.75rem;\r\n        cursor: pointer;\r\n        padding: 0 4px;\r\n        line-height: 1;\r\n    }\r\n\r\n    .btn-popover-close:hover {\r\n        color: var(--text-main);\r\n    }\r\n\r\n    .calc-section {\r\n        display: flex;\r\n        flex-direction: column;\r\n        gap: 3px;\r\n    }\r\n\r\n    .calc-row {\r\n        display: flex;\r\n        justify-content: space-between;\r\n        align-items: center;\r\n        font-size: 0.76rem;\r\n    }\r\n\r\n    .calc-label {\r\n        color: var(--text-secondary);\r\n    }\r\n\r\n    .calc-val {\r\n        font-weight: 500;\r\n    }\r\n\r\n    .calc-formula-box {\r\n        background-color: var(--control-bg, rgba(255, 255, 255, 0.04));\r\n        border: 1px solid var(--card-border, rgba(255, 255, 255, 0.08));\r\n    }\r\n\r\n    .calc-sub-header {\r\n        font-size: 0.7rem;\r\n        font-weight: 600;\r\n        text-transform: uppercase;\r\n        letter-spacing: 0.3px;\r\n        color: var(--text-muted);\r\n        margin-bottom: 2px;\r\n        display: block;\r\n    }\r\n\r\n    .calc-total-row {\r\n        background-color: var(--primary-subtle, rgba(66, 133, 244, 0.1));\r\n        border: 1px solid rgba(66, 133, 244, 0.25);\r\n    }\r\n</style>");
        }
    }
}
