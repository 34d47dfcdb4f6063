/*
 * Shows three summary cards in a row: total income, total expense and net balance. Each card
 * prints a decimal parameter formatted with "N2" and followed by a hryvnia sign. The parent
 * supplies all three values, and the component does no arithmetic of its own, so NetBalance is
 * shown exactly as passed in. An inline style block lays the cards out as a three-column grid that
 * becomes one column at widths of 768px or less. Colors come from CSS variables, with hex
 * fallbacks for when a variable is not defined.
 */
using Microsoft.AspNetCore.Components;

namespace ElbeDor.Components.Features.BankStatements;

public class BankSummaryCards : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "bank-stats-grid");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "summary-stat-card p-3 d-flex flex-column justify-content-between");
        __builder.AddMarkupContent(4, "<div class=\"d-flex justify-content-between align-items-center mb-2\"><span class=\"text-secondary fw-semibold text-uppercase font-monospace\" style=\"font-size: 0.74rem; letter-spacing: 0.4px;\">\r\n                Всього прихід\r\n            </span>\r\n            <div class=\"d-flex align-items-center justify-content-center rounded-3\" style=\"width: 36px; height: 36px; background-color: var(--success-subtle, rgba(52, 168, 83, 0.12)); color: var(--success, #81c995);\"><i class=\"bi bi-arrow-down-left fs-5\"></i></div></div>\r\n        ");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "font-monospace fw-bold fs-4 user-select-text");
        __builder.AddAttribute(7, "style", "color: var(--success, #81c995); line-height: 1.2;");
        // The plus sign is fixed markup and does not depend on TotalIncome, so this card expects
        // the parent to pass a non-negative amount.
        __builder.AddMarkupContent(8, "\r\n            +");
        // "N2" gives two decimal places with the current culture's separators. For example,
        // 12345.6 shows as "12,345.60" under an English culture, and other cultures use their own
        // separators.
        __builder.AddContent(9, TotalIncome.ToString("N2"));
        __builder.AddContent(10, " ");
        __builder.AddMarkupContent(11, "<span class=\"fs-6 fw-normal text-muted\">₴</span>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\r\n\r\n    \r\n    ");
        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "summary-stat-card p-3 d-flex flex-column justify-content-between");
        __builder.AddMarkupContent(15, "<div class=\"d-flex justify-content-between align-items-center mb-2\"><span class=\"text-secondary fw-semibold text-uppercase font-monospace\" style=\"font-size: 0.74rem; letter-spacing: 0.4px;\">\r\n                Всього розхід\r\n            </span>\r\n            <div class=\"d-flex align-items-center justify-content-center rounded-3\" style=\"width: 36px; height: 36px; background-color: var(--danger-subtle, rgba(234, 67, 53, 0.12)); color: var(--danger, #f28b82);\"><i class=\"bi bi-arrow-up-right fs-5\"></i></div></div>\r\n        ");
        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "font-monospace fw-bold fs-4 user-select-text");
        __builder.AddAttribute(18, "style", "color: var(--danger, #f28b82); line-height: 1.2;");
        // As with income, the minus sign is fixed text, so TotalExpense is expected as a positive
        // magnitude: 800 shows as "-800.00".
        __builder.AddMarkupContent(19, "\r\n            -");
        __builder.AddContent(20, TotalExpense.ToString("N2"));
        __builder.AddContent(21, " ");
        __builder.AddMarkupContent(22, "<span class=\"fs-6 fw-normal text-muted\">₴</span>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(23, "\r\n\r\n    \r\n    ");
        __builder.OpenElement(24, "div");
        __builder.AddAttribute(25, "class", "summary-stat-card p-3 d-flex flex-column justify-content-between");
        __builder.AddMarkupContent(26, "<div class=\"d-flex justify-content-between align-items-center mb-2\"><span class=\"text-secondary fw-semibold text-uppercase font-monospace\" style=\"font-size: 0.74rem; letter-spacing: 0.4px;\">\r\n                Чисте сальдо\r\n            </span>\r\n            <div class=\"d-flex align-items-center justify-content-center rounded-3\" style=\"width: 36px; height: 36px; background-color: var(--primary-subtle, rgba(66, 133, 244, 0.12)); color: var(--primary-accent, #8ab4f8);\"><i class=\"bi bi-wallet2 fs-5\"></i></div></div>\r\n        ");
        __builder.OpenElement(27, "div");
        __builder.AddAttribute(28, "class", "font-monospace fw-bold fs-4 user-select-text");
        // Zero and positive balances get the primary accent color, and only strictly negative
        // balances switch to the danger color.
        __builder.AddAttribute(29, "style", "color: " + (NetBalance >= decimal.Zero ? "var(--primary-accent, #8ab4f8)" : "var(--danger, #f28b82)") + "; line-height: 1.2;");
        // Only a strictly positive balance gets an explicit "+". A negative value gets its minus
        // from ToString. Examples: 1500 → "+1,500.00", 0 → "0.00", -250 → "-250.00".
        __builder.AddContent(30, NetBalance > decimal.Zero ? "+" : "");
        __builder.AddContent(31, NetBalance.ToString("N2"));
        __builder.AddContent(32, " ");
        __builder.AddMarkupContent(33, "<span class=\"fs-6 fw-normal text-muted\">₴</span>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(34, "\r\n\r\n");
        // The style block is emitted on every render of every instance. The rules only target this
        // component's own class names.
        __builder.AddMarkupContent(35, "<style>\r\n    .bank-stats-grid {\r\n        display: grid;\r\n        grid-template-columns: repeat(3, minmax(0, 1fr));\r\n        gap: 12px;\r\n        width: 100%;\r\n        box-sizing: border-box;\r\n    }\r\n\r\n    @media (max-width: 768px) {\r\n        .bank-stats-grid {\r\n            grid-template-columns: 1fr;\r\n        }\r\n    }\r\n\r\n    .summary-stat-card {\r\n        background-color: var(--card-bg, #1e1f20);\r\n        border: 1px solid var(--card-border, #2e3135) !important;\r\n        border-radius: 12px;\r\n    }\r\n</style>");
    }
    /// <summary>
    /// All three parameters default to zero when the parent does not set them, and the cards then
    /// read "+0.00", "-0.00" and "0.00".
    /// </summary>
    [Parameter] public decimal TotalIncome { get; set; }
    [Parameter] public decimal TotalExpense { get; set; }
    [Parameter] public decimal NetBalance { get; set; }
}
