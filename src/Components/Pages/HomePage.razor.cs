/*
 * Renders the start page at the root route: a greeting that depends on the time of day, an
 * AI-provided daily wish, badges for the year, a limits monitoring card, quick navigation buttons
 * and a list of income limits for each single-tax group. The markup is built by hand in
 * BuildRenderTree, and two helper methods emit the repeated blocks inside their own sequence
 * regions. On initialization LoadWish fetches the wish from AiGreetingService, and the
 * isLoadingWish flag switches the top bar between a spinner and the wish text. The refresh button
 * runs the same load again with a forced refresh. The accounting year is read once when the
 * component is created and is shared by the badges, the child card and the limit lookups through
 * TaxService.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ElbeDor.Services;
using ElbeDor.Components.Features.IncomeBook;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Components.Pages
{
    /// <summary>
    /// The Route attribute makes this hand-written component routable at the root URL without a
    /// .razor template.
    /// </summary>
    [Route("/")]
    public class HomePage : ComponentBase
    {
        /// <summary>
        /// Supplies the wish text; LoadWish passes its forceRefresh argument straight through to
        /// this service.
        /// </summary>
        [Inject] private AiGreetingService AiGreeting { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private CompanyContextService CompanyContext { get; set; } = default!;
        /// <summary>
        /// Only RenderIncomeLimit uses this service, to compute the amounts shown in the income
        /// limit rows.
        /// </summary>
        [Inject] private TaxService TaxService { get; set; } = default!;

        /// <summary>
        /// Read once from the clock when the instance is created, so an open page keeps the same
        /// year until the component is created again.
        /// </summary>
        private int currentYear = DateTime.Today.Year;
        /// <summary>
        /// Stays empty until LoadWish finishes, but it is never rendered while isLoadingWish is
        /// true, so the empty value does not appear.
        /// </summary>
        private string dailyWish = "";
        /// <summary>
        /// Starts true so that the first render, which Blazor performs while OnInitializedAsync is
        /// still awaiting, shows the spinner instead of an empty quote.
        /// </summary>
        private bool isLoadingWish = true;

        /// <summary>
        /// Blazor diffs frames by sequence number, so each number is a fixed literal tied to its
        /// position in the code rather than computed at run time.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page-container d-flex flex-column h-100 p-3 gap-3");
            // In CSS, min-height 0 lets this flex child shrink below its content height, which is
            // what allows overflow-y scrolling to take effect.
            builder.AddAttribute(2, "style", "min-height: 0; overflow-y: auto;");

            // Top bar: greeting and daily wish
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "page-top-bar flex-shrink-0 m-0");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "page-title-group");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "page-icon-box");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "fs-4");
            builder.AddContent(11, GetGreetingIcon());
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(12, "div");
            builder.OpenElement(13, "h3");
            builder.AddAttribute(14, "class", "page-title");
            builder.AddContent(15, GetGreeting());
            builder.AddContent(16, "!");
            builder.CloseElement();

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "page-subtitle d-flex align-items-center gap-2 mt-0.5");
            // The spinner branch uses sequence numbers 19 and 20 and the text branch uses 21 to
            // 34, so switching between them swaps whole sets of frames.
            if (isLoadingWish)
            {
                // AddMarkupContent inserts its string as raw HTML, and here it is given only fixed
                // literals.
                builder.AddMarkupContent(19, "<div class=\"spinner-border spinner-border-sm text-primary\" role=\"status\"></div>");
                builder.AddMarkupContent(20, "<span class=\"text-muted small\">ШІ формує пораду на день...</span>");
            }
            else
            {
                builder.AddMarkupContent(21, "<i class=\"bi bi-quote text-primary opacity-75 fs-6\"></i>");
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "text-secondary text-truncate");
                builder.AddAttribute(24, "style", "max-width: 680px;");
                // The title attribute carries the full wish because text-truncate cuts the visible
                // span off with an ellipsis at 680px.
                builder.AddAttribute(25, "title", dailyWish);
                // AddContent renders dailyWish as encoded text, so any markup in the service's
                // reply is shown literally.
                builder.AddContent(26, dailyWish);
                builder.CloseElement();

                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "type", "button");
                builder.AddAttribute(29, "class", "btn-action edit");
                builder.AddAttribute(30, "style", "width: 24px; height: 24px; border-radius: 6px;");
                builder.AddAttribute(31, "title", "Оновити побажання");
                // Blazor re-renders while the awaited handler is still pending and again after it
                // completes, so during a refresh the spinner branch replaces this button.
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshWish));
                builder.AddAttribute(33, "disabled", isLoadingWish);
                builder.AddMarkupContent(34, "<i class=\"bi bi-arrow-clockwise\" style=\"font-size: 0.75rem;\"></i>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Badges
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "d-flex align-items-center gap-2");
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "badge-custom-pill badge-pill-primary py-1.5 px-3 d-inline-flex align-items-center gap-1.5");
            builder.AddMarkupContent(39, "<i class=\"bi bi-calendar-check\"></i>");
            builder.OpenElement(40, "span");
            builder.AddContent(41, "Обліковий рік: ");
            builder.AddContent(42, currentYear);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(43, "<span class=\"badge-custom-pill badge-pill-success py-1.5 px-3 d-inline-flex align-items-center gap-1.5\"><i class=\"bi bi-check-circle-fill\"></i>\n<span>Система готова</span></span>");
            builder.CloseElement();
            builder.CloseElement();

            // Dashboard content
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "dashboard-content-grid flex-grow-1");
            builder.AddAttribute(46, "style", "min-height: 0;");

            // The child card receives the same year as the badges and the limit rows, so all parts
            // of the page describe one year.
            builder.OpenComponent<FopLimitsMonitoringCard>(47);
            builder.AddComponentParameter(48, "Year", currentYear);
            builder.CloseComponent();

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "d-flex flex-column gap-3 h-100");
            builder.AddAttribute(51, "style", "min-height: 0;");

            // Quick actions
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "card p-3 flex-shrink-0");
            builder.AddAttribute(54, "style", "background-color: var(--card-bg); border-color: var(--card-border) !important;");
            builder.AddMarkupContent(55, "<span class=\"text-uppercase small fw-semibold text-muted mb-3 d-block\" style=\"font-size: 0.74rem; letter-spacing: 0.4px;\"><i class=\"bi bi-lightning-charge-fill me-1 text-primary\"></i> Швидкі дії та модулі</span>");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "quick-actions-grid");
            // Each call gets its own outer sequence number, from 58 to 61, and the helper's region
            // restarts the inner numbering at 0, so the four buttons reuse the same inner numbers
            // without colliding.
            RenderQuickAction(builder, 58, "/bank-statements", "bi bi-bank2 text-primary", "Банківські виписки", "Імпорт та облік коштів");
            RenderQuickAction(builder, 59, "/income-book", "bi bi-journal-bookmark-fill text-success", "Книга доходів", "Експорт в Excel та PDF");
            RenderQuickAction(builder, 60, "/documents", "bi bi-file-earmark-text-fill text-warning", "Первинні документи", "Рахунки, акти та накладні");
            RenderQuickAction(builder, 61, "/employees", "bi bi-people-fill text-info", "База працівників", "Кадри, оклади, картки П-2");
            builder.CloseElement();
            builder.CloseElement();

            // Regulatory reference
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "card p-3 flex-grow-1 d-flex flex-column justify-content-between");
            builder.AddAttribute(64, "style", "background-color: var(--card-bg); border-color: var(--card-border) !important;");
            builder.OpenElement(65, "div");

            builder.OpenElement(66, "span");
            builder.AddAttribute(67, "class", "text-uppercase small fw-semibold text-muted mb-2 d-block");
            builder.AddAttribute(68, "style", "font-size: 0.74rem; letter-spacing: 0.4px;");
            builder.AddMarkupContent(69, "<i class=\"bi bi-info-circle-fill me-1 text-primary\"></i> Нормативна довідка (");
            builder.AddContent(70, currentYear);
            builder.AddContent(71, ")");
            builder.CloseElement();

            builder.OpenElement(72, "p");
            builder.AddAttribute(73, "class", "text-secondary small mb-3");
            builder.AddAttribute(74, "style", "line-height: 1.45; font-size: 0.8rem;");
            builder.AddContent(75, "Ліміти річного доходу для платників єдиного податку розраховані на основі розміру мінімальної заробітної плати, встановленої на 1 січня ");
            builder.AddContent(76, currentYear);
            builder.AddContent(77, " року.");
            builder.CloseElement();

            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "d-flex flex-column gap-2");
            // The labels are fixed text, and only the amounts are computed, by TaxService for
            // currentYear.
            RenderIncomeLimit(builder, 80, "1 група ЄП (167 МЗП):", TaxSystemType.SingleTaxGroup1);
            RenderIncomeLimit(builder, 81, "2 група ЄП (834 МЗП):", TaxSystemType.SingleTaxGroup2);
            RenderIncomeLimit(builder, 82, "3 група ЄП (1167 МЗП):", TaxSystemType.SingleTaxGroup3_5Pct);
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(83, "<div class=\"text-muted small text-center mt-3 pt-2 border-top\" style=\"border-color: var(--card-border) !important; font-size: 0.72rem;\">NextОблік • Система обліку підприємницької діяльності</div>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Emits one quick-action button inside a region. The lambda captures this call's url, so
        /// each button navigates to its own path.
        /// </summary>
        private void RenderQuickAction(RenderTreeBuilder builder, int sequence, string url, string iconClass, string title, string description)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "quick-action-btn");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateTo(url)));
            builder.OpenElement(4, "i");
            builder.AddAttribute(5, "class", iconClass);
            builder.CloseElement();
            builder.AddMarkupContent(6, "\n");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "title");
            builder.AddContent(9, title);
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "desc");
            builder.AddContent(13, description);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Emits one row pairing a label with a limit amount. The "N0" format adds the current
        /// culture's group separators and drops the decimals, so 1234567.6 becomes "1,234,568"
        /// under the invariant culture.
        /// </summary>
        private void RenderIncomeLimit(RenderTreeBuilder builder, int sequence, string label, TaxSystemType taxSystem)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex justify-content-between align-items-center p-2 rounded-2");
            builder.AddAttribute(2, "style", "background-color: var(--control-bg); font-size: 0.78rem;");
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "text-secondary");
            builder.AddContent(5, label);
            builder.CloseElement();
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "fw-bold font-monospace text-main");
            // This runs on every render, so the three rows query TaxService once each whenever the
            // page re-renders.
            builder.AddContent(8, TaxService.GetIncomeLimit(taxSystem, currentYear).ToString("N0"));
            builder.AddContent(9, " ₴");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Runs once per component instance. Blazor renders once while this call is pending and
        /// again when it completes, which is when the wish appears.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadWish(false);
        }

        /// <summary>
        /// Shared by initialization, which passes false, and by the refresh button, which passes
        /// true. The flag is set first so that any render during the await shows the spinner.
        /// </summary>
        private async Task LoadWish(bool forceRefresh)
        {
            isLoadingWish = true;
            try
            {
                dailyWish = await AiGreeting.GetDailyWishAsync(forceRefresh);
            }
            catch
            {
                dailyWish = "Нехай сьогодні баланс ідеально сходиться, а кожен звіт здається вчасно! ✨";
            }
            finally
            {
                // Clearing the flag in finally covers both the success path and the fallback path,
                // so the spinner cannot remain on screen.
                isLoadingWish = false;
            }
        }

        private async Task RefreshWish()
        {
            // The button is rendered only when no load is running, so this forced reload starts
            // from an idle state.
            await LoadWish(true);
        }

        private void NavigateTo(string url)
        {
            Navigation.NavigateTo(url);
        }

        private string GetGreeting()
        {
            // Uses the local clock hour: 5–11 gives morning, 12–17 day, 18–22 evening, and 23 or
            // 0–4 night. For example, 23:30 gives hour 23, fails all three range checks and
            // returns the night greeting.
            var hour = DateTime.Now.Hour;
            if (hour >= 5 && hour < 12) return "Доброго ранку";
            if (hour >= 12 && hour < 18) return "Доброго дня";
            if (hour >= 18 && hour < 23) return "Доброго вечора";
            return "Доброї ночі";
        }

        private string GetGreetingIcon()
        {
            // Uses the same hour boundaries as GetGreeting, so the icon matches the greeting text;
            // changing a boundary in one method and not the other would pair an icon with the
            // wrong greeting.
            var hour = DateTime.Now.Hour;
            if (hour >= 5 && hour < 12) return "🌅";
            if (hour >= 12 && hour < 18) return "👋";
            if (hour >= 18 && hour < 23) return "🌆";
            return "🌙";
        }
    }
}
