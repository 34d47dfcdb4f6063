/*
 * Displays a paged, filterable audit log with a modal that lists field-level changes, and builds
 * its markup by hand with RenderTreeBuilder. On initialisation, and only for the Owner role, it
 * fills the user and section dropdowns and then loads the first page through
 * AuditLogService.GetLogsAsync. Each filter change sets the page back to 1 and reloads. Paging and
 * Refresh reload with the current filters. Every load takes a new loadVersion number, and only the
 * newest load may write its results. Clicking the eye button on a row sets activeDiffLog, which
 * opens the modal; the modal parses ChangesJson and shows field names and values translated into
 * Ukrainian.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Components.Common;
using ElbeDor.Services;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Components.Features.Settings
{
    public class AuditLogsTab : ComponentBase
    {
        /// <summary>
        /// Toast reports load failures. Auth.UserRole decides, on each render and at
        /// initialisation, whether the log is shown. AuditService supplies both the dropdown lists
        /// and the pages of log entries.
        /// </summary>
        [Inject] private ToastService Toast { get; set; } = default!;
        [Inject] private AuthService Auth { get; set; } = default!;
        [Inject] private AuditLogService AuditService { get; set; } = default!;

        // --- ПОТОЧНИЙ СТАН ВКЛАДКИ ---
        private List<AuditLog> logsList = new List<AuditLog>();
        /// <summary>
        /// Filled by LoadDistinctFiltersAsync and rendered as extra options after "ALL". If the
        /// first load fails they stay empty, and the select offers only its "ALL" option.
        /// </summary>
        private List<string> distinctUsers = new List<string>();
        private List<string> distinctEntities = new List<string>();

        // --- ПАРАМЕТРИ ФІЛЬТРАЦІЇ ТА ПАГІНАЦІЇ ---
        private DateTime? filterFromDate = DateTime.Today.AddDays(-30);
        private DateTime? filterToDate = DateTime.Today;
        /// <summary>
        /// "ALL" is the value of the first option in each select. It is passed unchanged into
        /// AuditLogFilterParams like any other selection.
        /// </summary>
        private string selectedUserEmail = "ALL";
        private string selectedAction = "ALL";
        private string selectedEntity = "ALL";
        private string searchQuery = "";

        private int currentPage = 1;
        private const int PageSize = 50;
        private int totalCount = 0;
        /// <summary>
        /// Pages needed for totalCount at 50 per page, never less than 1. Examples: 0 gives 1, 100
        /// gives 2, and 101 gives 3, since 2.02 rounds up. The footer text and the Next button both
        /// depend on this value.
        /// </summary>
        private int MaxPage => Math.Max(1, (int)Math.Ceiling((double)totalCount / PageSize));

        /// <summary>
        /// Starts true so the first render, before OnInitializedAsync finishes, shows the spinner
        /// and disables Refresh. For non-owners it is set to false without loading anything.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// Incremented by every LoadLogsAsync call. A call whose captured number no longer matches
        /// is stale: it neither writes results nor clears isLoading.
        /// </summary>
        private int loadVersion = 0;

        // Модальне вікно деталізації diff
        private AuditLog? activeDiffLog = null;

        /// <summary>
        /// Sequence numbers are fixed per source position and rise through each method. The
        /// renderer's diff pairs old and new frames by them, so they must stay constant literals.
        /// Loops repeat the same numbers on each pass, which is expected.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-column h-100 w-100 gap-3");
            builder.AddAttribute(2, "style", "min-height: 0;");

            RenderTopBar(builder);

            // The top bar is rendered for every role. Only the filters and table are replaced by
            // the restriction card for non-owners.
            if (Auth.UserRole != UserRole.Owner)
            {
                builder.AddMarkupContent(19, "<div class=\"card p-5 border rounded-3 shadow-sm text-center\" style=\"background-color: var(--card-bg); border-color: var(--card-border) !important;\"><i class=\"bi bi-shield-slash fs-1 text-danger mb-2\"></i><h5 class=\"empty-state-title\">Доступ обмежено</h5><p class=\"empty-state-subtitle mb-0\">Журнал безпеки та аудиту доступний виключно головному Власнику організації.</p></div>");
            }
            else
            {
                RenderFilterPanel(builder);
                RenderLogsCard(builder);
            }

            builder.CloseElement();

            // Модальне вікно з переліком змінених полів
            builder.OpenComponent<AppModal>(223);
            builder.AddAttribute(224, "IsOpen", activeDiffLog != null);
            builder.AddAttribute(225, "Title", "Деталі змін: " + activeDiffLog?.EntityTitle);
            builder.AddAttribute(226, "Icon", "bi-clock-history");
            builder.AddAttribute(227, "IconColorClass", "text-primary");
            builder.AddAttribute(228, "MaxWidth", "820px");
            builder.AddAttribute(229, "OnClose", EventCallback.Factory.Create(this, () => { activeDiffLog = null; }));
            // The body and footer are passed as method-group fragments. They read activeDiffLog
            // each time the modal renders them.
            builder.AddAttribute(230, "ChildContent", (RenderFragment)RenderDiffBody);
            builder.AddAttribute(281, "FooterContent", (RenderFragment)RenderDiffFooter);
            builder.CloseComponent();

            // Defines the spin-icon animation used by the Refresh icon while isLoading is true.
            builder.AddMarkupContent(288, "<style>\r\n    .spin-icon {\r\n        display: inline-block;\r\n        animation: spin 1s linear infinite;\r\n    }\r\n\r\n    @keyframes spin {\r\n        100% {\r\n            transform: rotate(360deg);\r\n        }\r\n    }\r\n</style>");
        }

        // --- РОЗМІТКА: ВЕРХНЯ ПАНЕЛЬ ---
        private void RenderTopBar(RenderTreeBuilder builder)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "page-top-bar pb-2 border-bottom flex-shrink-0");
            builder.AddAttribute(5, "style", "border-color: var(--card-border) !important;");
            builder.AddMarkupContent(6, "<div class=\"page-title-group\"><div class=\"page-icon-box\"><i class=\"bi bi-shield-check fs-4 text-primary\"></i></div><div><h5 class=\"page-title fs-6 mb-0 text-main\">Журнал аудиту дій користувачів</h5><p class=\"page-subtitle mb-0\">Фіксація створення, редагування, переміщення в корзину та видалення даних</p></div></div>");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "d-flex align-items-center gap-2");
            builder.AddMarkupContent(9, "<span class=\"badge-custom-pill badge-pill-warning font-monospace\" style=\"font-size: 0.76rem;\"><i class=\"bi bi-lock-fill me-1\"></i>Тільки для Власника</span>");

            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "btn btn-secondary btn-sm d-inline-flex align-items-center gap-1.5 px-3");
            // Refresh reloads the dropdown lists as well as the current page, keeping the page
            // number and filters. It is disabled during any load.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshLogs));
            builder.AddAttribute(14, "disabled", isLoading);
            builder.OpenElement(15, "i");
            builder.AddAttribute(16, "class", "bi bi-arrow-clockwise " + (isLoading ? "spin-icon" : ""));
            builder.CloseElement();
            builder.AddMarkupContent(18, "<span>Оновити</span>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // --- РОЗМІТКА: ПАНЕЛЬ ФІЛЬТРІВ ---
        private void RenderFilterPanel(RenderTreeBuilder builder)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "card p-3.5 border rounded-3 shadow-sm flex-shrink-0 d-flex flex-column gap-3");
            builder.AddAttribute(22, "style", "background-color: var(--card-bg); border-color: var(--card-border) !important;");

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "row g-2 align-items-center");

            // Дата з
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "col-md-2 col-sm-6");
            builder.AddMarkupContent(27, "<label class=\"form-label small text-secondary mb-1\">Дата з:</label>");
            builder.OpenElement(28, "input");
            builder.AddAttribute(29, "type", "date");
            builder.AddAttribute(30, "class", "form-control form-control-sm font-monospace");
            // A date input takes its value in yyyy-MM-dd form, so the stored DateTime is formatted
            // to match.
            builder.AddAttribute(31, "value", filterFromDate?.ToString("yyyy-MM-dd"));
            builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFromDateChanged));
            builder.CloseElement();
            builder.CloseElement();

            // Дата по
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "col-md-2 col-sm-6");
            builder.AddMarkupContent(36, "<label class=\"form-label small text-secondary mb-1\">Дата по:</label>");
            builder.OpenElement(37, "input");
            builder.AddAttribute(38, "type", "date");
            builder.AddAttribute(39, "class", "form-control form-control-sm font-monospace");
            builder.AddAttribute(40, "value", filterToDate?.ToString("yyyy-MM-dd"));
            builder.AddAttribute(41, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnToDateChanged));
            builder.CloseElement();
            builder.CloseElement();

            // Користувач
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "col-md-3 col-sm-6");
            builder.AddMarkupContent(45, "<label class=\"form-label small text-secondary mb-1\">Користувач:</label>");
            builder.OpenElement(46, "select");
            builder.AddAttribute(47, "class", "form-select form-select-sm");
            builder.AddAttribute(48, "value", BindConverter.FormatValue(selectedUserEmail));
            // CreateBinder converts the select's new value to a string and runs the lambda. The
            // lambda stores the choice, then ApplyFilters resets the page and reloads.
            // SetUpdatesAttributeName tells the renderer that this event changes the value
            // attribute, as the @bind directive would.
            builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
            {
                selectedUserEmail = value;
                await ApplyFilters();
            }, selectedUserEmail));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(50, "option");
            builder.AddAttribute(51, "value", "ALL");
            builder.AddContent(52, "👥 Всі користувачі");
            builder.CloseElement();
            foreach (var user in distinctUsers)
            {
                builder.OpenElement(53, "option");
                builder.AddAttribute(54, "value", user);
                builder.AddContent(55, user);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Дія
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "col-md-2 col-sm-6");
            builder.AddMarkupContent(59, "<label class=\"form-label small text-secondary mb-1\">Дія:</label>");
            builder.OpenElement(60, "select");
            builder.AddAttribute(61, "class", "form-select form-select-sm");
            builder.AddAttribute(62, "value", BindConverter.FormatValue(selectedAction));
            builder.AddAttribute(63, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
            {
                selectedAction = value;
                await ApplyFilters();
            }, selectedAction));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(64, "option");
            builder.AddAttribute(65, "value", "ALL");
            builder.AddContent(66, "Всі дії");
            builder.CloseElement();
            // A fixed list of action labels. These same strings are matched by GetActionBadgeClass
            // to colour the badges in the table and the modal.
            foreach (var action in new[] { "Створення", "Редагування", "В корзину", "Відновлено", "Видалено остаточно" })
            {
                builder.OpenElement(68, "option");
                builder.AddAttribute(69, "value", action);
                builder.AddContent(70, action);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Розділ
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "col-md-3 col-sm-12");
            builder.AddMarkupContent(90, "<label class=\"form-label small text-secondary mb-1\">Розділ:</label>");
            builder.OpenElement(91, "select");
            builder.AddAttribute(92, "class", "form-select form-select-sm");
            builder.AddAttribute(93, "value", BindConverter.FormatValue(selectedEntity));
            builder.AddAttribute(94, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
            {
                selectedEntity = value;
                await ApplyFilters();
            }, selectedEntity));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(95, "option");
            builder.AddAttribute(96, "value", "ALL");
            builder.AddContent(97, "Всі розділи");
            builder.CloseElement();
            foreach (var entity in distinctEntities)
            {
                builder.OpenElement(98, "option");
                builder.AddAttribute(99, "value", entity);
                builder.AddContent(100, entity);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // Пошук та скидання
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "d-flex align-items-center gap-2");

            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "search-box-wrapper flex-grow-1");
            builder.AddAttribute(106, "style", "max-width: 100%;");
            builder.AddMarkupContent(107, "<i class=\"bi bi-search search-icon\"></i>");
            builder.OpenElement(108, "input");
            builder.AddAttribute(109, "type", "text");
            builder.AddAttribute(110, "class", "form-control form-control-sm search-input");
            builder.AddAttribute(111, "placeholder", "Швидкий пошук за номером документа, ПІБ, сумою або назвою операції...");
            builder.AddAttribute(112, "value", BindConverter.FormatValue(searchQuery));
            // Bound to oninput, so every keystroke triggers a reload. Responses can arrive out of
            // order, but the loadVersion check in LoadLogsAsync keeps only the result of the
            // latest query.
            builder.AddAttribute(113, "oninput", EventCallback.Factory.CreateBinder(this, async (string value) =>
            {
                searchQuery = value;
                await ApplyFilters();
            }, searchQuery));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            // The clear button appears only when the query has non-whitespace text. It calls
            // ClearSearch, which empties the query and reloads.
            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                builder.OpenElement(114, "button");
                builder.AddAttribute(115, "class", "position-absolute end-0 top-50 translate-middle-y me-2 border-0 bg-transparent p-1 d-flex align-items-center");
                builder.AddAttribute(116, "style", "cursor: pointer; color: var(--text-muted);");
                builder.AddAttribute(117, "type", "button");
                builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearch));
                builder.AddAttribute(119, "title", "Очистити");
                builder.AddMarkupContent(120, "<i class=\"bi bi-x-circle-fill fs-6\"></i>");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(122, "button");
            builder.AddAttribute(123, "type", "button");
            builder.AddAttribute(124, "class", "btn btn-secondary btn-sm px-3");
            builder.AddAttribute(125, "style", "height: 35px;");
            builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFilters));
            builder.AddContent(127, "Скинути");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // --- РОЗМІТКА: ТАБЛИЦЯ ЖУРНАЛУ ТА ПАГІНАЦІЯ ---
        private void RenderLogsCard(RenderTreeBuilder builder)
        {
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "card border rounded-3 shadow-sm flex-grow-1 min-h-0 overflow-hidden d-flex flex-column");
            builder.AddAttribute(130, "style", "background-color: var(--card-bg); border-color: var(--card-border) !important;");

            // Three states in priority order: spinner while loading, empty message when the
            // current page has no rows, otherwise the table with the paging footer.
            if (isLoading)
            {
                builder.AddMarkupContent(131, "<div class=\"page-state-container h-100\"><div class=\"spinner-border text-primary mb-3\" style=\"width: 2.2rem; height: 2.2rem;\" role=\"status\"></div><span class=\"text-muted fw-bold small\">Завантаження журналу аудиту...</span></div>");
            }
            else if (!logsList.Any())
            {
                builder.AddMarkupContent(132, "<div class=\"page-state-container h-100\"><i class=\"bi bi-journal-check empty-state-icon\"></i><h5 class=\"empty-state-title\">Записів у журналі не знайдено</h5><p class=\"empty-state-subtitle\">За вказаними параметрами фільтрації дій користувачів не зафіксовано.</p></div>");
            }
            else
            {
                builder.OpenElement(133, "div");
                builder.AddAttribute(134, "class", "table-scroll-area flex-grow-1 overflow-auto");
                builder.OpenElement(135, "table");
                builder.AddAttribute(136, "class", "custom-table w-100 m-0");
                builder.AddAttribute(137, "style", "font-size: 0.83rem;");
                builder.AddMarkupContent(138, "<thead style=\"position: sticky; top: 0; z-index: 2; background-color: var(--table-header-bg, #202124);\"><tr style=\"border-bottom: 1px solid var(--card-border);\"><th style=\"width: 160px; padding: 11px 16px;\">Дата / Час</th><th style=\"min-width: 180px; padding: 11px 12px;\">Користувач</th><th style=\"width: 120px; padding: 11px 12px;\" class=\"text-center\">Дія</th><th style=\"width: 150px; padding: 11px 12px;\">Розділ</th><th style=\"min-width: 240px; padding: 11px 12px;\">Об'єкт операції</th><th style=\"width: 80px; padding: 11px 16px;\" class=\"text-end\">Деталі</th></tr></thead>");

                builder.OpenElement(139, "tbody");
                foreach (var log in logsList)
                {
                    builder.OpenElement(140, "tr");
                    builder.AddAttribute(141, "style", "border-bottom: 1px solid rgba(255, 255, 255, 0.05);");

                    // Дата / Час
                    builder.OpenElement(142, "td");
                    builder.AddAttribute(143, "class", "font-monospace text-secondary");
                    builder.AddAttribute(144, "style", "white-space: nowrap; padding: 11px 16px;");
                    // The timestamp is converted with ToLocalTime and shown to the second. The
                    // modal header uses the same format.
                    builder.AddContent(145, log.Timestamp.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
                    builder.CloseElement();

                    // Користувач
                    builder.OpenElement(147, "td");
                    builder.AddAttribute(148, "style", "padding: 11px 12px;");
                    builder.OpenElement(149, "div");
                    builder.AddAttribute(150, "class", "fw-semibold text-main text-truncate");
                    builder.AddAttribute(151, "title", log.UserFullName);
                    // A blank full name is shown as the generic label "Користувач", while the
                    // tooltip still carries the raw value.
                    builder.AddContent(152, string.IsNullOrWhiteSpace(log.UserFullName) ? "Користувач" : log.UserFullName);
                    builder.CloseElement();
                    builder.OpenElement(154, "div");
                    builder.AddAttribute(155, "class", "text-muted font-monospace small text-truncate");
                    builder.AddAttribute(156, "style", "font-size: 0.72rem;");
                    builder.AddAttribute(157, "title", log.UserEmail);
                    builder.AddContent(158, log.UserEmail);
                    builder.CloseElement();
                    builder.CloseElement();

                    // Дія
                    builder.OpenElement(160, "td");
                    builder.AddAttribute(161, "class", "text-center");
                    builder.AddAttribute(162, "style", "white-space: nowrap; padding: 11px 12px;");
                    builder.OpenElement(163, "span");
                    // Unknown actions get an empty extra class, so their badge has only the base
                    // pill style.
                    builder.AddAttribute(164, "class", "badge-custom-pill " + GetActionBadgeClass(log.Action));
                    builder.AddAttribute(165, "style", "font-size: 0.7rem; padding: 3px 8px !important;");
                    builder.AddContent(166, log.Action);
                    builder.CloseElement();
                    builder.CloseElement();

                    // Розділ
                    builder.OpenElement(168, "td");
                    builder.AddAttribute(169, "class", "text-secondary fw-medium");
                    builder.AddAttribute(170, "style", "white-space: nowrap; padding: 11px 12px;");
                    builder.AddContent(171, log.EntityName);
                    builder.CloseElement();

                    // Об'єкт операції
                    builder.OpenElement(173, "td");
                    builder.AddAttribute(174, "style", "padding: 11px 12px;");
                    builder.OpenElement(175, "div");
                    builder.AddAttribute(176, "class", "fw-medium text-main text-truncate");
                    builder.AddAttribute(177, "style", "max-width: 340px;");
                    builder.AddAttribute(178, "title", log.EntityTitle);
                    builder.AddContent(179, log.EntityTitle);
                    builder.CloseElement();
                    builder.CloseElement();

                    // Деталі
                    builder.OpenElement(181, "td");
                    builder.AddAttribute(182, "class", "text-end");
                    builder.AddAttribute(183, "style", "padding: 11px 16px;");
                    // The details button exists only when the entry has change JSON. Otherwise a
                    // dash fills the cell.
                    if (!string.IsNullOrWhiteSpace(log.ChangesJson))
                    {
                        builder.OpenElement(184, "button");
                        builder.AddAttribute(185, "type", "button");
                        builder.AddAttribute(186, "class", "btn-action");
                        builder.AddAttribute(187, "style", "color: var(--primary-accent, #4285f4);");
                        // Each foreach iteration has its own log variable, so every button opens
                        // the entry of its own row.
                        builder.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDiffModal(log)));
                        builder.AddAttribute(189, "title", "Переглянути змінені поля");
                        builder.AddMarkupContent(190, "<i class=\"bi bi-eye\"></i>");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(191, "<span class=\"text-muted small\">—</span>");
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Пагінація
                builder.OpenElement(192, "div");
                builder.AddAttribute(193, "class", "p-2.5 px-3 border-top d-flex justify-content-between align-items-center flex-wrap gap-2 flex-shrink-0 mt-auto");
                builder.AddAttribute(194, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");

                builder.OpenElement(195, "span");
                builder.AddAttribute(196, "class", "text-secondary small");
                builder.AddContent(197, "Всього подій: ");
                builder.OpenElement(198, "strong");
                builder.AddAttribute(199, "class", "text-main font-monospace");
                builder.AddContent(200, totalCount);
                builder.CloseElement();
                builder.AddContent(201, " (Сторінка ");
                builder.AddContent(202, currentPage);
                builder.AddContent(203, " з ");
                builder.AddContent(204, MaxPage);
                builder.AddContent(205, ")");
                builder.CloseElement();

                builder.OpenElement(207, "div");
                builder.AddAttribute(208, "class", "d-flex align-items-center gap-1");
                builder.OpenElement(209, "button");
                builder.AddAttribute(210, "type", "button");
                builder.AddAttribute(211, "class", "btn btn-secondary btn-sm px-2.5");
                // These disabled conditions match the guards inside PrevPage and NextPage, so a
                // disabled button and its handler agree.
                builder.AddAttribute(212, "disabled", currentPage <= 1);
                builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPage));
                builder.AddMarkupContent(214, "<i class=\"bi bi-chevron-left\"></i>");
                builder.CloseElement();
                builder.OpenElement(216, "button");
                builder.AddAttribute(217, "type", "button");
                builder.AddAttribute(218, "class", "btn btn-secondary btn-sm px-2.5");
                builder.AddAttribute(219, "disabled", currentPage >= MaxPage);
                builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
                builder.AddMarkupContent(221, "<i class=\"bi bi-chevron-right\"></i>");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // --- РОЗМІТКА: ВМІСТ МОДАЛКИ ---
        private void RenderDiffBody(RenderTreeBuilder builder)
        {
            // The fragment is also rendered while the modal is closed, so with no active entry it
            // adds nothing.
            if (activeDiffLog == null) return;

            builder.OpenElement(231, "div");
            builder.AddAttribute(232, "class", "p-2.5 px-3 rounded-3 border mb-3 d-flex justify-content-between align-items-center flex-wrap gap-2");
            builder.AddAttribute(233, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
            builder.OpenElement(234, "div");
            builder.OpenElement(235, "div");
            builder.AddAttribute(236, "class", "fw-semibold text-main small");
            builder.AddContent(237, activeDiffLog.UserFullName);
            builder.AddContent(238, " (");
            builder.AddContent(239, activeDiffLog.UserEmail);
            builder.AddContent(240, ")");
            builder.CloseElement();
            builder.OpenElement(242, "div");
            builder.AddAttribute(243, "class", "text-secondary font-monospace small");
            builder.AddAttribute(244, "style", "font-size: 0.74rem;");
            builder.AddContent(245, "Час операції: ");
            builder.AddContent(246, activeDiffLog.Timestamp.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(248, "span");
            builder.AddAttribute(249, "class", "badge-custom-pill " + GetActionBadgeClass(activeDiffLog.Action));
            builder.AddContent(250, activeDiffLog.Action);
            builder.CloseElement();
            builder.CloseElement();

            // ParseDiffs returns an empty list for blank or unparsable JSON, which leads to the
            // "no field changes" message below instead of an error.
            var diffs = ParseDiffs(activeDiffLog.ChangesJson);
            if (!diffs.Any())
            {
                builder.AddMarkupContent(251, "<div class=\"text-center py-3 text-muted small\">Зміни окремих полів відсутні.</div>");
                return;
            }

            builder.OpenElement(252, "div");
            builder.AddAttribute(253, "class", "border rounded-3 overflow-hidden");
            builder.AddAttribute(254, "style", "border-color: var(--card-border) !important;");
            builder.OpenElement(255, "div");
            builder.AddAttribute(256, "style", "max-height: 480px; overflow-y: auto; overflow-x: auto;");
            builder.OpenElement(257, "table");
            builder.AddAttribute(258, "class", "custom-table m-0");
            builder.AddAttribute(259, "style", "font-size: 0.82rem; min-width: 650px;");
            builder.AddMarkupContent(260, "<thead><tr><th style=\"width: 200px; min-width: 170px;\" class=\"ps-3\">Показник / Поле</th><th style=\"min-width: 220px;\">Було (старе значення)</th><th style=\"min-width: 220px;\" class=\"pe-3\">Стало (нове значення)</th></tr></thead>");

            builder.OpenElement(261, "tbody");
            foreach (var diff in diffs)
            {
                // Each row translates the field name and both values. Blank values become a dash,
                // and old values are shown struck through in red.
                var fieldName = GetHumanReadableFieldName(diff.PropertyName, diff.DisplayName);
                var oldValue = FormatHumanReadableValue(diff.PropertyName, diff.OldValue);
                var newValue = FormatHumanReadableValue(diff.PropertyName, diff.NewValue);

                builder.OpenElement(262, "tr");

                builder.OpenElement(263, "td");
                builder.AddAttribute(264, "class", "ps-3 fw-semibold text-main align-top");
                builder.AddAttribute(265, "style", "white-space: nowrap;");
                builder.AddContent(266, fieldName);
                builder.CloseElement();

                builder.OpenElement(268, "td");
                builder.AddAttribute(269, "class", "align-top");
                builder.AddAttribute(270, "style", "word-break: break-all;");
                builder.OpenElement(271, "span");
                builder.AddAttribute(272, "class", "font-monospace text-danger text-decoration-line-through");
                builder.AddContent(273, string.IsNullOrWhiteSpace(oldValue) ? "—" : oldValue);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(275, "td");
                builder.AddAttribute(276, "class", "pe-3 align-top");
                builder.AddAttribute(277, "style", "word-break: break-all;");
                builder.OpenElement(278, "span");
                builder.AddAttribute(279, "class", "font-monospace text-success fw-semibold");
                builder.AddContent(280, string.IsNullOrWhiteSpace(newValue) ? "—" : newValue);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Closing here has the same effect as the modal's own OnClose: clearing activeDiffLog sets
        /// IsOpen to false on the next render.
        /// </summary>
        private void RenderDiffFooter(RenderTreeBuilder builder)
        {
            builder.OpenElement(282, "button");
            builder.AddAttribute(283, "type", "button");
            builder.AddAttribute(284, "class", "btn btn-secondary px-3");
            builder.AddAttribute(285, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { activeDiffLog = null; }));
            builder.AddContent(286, "Закрити");
            builder.CloseElement();
        }

        /// <summary>
        /// Dropdown lists are loaded before the first page, so both are ready when isLoading is
        /// cleared. Non-owners never call the service at initialisation.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            if (Auth.UserRole == UserRole.Owner)
            {
                await LoadDistinctFiltersAsync();
                await LoadLogsAsync();
            }
            else
            {
                isLoading = false;
            }
        }

        /// <summary>
        /// Any exception from either call is swallowed. Whichever lists were already assigned keep
        /// their values, and the page still goes on to load logs.
        /// </summary>
        private async Task LoadDistinctFiltersAsync()
        {
            try
            {
                distinctUsers = await AuditService.GetDistinctUsersAsync();
                distinctEntities = await AuditService.GetDistinctEntitiesAsync();
            }
            catch { }
        }

        private async Task LoadLogsAsync()
        {
            // Example: a keystroke starts call A, which gets version 1, and a second keystroke
            // starts call B, which gets version 2. If A's response comes last, it sees 1 ≠ 2 and
            // returns without touching logsList or isLoading, so B's results remain.
            var version = ++loadVersion;
            isLoading = true;
            try
            {
                // The filter values are copied into the parameters at call time. Changes made
                // while the request is running only affect the next load.
                var parameters = new AuditLogFilterParams(
                    FromDate: filterFromDate,
                    ToDate: filterToDate,
                    UserEmail: selectedUserEmail,
                    EntityName: selectedEntity,
                    Action: selectedAction,
                    SearchQuery: searchQuery,
                    PageNumber: currentPage,
                    PageSize: PageSize
                );

                var result = await AuditService.GetLogsAsync(parameters);
                // This drops a response that a newer load has superseded. See the loadVersion
                // field.
                if (version != loadVersion) return;
                logsList = result.Items;
                totalCount = result.TotalCount;
            }
            catch (Exception ex)
            {
                // Errors are shown as a toast, and the rows and total from the previous successful
                // load stay on screen.
                Toast.ShowError("Помилка завантаження аудиту: " + ex.Message, "Помилка");
            }
            finally
            {
                // Only the newest load clears the spinner, so an earlier call finishing first
                // cannot hide it while a later one is still running.
                if (version == loadVersion) isLoading = false;
            }
        }

        private async Task RefreshLogs()
        {
            await LoadDistinctFiltersAsync();
            await LoadLogsAsync();
        }

        // --- ОБРОБКА ЗМІН ФІЛЬТРІВ ---
        private async Task ApplyFilters()
        {
            // Going back to page 1 is needed because the old page number may be beyond the MaxPage
            // of the new result set.
            currentPage = 1;
            await LoadLogsAsync();
        }

        private async Task OnFromDateChanged(ChangeEventArgs e)
        {
            // The date input sends yyyy-MM-dd, or an empty string when cleared. A failed parse
            // sets the bound to null, and null is what goes into the filter parameters.
            if (DateTime.TryParse(e.Value?.ToString(), out var d)) filterFromDate = d;
            else filterFromDate = null;
            await ApplyFilters();
        }

        private async Task OnToDateChanged(ChangeEventArgs e)
        {
            if (DateTime.TryParse(e.Value?.ToString(), out var d)) filterToDate = d;
            else filterToDate = null;
            await ApplyFilters();
        }

        private async Task ClearSearch()
        {
            searchQuery = "";
            await ApplyFilters();
        }

        /// <summary>
        /// This restores the field initialisers and page 1, then loads directly. The dropdown lists
        /// are not reloaded.
        /// </summary>
        private async Task ResetFilters()
        {
            filterFromDate = DateTime.Today.AddDays(-30);
            filterToDate = DateTime.Today;
            selectedUserEmail = "ALL";
            selectedAction = "ALL";
            selectedEntity = "ALL";
            searchQuery = "";
            currentPage = 1;
            await LoadLogsAsync();
        }

        private async Task NextPage()
        {
            // The guard keeps currentPage within 1..MaxPage even if the handler runs while the
            // button is meant to be disabled.
            if (currentPage < MaxPage)
            {
                currentPage++;
                await LoadLogsAsync();
            }
        }

        private async Task PrevPage()
        {
            if (currentPage > 1)
            {
                currentPage--;
                await LoadLogsAsync();
            }
        }

        private void OpenDiffModal(AuditLog log)
        {
            activeDiffLog = log;
        }

        // Парсинг JSON змін у список об'єктів для відображення
        private List<AuditPropertyDiff> ParseDiffs(string? json)
        {
            // Null, empty or whitespace JSON, a literal JSON null (through ??) and any
            // deserialisation exception all give an empty list. Case-insensitive matching lets
            // both camelCase and PascalCase property names bind.
            if (string.IsNullOrWhiteSpace(json)) return new List<AuditPropertyDiff>();
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<List<AuditPropertyDiff>>(json, new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new List<AuditPropertyDiff>();
            }
            catch
            {
                return new List<AuditPropertyDiff>();
            }
        }

        // Розшифровка англійських назв колонок у зрозумілі українські поля
        private string GetHumanReadableFieldName(string prop, string fallback)
        {
            // PropertyName is preferred as the lookup key, and DisplayName is used only when it is
            // blank. For unknown keys, a non-blank DisplayName that differs from the property
            // wins. Examples: ("Foo", "Bar") gives "Bar", and ("Foo", "") gives "Foo".
            var key = !string.IsNullOrWhiteSpace(prop) ? prop : fallback;
            return key switch
            {
                "HasOrder" => "Наказ про прийняття",
                "OrderDate" => "Дата наказу",
                "HasStatement" => "Заява про прийом",
                "StatementDate" => "Дата заяви",
                "HasContract" => "Трудовий договір",
                "ContractDate" => "Дата договору",
                "HasNotification" => "Повідомлення ДПС",
                "HasDismissalOrder" => "Наказ про звільнення",
                "DismissalDate" => "Дата звільнення",
                "DismissalReason" => "Причина звільнення",
                "SalaryLastIncreasedDate" => "Дата зміни окладу (базовий місяць)",
                "BaseSalary" => "Посадовий оклад",
                "Position" => "Посада",
                "HireDate" => "Дата прийому",
                "WorkRate" => "Ставка зайнятості",
                "IsMainJob" => "Основне місце роботи",
                "IsDisabled" => "Особа з інвалідністю (ЄСВ 8.41%)",
                "PaymentType" => "Спосіб виплати зарплати",
                "FixedIndexationAmount" => "Фіксована індексація",
                "HasAlimony" => "Утримання аліментів",
                "DailyStatuses" => "Табель (дні та години)",
                "WorkedDays" => "Відпрацьовано днів",
                "WorkedDaysFirstHalf" => "Відпрацьовано днів (аванс)",
                "GrossSalary" => "Нараховано (Gross)",
                "NetSalary" => "До виплати (Net)",
                "SalaryForWorkedDays" => "Оплата за окладом",
                "AdvanceAmount" => "Сума авансу",
                "AdvanceGross" => "Аванс нарахований (Gross)",
                "MinWageSupplement" => "Доплата до МЗП",
                "IndexationAmount" => "Індексація зарплати",
                "VacationPay" => "Відпускні",
                "VacationCompensation" => "Компенсація відпустки",
                "SickPayEmployer" => "Лікарняні (фірма)",
                "SickPayPfu" => "Лікарняні (ПФУ)",
                "Pdfo" => "ПДФО",
                "Vz" => "Військовий збір",
                "Esv" => "ЄСВ",
                "EsvDiff" => "Дотяжка ЄСВ",
                "Name" => "Найменування / Назва",
                "TaxId" => "Код ЄДРПОУ / ІПН",
                "CompanyType" => "Організаційна форма",
                "TaxSystem" => "Система оподаткування",
                "TaxOffice" => "Податкова інспекція (ДПІ)",
                "CashRounding" => "Округлення готівки в касі",
                "DocumentPrefix" => "Префікс номерів",
                "RegistrationDate" => "Дата держреєстрації",
                "HasVat" => "Платник ПДВ",
                "IsArchived" => "В архіві",
                "IsDeleted" => "В корзині",
                "TotalAmount" => "Загальна сума",
                "SubTotal" => "Сума без ПДВ",
                "VatAmount" => "Сума ПДВ",
                "DocNumber" => "Номер документа",
                "DocDate" => "Дата документа",
                "Status" => "Статус",
                "Amount" => "Сума транзакції",
                "Purpose" => "Призначення платежу",
                "BasePrice" => "Ціна за одиницю",
                "CashAmount" => "Готівка",
                "CardAmount" => "Термінал",
                _ => !string.IsNullOrWhiteSpace(fallback) && fallback != prop ? fallback : prop
            };
        }

        // Форматування булевих значень та дат у людиночитабельний вигляд у модалці
        private string FormatHumanReadableValue(string prop, string val)
        {
            // Blank values become a dash, so the caller's own blank check always receives
            // non-empty text.
            if (string.IsNullOrWhiteSpace(val)) return "—";

            var trim = val.Trim();

            // 1. Булеві значення
            if (trim.Equals("true", StringComparison.OrdinalIgnoreCase)) return "Так";
            if (trim.Equals("false", StringComparison.OrdinalIgnoreCase)) return "Ні";

            // 2. Формат дат (прибираємо безлад 00:00:00 для чистих дат)
            if (trim.EndsWith(" 00:00:00") || trim.EndsWith(" 00:00"))
            {
                trim = trim.Replace(" 00:00:00", "").Replace(" 00:00", "");
            }

            // 3. Словники перелічень
            return trim switch
            {
                "Fop" => "ФОП (Фізична особа-підприємець)",
                "Tov" => "ТОВ (Товариство з обмеженою відповідальністю)",
                "Pp" => "ПП (Приватне підприємство)",

                "RoundTo1Hryvnia" => "До 1.00 грн (купюри)",
                "RoundTo50Kopecks" => "До 0.50 грн (монети)",

                "SingleTaxGroup1" => "Єдиний податок — 1 група",
                "SingleTaxGroup2" => "Єдиний податок — 2 група",
                "SingleTaxGroup3_5Pct" => "Єдиний податок — 3 група (5%)",
                "SingleTaxGroup3_3Pct" => "Єдиний податок — 3 група (3% + ПДВ)",
                "General" => "Загальна система оподаткування",

                "BankCard" => "Безготівка (картка IBAN)",
                "Cash" => "Готівка з каси",

                _ => trim
            };
        }

        // Динамічний клас кольорового бейджу залежно від типу дії
        private string GetActionBadgeClass(string action) => action switch
        {
            "Створення" => "badge-pill-success",       // Зелений
            "Редагування" => "badge-pill-primary",     // Синій
            "В корзину" => "badge-pill-warning",       // Помаранчевий
            "Відновлено" => "badge-pill-info",         // Блакитний
            "Видалено остаточно" => "badge-pill-danger", // Червоний
            _ => ""
        };
    }
}
