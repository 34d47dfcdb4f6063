/*
 * Renders a fixed information card with no parameters or state. It shows an icon box beside a
 * heading about the notice of hiring an employee, a badge with the form code F/J3001005, and a
 * paragraph. The paragraph states that the generated XML follows the state tax service format and
 * can be imported into its electronic cabinet or several named filing programs for signing with a
 * qualified electronic signature and submission.
 */
using Microsoft.AspNetCore.Components;

namespace ElbeDor.Components.Features.HrReports;

public class HrXmlInfoCard : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The markup is one static block, so the card always renders the same way; colours come
        // from CSS variables, with hard-coded fallbacks where a variable is undefined.
        __builder.AddMarkupContent(0, "<div class=\"card p-3 mb-3 border d-flex flex-row align-items-start gap-3\" style=\"background-color: var(--card-bg); border-color: var(--card-border) !important; border-left: 4px solid var(--info, #78d9ec) !important;\"><div class=\"page-icon-box flex-shrink-0\" style=\"background-color: var(--info-subtle, rgba(0, 188, 212, 0.15)); color: var(--info, #78d9ec); width: 42px; height: 42px; border-radius: 10px;\"><i class=\"bi bi-file-earmark-code fs-5\"></i></div>\r\n\r\n    \r\n    <div class=\"flex-grow-1 min-w-0\"><div class=\"d-flex align-items-center gap-2 flex-wrap mb-1\"><h6 class=\"fw-semibold mb-0 text-main\" style=\"font-size: 0.95rem;\">\r\n                Повідомлення про прийняття працівника на роботу\r\n            </h6>\r\n            <span class=\"badge-custom-pill badge-pill-primary font-monospace\">\r\n                Форма F/J3001005\r\n            </span></div>\r\n        <p class=\"mb-0 text-secondary\" style=\"font-size: 0.84rem; line-height: 1.45;\">\r\n            Згенерований XML-файл повністю відповідає діючому формату Державної податкової служби України.\r\n            Готовий файл можна одразу імпортувати в <strong class=\"text-main\">Електронний кабінет ДПС</strong>, <strong class=\"text-main\">M.E.Doc</strong>, <strong class=\"text-main\">Вчасно.Звіт</strong> чи <strong class=\"text-main\">Сонату</strong> для підписання КЕП/ЕЦП та відправки.\r\n        </p></div></div>");
    }
}
