/*
 * Renders the primary-documents register for the company selected in CompanyContext and handles
 * create, edit, archive, restore, hard-delete and print actions on it. LoadData fetches counts and
 * either the active or the archived documents for that company. ApplyFilters then narrows that
 * cached list in memory by date range, type, direction and search text, and recomputes the three
 * totals. The page shows either DocumentEditForm or the toolbar with DocumentRegisterTable,
 * switched by isFormVisible, and renders the delete confirmation modal in both modes. isActionBusy
 * and isSavingDoc serialise user actions, and a company change raised by CompanyContext closes the
 * form and reloads reference lists and documents.
 */
using ElbeDor.Components.Common;
using ElbeDor.Components.Features.Documents;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Helpers;
using ElbeDor.Services;
using ElbeDor.Services.Export;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ElbeDor.Components.Pages
{
    /// <summary>
    /// Maps the component to /documents. IDisposable lets Dispose detach the company-change handler
    /// that OnInitializedAsync subscribes.
    /// </summary>
    [Route("/documents")]
    public class DocumentsPage : ComponentBase, IDisposable
    {
        /// <summary>
        /// These properties are filled by dependency injection before any lifecycle method runs.
        /// The default! initialisers only silence nullable warnings.
        /// </summary>
        [Inject] private ToastService Toast { get; set; } = default!;
        [Inject] private IDocumentConverterService DocConverter { get; set; } = default!;
        [Inject] private NomenclatureService NomenclatureService { get; set; } = default!;
        [Inject] private CounterpartyService CounterpartyService { get; set; } = default!;
        [Inject] private CompanyContextService CompanyContext { get; set; } = default!;
        [Inject] private PrimaryDocumentService DocService { get; set; } = default!;
        /// <summary>
        /// allDocumentsList holds what the service returned for the current company and view
        /// (active or archived). filteredDocumentsList is the subset ApplyFilters derives from it,
        /// and it is the list the table receives. Filter changes never refetch; they work on the
        /// cached list.
        /// </summary>
        private List<PrimaryDocument> allDocumentsList = new();
        private List<PrimaryDocument> filteredDocumentsList = new();
        private List<Counterparty> counterpartiesList = new();
        private List<Nomenclature> nomenclatureList = new();

        /// <summary>
        /// The document bound to the edit form. It is a fresh instance from CreateNewDocument, a
        /// draft from CreateBasedOn, or the table's own row object from EditDocument.
        /// FilteredNomenclature also reads its CompanyId.
        /// </summary>
        private PrimaryDocument currentDoc = new();
        /// <summary>
        /// Starts true so the first render shows the spinner while OnInitializedAsync is still
        /// loading.
        /// </summary>
        private bool isLoading = true;
        private bool isFormVisible = false;
        /// <summary>
        /// isSavingDoc marks a save in progress and blocks closing the form or starting another
        /// edit. isActionBusy marks list actions (archive, delete, restore, create-based-on) and
        /// disables the toolbar and the modal buttons.
        /// </summary>
        private bool isSavingDoc = false;
        private bool isActionBusy = false;

        private DatePeriodPreset selectedPeriodPreset = DatePeriodPreset.AllTime;
        /// <summary>
        /// "Всі" is the sentinel for no type filter. It equals the value of the first option in the
        /// type select, ApplyFilters skips type filtering on it, and ResetFilters and
        /// OnDocTypeFilterChange fall back to it.
        /// </summary>
        private string selectedDocType = "Всі";
        private string searchQuery = "";
        private string errorMessage = "";

        private bool showArchived = false;
        /// <summary>
        /// Set from DocService.GetCountsAsync in LoadData. They count the company's active and
        /// archived documents and do not change with the filters.
        /// </summary>
        private int activeCount = 0;
        private int archivedCount = 0;

        /// <summary>
        /// Inclusive bounds, compared by calendar day in ApplyFilters; null leaves that side
        /// unbounded. Both the presets and the date inputs store them with DateTimeKind.Utc.
        /// </summary>
        private DateTime? fromDate = null;
        private DateTime? toDate = null;
        /// <summary>
        /// Null means all directions. The direction select renders it as the option value "All".
        /// </summary>
        private PrimaryDocDirection? selectedDirection = null;
        /// <summary>
        /// Sums over filteredDocumentsList, recomputed at the end of each ApplyFilters run. The
        /// summary cards therefore follow the filters, not the whole list.
        /// </summary>
        private decimal totalSubTotal = 0;
        private decimal totalVatAmount = 0;
        private decimal totalGrandAmount = 0;

        /// <summary>
        /// Hand-written render tree. Each sequence number identifies a fixed source position for
        /// Blazor's diffing, so the numbers must stay literal constants in the code and never be
        /// computed at run time. Reusing one number inside the foreach loop is correct because
        /// every iteration comes from the same source position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // PageTitle sets the browser tab title in both form mode and list mode.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Первинні документи")));
            builder.CloseComponent();

            // noCompany tests only HasValue, whereas the table branch further down also treats a
            // company id of 0 as no company. controlsDisabled locks the toolbar while loading,
            // during an action or without a company. datesDisabled also keeps the date inputs
            // read-only unless the Custom preset is selected.
            bool noCompany = !CompanyContext.CurrentCompanyId.HasValue;
            bool controlsDisabled = noCompany || isLoading || isActionBusy;
            bool datesDisabled = isLoading || isActionBusy || selectedPeriodPreset != DatePeriodPreset.Custom || noCompany;

            // Form mode replaces the whole list view. Filters and cached lists stay in memory and
            // reappear once isFormVisible is reset.
            if (isFormVisible)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "page-container p-0");
                builder.OpenComponent<DocumentEditForm>(5);
                builder.AddComponentParameter(6, "Doc", currentDoc);
                builder.AddComponentParameter(7, "Companies", CompanyContext.AvailableCompanies);
                builder.AddComponentParameter(8, "Counterparties", counterpartiesList);
                // FilteredNomenclature is evaluated on each render and reads currentDoc.CompanyId
                // each time. A company picked inside the form therefore changes the offered items
                // on the next render.
                builder.AddComponentParameter(9, "AvailableNomenclature", FilteredNomenclature);
                builder.AddComponentParameter(10, "ErrorMessage", errorMessage);
                builder.AddComponentParameter(11, "IsSaving", isSavingDoc);
                // Creating callbacks with this as receiver makes Blazor re-render the page after
                // each callback completes. That is why handlers such as ApplyFilters or
                // OnDocTypeFilterChange do not call StateHasChanged themselves.
                builder.AddComponentParameter(12, "OnSave", EventCallback.Factory.Create(this, SaveDocument));
                builder.AddComponentParameter(13, "OnCancel", EventCallback.Factory.Create(this, CloseForm));
                // OnTotalsChanged only re-renders this page. Values the form recomputes on
                // currentDoc then flow back into the form's parameters.
                builder.AddComponentParameter(14, "OnTotalsChanged", EventCallback.Factory.Create(this, StateHasChanged));
                builder.AddComponentParameter(15, "OnCounterpartyCreated", EventCallback.Factory.Create<Counterparty>(this, HandleCounterpartyCreated));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "page-container d-flex flex-column gap-2.5 h-100 min-h-0 overflow-hidden");

                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "page-top-bar flex-shrink-0 m-0");
                builder.AddMarkupContent(20,
                    "<div class=\"page-title-group\"><div class=\"page-icon-box\"><i class=\"bi bi-file-earmark-text fs-5\"></i></div>" +
                    "<div><h3 class=\"page-title\">Первинні документи</h3>" +
                    "<p class=\"page-subtitle\">Облік виписаних та отриманих рахунків, актів наданих послуг, накладних та інвентаризацій</p></div></div>");
                // The create button is rendered only in the active view. The archive view offers
                // no way to create a document.
                if (!showArchived)
                {
                    builder.OpenElement(21, "button");
                    builder.AddAttribute(22, "class", "btn btn-primary d-inline-flex align-items-center gap-2");
                    builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewDocument));
                    builder.AddAttribute(24, "disabled", controlsDisabled);
                    builder.AddMarkupContent(25, "<i class=\"bi bi-plus-lg\"></i>");
                    builder.AddMarkupContent(26, "<span>Створити документ</span>");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "page-toolbar-card flex-shrink-0 flex-column align-items-stretch gap-2 m-0");

                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "row g-2 align-items-center");

                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "col-lg-3 col-md-4 col-sm-12");
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "segmented-control w-100");

                builder.OpenElement(36, "button");
                builder.AddAttribute(37, "type", "button");
                // The two segment buttons switch between active and archived documents. They are
                // disabled only by isActionBusy, not by loading or a missing company, and each
                // click refetches through ToggleArchiveView.
                builder.AddAttribute(38, "class", "segment-btn w-50 justify-content-center " + (!showArchived ? "active" : ""));
                builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleArchiveView(false)));
                builder.AddAttribute(40, "disabled", isActionBusy);
                builder.AddMarkupContent(41, "<i class=\"bi bi-file-earmark-check me-1\"></i>");
                builder.AddMarkupContent(42, "<span>Активні</span>");
                builder.OpenElement(43, "span");
                builder.AddAttribute(44, "class", "count-pill");
                builder.AddContent(45, activeCount);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "type", "button");
                builder.AddAttribute(49, "class", "segment-btn w-50 justify-content-center " + (showArchived ? "active warning" : ""));
                builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleArchiveView(true)));
                builder.AddAttribute(51, "disabled", isActionBusy);
                builder.AddMarkupContent(52, "<i class=\"bi bi-trash3 me-1\"></i>");
                builder.AddMarkupContent(53, "<span>Корзина</span>");
                builder.OpenElement(54, "span");
                builder.AddAttribute(55, "class", "count-pill");
                builder.AddContent(56, archivedCount);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "col-lg-4 col-md-4 col-sm-6");
                builder.OpenElement(60, "select");
                builder.AddAttribute(61, "class", "form-select form-select-sm");
                // Option values are PrimaryDocumentTypes keys, which ApplyFilters compares exactly
                // to DocType. The leading "Всі" option turns type filtering off.
                builder.AddAttribute(62, "value", selectedDocType);
                builder.AddAttribute(63, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDocTypeFilterChange));
                builder.AddAttribute(64, "disabled", controlsDisabled);
                builder.OpenElement(65, "option");
                builder.AddAttribute(66, "value", "Всі");
                builder.AddMarkupContent(67, "📄 Всі типи документів");
                builder.CloseElement();
                foreach (var typeInfo in PrimaryDocumentTypes.All)
                {
                    builder.OpenElement(68, "option");
                    builder.AddAttribute(69, "value", typeInfo.Key);
                    builder.AddContent(70, typeInfo.DisplayName);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "col-lg-5 col-md-4 col-sm-6");
                builder.OpenElement(74, "select");
                builder.AddAttribute(75, "class", "form-select form-select-sm");
                // Option values are enum names, because an enum attribute value renders as its
                // name, so OnDirectionFilterChange can parse them back. "All" fails that parse and
                // clears the filter.
                builder.AddAttribute(76, "value", selectedDirection?.ToString() ?? "All");
                builder.AddAttribute(77, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDirectionFilterChange));
                builder.AddAttribute(78, "disabled", controlsDisabled);
                builder.OpenElement(79, "option");
                builder.AddAttribute(80, "value", "All");
                builder.AddMarkupContent(81, "🔃 Всі напрямки (Продаж, Купівля, Склад)");
                builder.CloseElement();
                builder.OpenElement(83, "option");
                builder.AddAttribute(84, "value", PrimaryDocDirection.Outgoing);
                builder.AddMarkupContent(85, "📤 ");
                builder.AddContent(86, PrimaryDocDirection.Outgoing.ToDisplayName());
                builder.AddMarkupContent(87, " (Продаж / Дохід)");
                builder.CloseElement();
                builder.OpenElement(89, "option");
                builder.AddAttribute(90, "value", PrimaryDocDirection.Incoming);
                builder.AddMarkupContent(91, "📥 ");
                builder.AddContent(92, PrimaryDocDirection.Incoming.ToDisplayName());
                builder.AddMarkupContent(93, " (Купівля / Витрата)");
                builder.CloseElement();
                builder.OpenElement(95, "option");
                builder.AddAttribute(96, "value", PrimaryDocDirection.Internal);
                builder.AddMarkupContent(97, "📋 ");
                builder.AddContent(98, PrimaryDocDirection.Internal.ToDisplayName());
                builder.AddMarkupContent(99, " (Склад / Інвентаризація)");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "row g-2 align-items-center");

                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "col-md-3 col-sm-6");
                builder.OpenElement(105, "select");
                builder.AddAttribute(106, "class", "form-select form-select-sm");
                // Like the direction select, this select uses enum names as option values, and
                // OnPeriodPresetChange parses them back into DatePeriodPreset.
                builder.AddAttribute(107, "value", selectedPeriodPreset);
                builder.AddAttribute(108, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPeriodPresetChange));
                builder.AddAttribute(109, "disabled", controlsDisabled);
                builder.OpenElement(110, "option");
                builder.AddAttribute(111, "value", DatePeriodPreset.CurrentYear);
                builder.AddMarkupContent(112, "📅 Поточний рік");
                builder.CloseElement();
                builder.OpenElement(114, "option");
                builder.AddAttribute(115, "value", DatePeriodPreset.CurrentMonth);
                builder.AddMarkupContent(116, "🗓\uFE0F Поточний місяць");
                builder.CloseElement();
                builder.OpenElement(118, "option");
                builder.AddAttribute(119, "value", DatePeriodPreset.Last30Days);
                builder.AddMarkupContent(120, "⏳ За останні 30 днів");
                builder.CloseElement();
                builder.OpenElement(122, "option");
                builder.AddAttribute(123, "value", DatePeriodPreset.Custom);
                builder.AddMarkupContent(124, "📆 Вказати дати");
                builder.CloseElement();
                builder.OpenElement(126, "option");
                builder.AddAttribute(127, "value", DatePeriodPreset.AllTime);
                builder.AddMarkupContent(128, "🌐 За весь час");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(130, "div");
                builder.AddAttribute(131, "class", "col-md-2 col-sm-3");
                builder.OpenElement(132, "input");
                builder.AddAttribute(133, "type", "date");
                builder.AddAttribute(134, "class", "form-control form-control-sm font-monospace");
                // HTML date inputs need yyyy-MM-dd for their value. A null date renders an empty
                // input.
                builder.AddAttribute(135, "value", fromDate?.ToString("yyyy-MM-dd"));
                builder.AddAttribute(136, "disabled", datesDisabled);
                builder.AddAttribute(137, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFromDateChange));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(139, "div");
                builder.AddAttribute(140, "class", "col-md-2 col-sm-3");
                builder.OpenElement(141, "input");
                builder.AddAttribute(142, "type", "date");
                builder.AddAttribute(143, "class", "form-control form-control-sm font-monospace");
                builder.AddAttribute(144, "value", toDate?.ToString("yyyy-MM-dd"));
                builder.AddAttribute(145, "disabled", datesDisabled);
                builder.AddAttribute(146, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnToDateChange));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(148, "div");
                builder.AddAttribute(149, "class", "col-md-3 col-sm-8");
                builder.OpenElement(150, "div");
                builder.AddAttribute(151, "class", "search-box-wrapper w-100");
                builder.AddAttribute(152, "style", "max-width: 100%;");
                builder.AddMarkupContent(153, "<i class=\"bi bi-search search-icon\"></i>");
                builder.OpenElement(154, "input");
                builder.AddAttribute(155, "type", "text");
                builder.AddAttribute(156, "class", "form-control search-input");
                builder.AddAttribute(157, "placeholder", "Номер, контрагент, ІПН...");
                builder.AddAttribute(158, "disabled", controlsDisabled);
                // This pair reproduces a value binding on the oninput event. The binder updates
                // searchQuery and reruns ApplyFilters on every keystroke. SetUpdatesAttributeName
                // tells the renderer that the browser has already changed value, so the diff does
                // not overwrite what the user is typing.
                builder.AddAttribute(159, "value", BindConverter.FormatValue(searchQuery));
                builder.AddAttribute(160, "oninput", EventCallback.Factory.CreateBinder(this, value =>
                {
                    searchQuery = value;
                    ApplyFilters();
                }, searchQuery));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                // The clear button appears only while the query has non-whitespace text. A
                // whitespace-only query is already ignored by ApplyFilters.
                if (!string.IsNullOrWhiteSpace(searchQuery))
                {
                    builder.OpenElement(161, "button");
                    builder.AddAttribute(162, "class", "position-absolute end-0 top-50 translate-middle-y me-2 border-0 bg-transparent p-1 d-flex align-items-center");
                    builder.AddAttribute(163, "style", "cursor: pointer; color: var(--text-muted);");
                    builder.AddAttribute(164, "type", "button");
                    builder.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearch));
                    builder.AddAttribute(166, "title", "Очистити");
                    builder.AddMarkupContent(167, "<i class=\"bi bi-x-circle-fill fs-6\"></i>");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(169, "div");
                builder.AddAttribute(170, "class", "col-md-2 col-sm-4 text-end");
                builder.OpenElement(171, "button");
                builder.AddAttribute(172, "class", "btn btn-secondary btn-sm w-100 d-inline-flex align-items-center justify-content-center gap-1.5");
                builder.AddAttribute(173, "style", "height: 35px;");
                builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFilters));
                builder.AddAttribute(175, "disabled", controlsDisabled);
                builder.AddMarkupContent(176, "<i class=\"bi bi-arrow-counterclockwise\"></i>");
                builder.AddMarkupContent(177, "<span>Скинути</span>");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();

                // Summary cards are hidden in the archive view, although ApplyFilters still
                // computes totals there over the filtered archived documents.
                if (!showArchived)
                {
                    builder.OpenElement(178, "div");
                    builder.AddAttribute(179, "class", "summary-cards-grid flex-shrink-0 m-0");

                    builder.OpenElement(180, "div");
                    builder.AddAttribute(181, "class", "card p-3 d-flex flex-row justify-content-between align-items-center");
                    builder.OpenElement(182, "div");
                    builder.AddMarkupContent(183, "<div class=\"text-muted small fw-semibold text-uppercase font-monospace\" style=\"font-size: 0.72rem; letter-spacing: 0.4px;\">Сума без ПДВ</div>");
                    builder.OpenElement(184, "div");
                    builder.AddAttribute(185, "class", "fs-5 fw-bold font-monospace mt-1 text-main");
                    builder.AddContent(186, totalSubTotal.ToString("N2"));
                    builder.AddMarkupContent(187, " ₴");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(189, "<div class=\"page-icon-box\" style=\"width: 40px; height: 40px;\"><i class=\"bi bi-calculator fs-5\"></i></div>");
                    builder.CloseElement();

                    builder.OpenElement(191, "div");
                    builder.AddAttribute(192, "class", "card p-3 d-flex flex-row justify-content-between align-items-center");
                    builder.OpenElement(193, "div");
                    builder.AddMarkupContent(194, "<div class=\"text-muted small fw-semibold text-uppercase font-monospace\" style=\"font-size: 0.72rem; letter-spacing: 0.4px;\">Всього ПДВ (20%)</div>");
                    builder.OpenElement(195, "div");
                    builder.AddAttribute(196, "class", "fs-5 fw-bold font-monospace mt-1");
                    builder.AddAttribute(197, "style", "color: var(--info, #78d9ec);");
                    builder.AddContent(198, totalVatAmount.ToString("N2"));
                    builder.AddMarkupContent(199, " ₴");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(201, "<div class=\"page-icon-box\" style=\"width: 40px; height: 40px; background: var(--info-subtle); color: var(--info, #78d9ec);\"><i class=\"bi bi-percent fs-5\"></i></div>");
                    builder.CloseElement();

                    builder.OpenElement(203, "div");
                    builder.AddAttribute(204, "class", "card p-3 d-flex flex-row justify-content-between align-items-center");
                    builder.OpenElement(205, "div");
                    builder.AddMarkupContent(206, "<div class=\"text-muted small fw-semibold text-uppercase font-monospace\" style=\"font-size: 0.72rem; letter-spacing: 0.4px;\">Загальна сума з ПДВ</div>");
                    builder.OpenElement(207, "div");
                    builder.AddAttribute(208, "class", "fs-5 fw-bold font-monospace mt-1");
                    builder.AddAttribute(209, "style", "color: var(--success, #34a853);");
                    builder.AddContent(210, totalGrandAmount.ToString("N2"));
                    builder.AddMarkupContent(211, " ₴");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(213, "<div class=\"page-icon-box\" style=\"width: 40px; height: 40px; background: var(--success-subtle); color: var(--success, #34a853);\"><i class=\"bi bi-cash-stack fs-5\"></i></div>");
                    builder.CloseElement();

                    builder.CloseElement();
                }

                // The checks run in order: the spinner wins first, then a null or zero company id
                // shows the empty-state card, and only then is the table rendered with the
                // filtered list.
                if (isLoading)
                {
                    builder.AddMarkupContent(214,
                        "<div class=\"page-table-card flex-grow-1 m-0\"><div class=\"page-state-container\">" +
                        "<div class=\"spinner-border text-primary mb-3\" style=\"width: 2.2rem; height: 2.2rem;\" role=\"status\"></div>" +
                        "<div class=\"text-muted fw-medium small\">Завантаження первинних документів...</div></div></div>");
                }
                else if ((CompanyContext.CurrentCompanyId ?? 0) == 0)
                {
                    builder.AddMarkupContent(215,
                        "<div class=\"page-table-card flex-grow-1 m-0\"><div class=\"page-state-container\">" +
                        "<i class=\"bi bi-building-exclamation empty-state-icon\"></i>" +
                        "<h5 class=\"mt-3 fw-semibold text-main fs-6\">Підприємство не обрано</h5>" +
                        "<p class=\"page-subtitle max-w-sm mx-auto\">Оберіть діюче підприємство у верхній панелі для перегляду реєстру первинних документів.</p></div></div>");
                }
                else
                {
                    // The table only raises events, and each action is handled by a method of this
                    // page. OnPrint carries a PDF flag and OnCreateBasedOn carries the target
                    // document type, both as tuples.
                    builder.OpenComponent<DocumentRegisterTable>(216);
                    builder.AddComponentParameter(217, "Documents", filteredDocumentsList);
                    builder.AddComponentParameter(218, "ShowArchived", showArchived);
                    builder.AddComponentParameter(219, "OnEdit", EventCallback.Factory.Create<PrimaryDocument>(this, EditDocument));
                    builder.AddComponentParameter(220, "OnDelete", EventCallback.Factory.Create<PrimaryDocument>(this, AskDeleteDocument));
                    builder.AddComponentParameter(221, "OnRestore", EventCallback.Factory.Create<PrimaryDocument>(this, RestoreDocument));
                    builder.AddComponentParameter(222, "OnHardDelete", EventCallback.Factory.Create<PrimaryDocument>(this, AskHardDeleteDocument));
                    builder.AddComponentParameter(223, "OnPrint", EventCallback.Factory.Create<(PrimaryDocument, bool)>(this, PrintDocument));
                    builder.AddComponentParameter(224, "OnCreateBasedOn", EventCallback.Factory.Create<(PrimaryDocument, string)>(this, CreateBasedOn));
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }

            // Placed outside the form/list branch, so it renders in both modes. It opens only when
            // showDeleteModal is set and docToDelete is not null. isHardDelete switches the title,
            // colours, text and confirm button between moving to the bin and permanent deletion.
            builder.OpenComponent<AppModal>(225);
            builder.AddComponentParameter(226, "IsOpen", showDeleteModal && docToDelete != null);
            builder.AddComponentParameter(227, "Title", isHardDelete ? "Остаточне видалення документа" : "Переміщення документа в корзину");
            builder.AddComponentParameter(228, "Icon", "bi-exclamation-triangle-fill");
            builder.AddComponentParameter(229, "IconColorClass", isHardDelete ? "text-danger" : "text-warning");
            builder.AddComponentParameter(230, "MaxWidth", "480px");
            builder.AddComponentParameter(231, "OnClose", EventCallback.Factory.Create(this, CloseDeleteModal));
            builder.AddAttribute(232, "ChildContent", (RenderFragment)(content =>
            {
                // The fragment reads docToDelete's fields below, so it renders nothing once
                // CloseDeleteModal has cleared the target.
                if (docToDelete == null) return;

                if (isHardDelete)
                {
                    content.OpenElement(233, "p");
                    content.AddAttribute(234, "class", "mb-3 text-danger fw-semibold");
                    content.AddAttribute(235, "style", "font-size: 0.88rem; line-height: 1.45;");
                    content.AddMarkupContent(236, "Увага! Документ «");
                    content.AddContent(237, docToDelete.DocType);
                    content.AddMarkupContent(238, " № ");
                    content.AddContent(239, docToDelete.DocNumber);
                    content.AddMarkupContent(240, "» буде безповоротно стертий з бази даних.");
                    content.CloseElement();
                }
                else
                {
                    content.OpenElement(241, "p");
                    content.AddAttribute(242, "class", "mb-3 text-secondary");
                    content.AddAttribute(243, "style", "font-size: 0.88rem; line-height: 1.45;");
                    content.AddMarkupContent(244, "Перемістити документ ");
                    content.OpenElement(245, "strong");
                    content.AddAttribute(246, "class", "text-main");
                    content.AddMarkupContent(247, "«");
                    content.AddContent(248, docToDelete.DocType);
                    content.AddMarkupContent(249, " № ");
                    content.AddContent(250, docToDelete.DocNumber);
                    content.AddMarkupContent(251, "»");
                    content.CloseElement();
                    content.AddMarkupContent(252, " у корзину?");
                    content.CloseElement();
                }

                content.OpenElement(253, "div");
                content.AddAttribute(254, "class", "p-3 rounded-3 mb-3");
                content.AddAttribute(255, "style", "background-color: var(--control-bg, #282a2c); border: 1px solid var(--card-border);");

                content.OpenElement(256, "div");
                content.AddAttribute(257, "class", "d-flex justify-content-between align-items-center mb-1.5");
                content.AddMarkupContent(258, "<span class=\"text-secondary small\">Контрагент:</span>");
                content.OpenElement(259, "strong");
                content.AddAttribute(260, "class", "text-main small");
                // A null Counterparty is shown as a dash instead of a name.
                content.AddContent(261, docToDelete.Counterparty?.Name ?? "—");
                content.CloseElement();
                content.CloseElement();

                content.OpenElement(263, "div");
                content.AddAttribute(264, "class", "d-flex justify-content-between align-items-center mb-1.5");
                content.AddMarkupContent(265, "<span class=\"text-secondary small\">Дата документа:</span>");
                content.OpenElement(266, "strong");
                content.AddAttribute(267, "class", "font-monospace text-main small");
                content.AddContent(268, docToDelete.DocDate.ToString("dd.MM.yyyy"));
                content.CloseElement();
                content.CloseElement();

                content.OpenElement(270, "div");
                content.AddAttribute(271, "class", "d-flex justify-content-between align-items-center pt-2 border-top");
                content.AddMarkupContent(272, "<span class=\"text-secondary small\">Сума з ПДВ:</span>");
                content.OpenElement(273, "strong");
                content.AddAttribute(274, "class", "font-monospace fs-6");
                content.AddAttribute(275, "style", "color: var(--success, #34a853);");
                content.AddContent(276, docToDelete.TotalAmount.ToString("N2"));
                content.AddMarkupContent(277, " ₴");
                content.CloseElement();
                content.CloseElement();

                content.CloseElement();

                content.OpenElement(278, "p");
                content.AddAttribute(279, "class", "text-secondary small mb-0");
                content.AddAttribute(280, "style", "font-size: 0.78rem; line-height: 1.4;");
                content.AddContent(281, isHardDelete
                    ? "Цю дію неможливо скасувати."
                    : "Складські рухи будуть тимчасово призупинені, а документ можна відновити у будь-який момент із вкладки «Корзина».");
                content.CloseElement();
            }));
            builder.AddAttribute(282, "FooterContent", (RenderFragment)(footer =>
            {
                footer.OpenElement(283, "button");
                footer.AddAttribute(284, "type", "button");
                footer.AddAttribute(285, "class", "btn btn-secondary px-3");
                footer.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDeleteModal));
                footer.AddAttribute(287, "disabled", isActionBusy);
                footer.AddMarkupContent(288, "Скасувати");
                footer.CloseElement();

                footer.OpenElement(290, "button");
                footer.AddAttribute(291, "type", "button");
                footer.AddAttribute(292, "class", "btn " + (isHardDelete ? "btn-danger" : "btn-warning") + " px-3 d-inline-flex align-items-center gap-1.5");
                footer.AddAttribute(293, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteDocument));
                footer.AddAttribute(294, "disabled", isActionBusy);
                // While the archive or delete call runs, the icon is swapped for a spinner and
                // both footer buttons are disabled.
                if (isActionBusy)
                {
                    footer.AddMarkupContent(295, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span>");
                }
                else
                {
                    footer.OpenElement(296, "i");
                    footer.AddAttribute(297, "class", "bi " + (isHardDelete ? "bi-x-circle" : "bi-trash"));
                    footer.CloseElement();
                }
                footer.OpenElement(298, "span");
                footer.AddContent(299, isHardDelete ? "Так, стерти назавжди" : "Перемістити в корзину");
                footer.CloseElement();
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Chooses the nomenclature offered in the form. The target company is the document's own
        /// CompanyId when positive, otherwise the page's current company. With a target, it returns
        /// that company's items plus shared ones (CompanyId 0 or null). If none match, or there is
        /// no target, it returns the whole list. Example: target 5 with items of companies 5, 7 and
        /// null gives the items of 5 and null. With items only of company 7 and target 5, nothing
        /// matches, so all items are offered.
        /// </summary>
        private List<Nomenclature> FilteredNomenclature
        {
            get
            {
                if (!nomenclatureList.Any()) return new List<Nomenclature>();

                int targetCompId = currentDoc.CompanyId > 0
                    ? currentDoc.CompanyId
                    : CompanyContext.CurrentCompanyId ?? 0;

                if (targetCompId > 0)
                {
                    var ownNom = nomenclatureList.Where(n =>
                        n.CompanyId == targetCompId ||
                        n.CompanyId == 0 ||
                        n.CompanyId is null).ToList();

                    if (ownNom.Any()) return ownNom;
                }

                return nomenclatureList;
            }
        }

        protected override async Task OnInitializedAsync()
        {
            // The handler is subscribed before the first await, so a company change during the
            // initial load already reaches this page.
            CompanyContext.OnCompanyChanged += HandleGlobalCompanyChanged;
            // Reference lists load before documents. An exception from
            // LoadCounterpartiesAndNomenclature is not caught here, while LoadData handles its own
            // failures with a toast.
            await LoadCounterpartiesAndNomenclature();
            await LoadData();
        }

        private async Task LoadCounterpartiesAndNomenclature()
        {
            // A null result from either service is replaced by an empty list, so
            // FilteredNomenclature and the form never receive null.
            var cps = await CounterpartyService.GetAllAsync(false);
            counterpartiesList = cps ?? new List<Counterparty>();

            var noms = await NomenclatureService.GetNomenclatureAsync();
            nomenclatureList = noms ?? new List<Nomenclature>();
        }

        /// <summary>
        /// Raised by CompanyContext rather than by a Blazor event. The work is therefore marshalled
        /// through InvokeAsync and the page is re-rendered explicitly, since no EventCallback does
        /// it here. The form is closed so nothing is edited against the new company's lists. A
        /// failure loading reference lists is toasted, and documents are reloaded anyway.
        /// </summary>
        private async void HandleGlobalCompanyChanged()
        {
            isFormVisible = false;

            await InvokeAsync(async () =>
            {
                try
                {
                    await LoadCounterpartiesAndNomenclature();
                }
                catch (Exception ex)
                {
                    Toast.ShowError($"Помилка завантаження довідників: {ex.Message}", "Помилка");
                }
                await LoadData();
                StateHasChanged();
            });
        }

        /// <summary>
        /// Refetches counts and documents of the current company for the current view
        /// (showArchived), then reapplies the in-memory filters. Type and search go to the service
        /// as "Всі" and an empty string, so the whole view is cached and all filtering happens in
        /// ApplyFilters. With a null or zero company id, everything is cleared and zeroed without
        /// calling the service. A service failure is toasted, and whatever was not yet replaced
        /// stays as it was. isLoading is reset on every path.
        /// </summary>
        private async Task LoadData()
        {
            int currentCompId = CompanyContext.CurrentCompanyId ?? 0;

            if (currentCompId == 0)
            {
                allDocumentsList.Clear();
                filteredDocumentsList.Clear();
                totalSubTotal = totalVatAmount = totalGrandAmount = 0;
                activeCount = 0;
                archivedCount = 0;
                isLoading = false;
                return;
            }

            // Switches the list to the spinner. When LoadData runs inside an event handler, Blazor
            // renders that state at the handler's first incomplete await.
            isLoading = true;
            try
            {
                var (aCount, arCount) = await DocService.GetCountsAsync(currentCompId);
                activeCount = aCount;
                archivedCount = arCount;

                var docs = await DocService.GetDocumentsAsync(currentCompId, "Всі", "", showArchived);
                allDocumentsList = docs ?? new List<PrimaryDocument>();
                ApplyFilters();
            }
            catch (Exception ex)
            {
                Toast.ShowError($"Помилка завантаження документів: {ex.Message}", "Помилка");
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>
        /// Ignored while an action runs. Active and archived sets are fetched separately, so
        /// switching views refetches, and the current filters are kept and reapplied to the new
        /// list.
        /// </summary>
        private async Task ToggleArchiveView(bool isArchived)
        {
            if (isActionBusy) return;
            showArchived = isArchived;
            await LoadData();
        }

        /// <summary>
        /// Rebuilds filteredDocumentsList from allDocumentsList by applying each active filter in
        /// turn. It then sorts the result newest first and sums the three totals over it. It runs
        /// synchronously after every filter change and after each successful load, so the table and
        /// the summary cards show the same set.
        /// </summary>
        private void ApplyFilters()
        {
            IEnumerable<PrimaryDocument> filtered = allDocumentsList;

            // Both sides are compared by calendar day, so the bounds are whole inclusive days. A
            // toDate at midnight on the 31st still admits a document dated late that day.
            if (fromDate.HasValue) filtered = filtered.Where(d => d.DocDate.Date >= fromDate.Value.Date);
            if (toDate.HasValue) filtered = filtered.Where(d => d.DocDate.Date <= toDate.Value.Date);

            if (selectedDocType != "Всі")
                filtered = filtered.Where(d => d.DocType == selectedDocType);

            if (selectedDirection.HasValue)
                filtered = filtered.Where(d => d.Direction == selectedDirection.Value);

            // The query is trimmed and lower-cased, and matching is case-insensitive for number,
            // notes, basis text and counterparty name. The tax id is matched as stored, without
            // lower-casing. Example: the query " ABC " becomes "abc" and matches the number
            // "Abc-12".
            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                string q = searchQuery.ToLower().Trim();
                filtered = filtered.Where(d =>
                    d.DocNumber.ToLower().Contains(q) ||
                    (d.Notes != null && d.Notes.ToLower().Contains(q)) ||
                    (d.BasisDocumentText != null && d.BasisDocumentText.ToLower().Contains(q)) ||
                    (d.Counterparty != null && d.Counterparty.Name.ToLower().Contains(q)) ||
                    (d.Counterparty?.TaxId != null && d.Counterparty.TaxId.Contains(q)));
            }

            // Sorted by DocDate descending. Documents with equal dates keep their service order
            // because OrderByDescending is stable.
            filteredDocumentsList = filtered.OrderByDescending(d => d.DocDate).ToList();

            totalSubTotal = filteredDocumentsList.Sum(d => d.SubTotal);
            totalVatAmount = filteredDocumentsList.Sum(d => d.VatAmount);
            totalGrandAmount = filteredDocumentsList.Sum(d => d.TotalAmount);
        }

        /// <summary>
        /// Parses the selected enum name and turns it into a concrete range based on today. Custom
        /// matches no case: it keeps the current dates and only unlocks the inputs. CurrentYear
        /// spans 1 January to 31 December. CurrentMonth ends on the first of the next month minus
        /// one day; for a day in February of a leap year, that is the 29th. Last30Days starts 30
        /// days before today and includes today, so it covers 31 calendar days. An unparseable
        /// value changes nothing.
        /// </summary>
        private void OnPeriodPresetChange(ChangeEventArgs e)
        {
            if (Enum.TryParse<DatePeriodPreset>(e.Value?.ToString(), out var preset))
            {
                selectedPeriodPreset = preset;
                // DateTime.Today is local time. SpecifyKind below only relabels the kind as Utc
                // and does not shift the value.
                DateTime today = DateTime.Today;

                switch (selectedPeriodPreset)
                {
                    case DatePeriodPreset.CurrentYear:
                        fromDate = DateTime.SpecifyKind(new DateTime(today.Year, 1, 1), DateTimeKind.Utc);
                        toDate = DateTime.SpecifyKind(new DateTime(today.Year, 12, 31), DateTimeKind.Utc);
                        break;
                    case DatePeriodPreset.CurrentMonth:
                        fromDate = DateTime.SpecifyKind(new DateTime(today.Year, today.Month, 1), DateTimeKind.Utc);
                        toDate = DateTime.SpecifyKind(fromDate.Value.AddMonths(1).AddDays(-1), DateTimeKind.Utc);
                        break;
                    case DatePeriodPreset.Last30Days:
                        fromDate = DateTime.SpecifyKind(today.AddDays(-30), DateTimeKind.Utc);
                        toDate = DateTime.SpecifyKind(today, DateTimeKind.Utc);
                        break;
                    case DatePeriodPreset.AllTime:
                        fromDate = null;
                        toDate = null;
                        break;
                }

                ApplyFilters();
            }
        }

        private void OnFromDateChange(ChangeEventArgs e)
        {
            // Editing either date switches the preset to Custom, so the preset selector no longer
            // claims a range that no longer holds. A cleared input removes the bound; an
            // unparseable one leaves the old date in place.
            if (DateTime.TryParse(e.Value?.ToString(), out DateTime d))
            {
                // d.Date drops any time part, so the stored bound is a whole day before
                // ApplyFilters compares it.
                fromDate = DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);
                selectedPeriodPreset = DatePeriodPreset.Custom;
                ApplyFilters();
            }
            else if (string.IsNullOrEmpty(e.Value?.ToString()))
            {
                fromDate = null;
                selectedPeriodPreset = DatePeriodPreset.Custom;
                ApplyFilters();
            }
        }

        /// <summary>
        /// Mirrors OnFromDateChange for the upper bound. A parsed date is truncated to its day and
        /// marked Utc, and an empty value clears the bound. Either path switches the preset to
        /// Custom and reruns the filters.
        /// </summary>
        private void OnToDateChange(ChangeEventArgs e)
        {
            if (DateTime.TryParse(e.Value?.ToString(), out DateTime d))
            {
                toDate = DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);
                selectedPeriodPreset = DatePeriodPreset.Custom;
                ApplyFilters();
            }
            else if (string.IsNullOrEmpty(e.Value?.ToString()))
            {
                toDate = null;
                selectedPeriodPreset = DatePeriodPreset.Custom;
                ApplyFilters();
            }
        }

        private void OnDocTypeFilterChange(ChangeEventArgs e)
        {
            // A null value falls back to the "Всі" sentinel, which means no type filter.
            selectedDocType = e.Value?.ToString() ?? "Всі";
            ApplyFilters();
        }

        private void OnDirectionFilterChange(ChangeEventArgs e)
        {
            // "All", and any other value that is not a PrimaryDocDirection name, clears the
            // direction filter.
            if (Enum.TryParse<PrimaryDocDirection>(e.Value?.ToString(), out PrimaryDocDirection dir))
            {
                selectedDirection = dir;
            }
            else
            {
                selectedDirection = null;
            }
            ApplyFilters();
        }

        private void ClearSearch()
        {
            searchQuery = "";
            ApplyFilters();
        }

        /// <summary>
        /// Returns each filter to its initial value: AllTime with no dates, all types, all
        /// directions and no search. The active/archived choice stays as it is, and nothing is
        /// refetched.
        /// </summary>
        private void ResetFilters()
        {
            selectedPeriodPreset = DatePeriodPreset.AllTime;
            fromDate = null;
            toDate = null;
            selectedDocType = "Всі";
            selectedDirection = null;
            searchQuery = "";
            ApplyFilters();
        }

        /// <summary>
        /// Opens the form with a new document of the first registered type, using that type's
        /// default direction and unit. It gets today's date and the active company's id, or 0 when
        /// there is none, which SaveDocument then rejects. VAT is preset from the company's HasVat
        /// only when the default direction is Outgoing; otherwise it starts off. The single
        /// starting line has quantity 1, giving the form a row to fill.
        /// </summary>
        private void CreateNewDocument()
        {
            if (isActionBusy || isSavingDoc) return;

            var firstInfo = PrimaryDocumentTypes.All.First();
            var activeComp = CompanyContext.CurrentCompany;

            bool hasVatDefault = firstInfo.DefaultDirection == PrimaryDocDirection.Outgoing
                ? activeComp?.HasVat ?? false
                : false;

            currentDoc = new PrimaryDocument
            {
                DocType = firstInfo.Key,
                Direction = firstInfo.DefaultDirection,
                DocDate = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc),
                CompanyId = activeComp?.Id ?? 0,
                HasVat = hasVatDefault,
                Status = PrimaryDocStatus.Formed,
                Items = new List<PrimaryDocumentItem>
                {
                    new PrimaryDocumentItem
                    {
                        Quantity = 1,
                        Unit = firstInfo.DefaultUnit
                    }
                }
            };

            errorMessage = "";
            isFormVisible = true;
        }

        /// <summary>
        /// Builds a new document of the target type from an existing one and opens it in the form
        /// as a draft. The basis is reloaded by id through DocService before CreateBasedOnAsync
        /// receives it, rather than using the row object the table passed.
        /// </summary>
        private async Task CreateBasedOn((PrimaryDocument Doc, string TargetType) args)
        {
            if (isActionBusy || isSavingDoc) return;
            // isActionBusy disables the toolbar and blocks other actions until the draft is built;
            // the finally block clears it even when the service throws, whose error is shown as a
            // toast.
            isActionBusy = true;

            try
            {
                var fullBasis = await DocService.GetByIdAsync(args.Doc.Id);
                if (fullBasis == null)
                {
                    // A missing basis document ends the action silently, and the finally block
                    // still clears isActionBusy.
                    return;
                }

                var draft = await DocService.CreateBasedOnAsync(fullBasis, args.TargetType);
                currentDoc = draft;
                errorMessage = "";
                isFormVisible = true;

                Toast.ShowInfo($"Сформовано чернетку «{args.TargetType}» на підставі рахунку № {args.Doc.DocNumber}.", "Інформація");
            }
            catch (Exception ex)
            {
                Toast.ShowError($"Помилка формування документа: {ex.Message}", "Помилка");
            }
            finally
            {
                isActionBusy = false;
            }
        }

        /// <summary>
        /// Hands the form the table's row object itself, so form edits change that object inside
        /// allDocumentsList at once. LoadData after a save replaces the list with fetched data.
        /// </summary>
        private void EditDocument(PrimaryDocument doc)
        {
            if (isActionBusy || isSavingDoc) return;
            currentDoc = doc;
            errorMessage = "";
            isFormVisible = true;
        }

        /// <summary>
        /// Refused during a save, so the form stays up until SaveDocument finishes. Cancelling does
        /// not reload the cached list.
        /// </summary>
        private void CloseForm()
        {
            if (isSavingDoc) return;
            isFormVisible = false;
        }

        /// <summary>
        /// Adds a counterparty created from inside the form to the list passed to it, skipping one
        /// whose Id is already present. The new counterparty can then be picked without reloading
        /// the reference lists.
        /// </summary>
        private void HandleCounterpartyCreated(Counterparty newCp)
        {
            if (!counterpartiesList.Any(c => c.Id == newCp.Id))
            {
                counterpartiesList.Add(newCp);
            }
            StateHasChanged();
        }

        /// <summary>
        /// Validates in order and stops at the first failure with a warning toast. It requires a
        /// company; a counterparty, unless the direction is Internal or the type is "Акт
        /// інвентаризації"; a non-blank number; and at least one item with a name. Only then is
        /// isSavingDoc set. On success the form closes and the list reloads before the success
        /// toast. On failure the form stays open and shows the message through ErrorMessage.
        /// </summary>
        private async Task SaveDocument()
        {
            if (isSavingDoc) return;
            errorMessage = "";

            if (currentDoc.CompanyId <= 0)
            {
                Toast.ShowWarning("Оберіть підприємство.", "Увага");
                return;
            }

            if (currentDoc.Direction != PrimaryDocDirection.Internal &&
                currentDoc.DocType != "Акт інвентаризації" &&
                currentDoc.CounterpartyId <= 0)
            {
                Toast.ShowWarning("Оберіть контрагента.", "Увага");
                return;
            }

            if (string.IsNullOrWhiteSpace(currentDoc.DocNumber))
            {
                Toast.ShowWarning("Вкажіть номер документа.", "Увага");
                return;
            }

            // The check passes when any item has a name, whatever the other items hold.
            if (!currentDoc.Items.Any() || currentDoc.Items.All(i => string.IsNullOrWhiteSpace(i.Name)))
            {
                Toast.ShowWarning("Додайте хоча б один товар чи послугу з назвою.", "Увага");
                return;
            }

            isSavingDoc = true;
            // Renders now, so the form receives IsSaving as true before the awaited save starts.
            StateHasChanged();
            try
            {
                await DocService.SaveAsync(currentDoc);

                string docTitle = $"{currentDoc.DocType} № {currentDoc.DocNumber}";

                isFormVisible = false;
                await LoadData();
                Toast.ShowSuccess($"Документ «{docTitle}» успішно збережено!", "Успішно");
            }
            catch (Exception ex)
            {
                // The inner exception's message is used when there is one, otherwise the outer
                // one. The same text goes to the form and to the toast.
                string errMsg = ex.InnerException?.Message ?? ex.Message;
                errorMessage = errMsg;
                Toast.ShowError($"Помилка збереження: {errMsg}", "Помилка");
            }
            finally
            {
                isSavingDoc = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// State of the delete confirmation. docToDelete is the document awaiting confirmation, and
        /// isHardDelete chooses permanent deletion over moving it to the bin. The two Ask methods
        /// set all three fields, and CloseDeleteModal resets them.
        /// </summary>
        private bool showDeleteModal = false;
        private bool isHardDelete = false;
        private PrimaryDocument? docToDelete = null;

        /// <summary>
        /// Ignored while an action runs, so the pending target cannot be swapped during a delete or
        /// archive call.
        /// </summary>
        private void AskDeleteDocument(PrimaryDocument doc)
        {
            if (isActionBusy) return;
            docToDelete = doc;
            isHardDelete = false;
            showDeleteModal = true;
        }

        private void AskHardDeleteDocument(PrimaryDocument doc)
        {
            if (isActionBusy) return;
            docToDelete = doc;
            isHardDelete = true;
            showDeleteModal = true;
        }

        private void CloseDeleteModal()
        {
            // Ignored while busy, so neither the cancel button nor the modal's own close can
            // dismiss it during the confirmed operation.
            if (isActionBusy) return;
            showDeleteModal = false;
            docToDelete = null;
            isHardDelete = false;
        }

        /// <summary>
        /// The title is captured before the call, for the toast shown after the list reloads.
        /// </summary>
        private async Task ConfirmDeleteDocument()
        {
            // A repeated click while busy, or a click after the target was cleared, does nothing.
            if (isActionBusy || docToDelete == null) return;
            // Set and rendered before the await, so both modal buttons are disabled and the
            // confirm button shows its spinner during the call.
            isActionBusy = true;
            StateHasChanged();

            try
            {
                string title = $"{docToDelete.DocType} № {docToDelete.DocNumber}";
                if (isHardDelete)
                {
                    await DocService.HardDeleteAsync(docToDelete.Id);
                    // Clearing showDeleteModal before the reload hides the modal, while
                    // docToDelete keeps its value until the next Ask call replaces it. If the
                    // service call throws, neither is cleared, so the modal stays open for another
                    // try or a cancel.
                    showDeleteModal = false;
                    await LoadData();
                    Toast.ShowSuccess($"Документ «{title}» остаточно видалено!", "Успішно");
                }
                else
                {
                    await DocService.ArchiveAsync(docToDelete.Id);
                    showDeleteModal = false;
                    await LoadData();
                    Toast.ShowWarning($"Документ «{title}» переміщено в корзину.", "Увага");
                }
            }
            catch (Exception ex)
            {
                Toast.ShowError($"Помилка: {ex.Message}", "Помилка");
            }
            finally
            {
                isActionBusy = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Restores by id, then reloads the current view so the list and both counts reflect the
        /// change, then shows a toast. The passed document is used only for its id and the toast
        /// text. isActionBusy blocks other list actions meanwhile.
        /// </summary>
        private async Task RestoreDocument(PrimaryDocument doc)
        {
            if (isActionBusy) return;
            isActionBusy = true;
            try
            {
                await DocService.RestoreAsync(doc.Id);
                await LoadData();
                Toast.ShowSuccess($"Документ «{doc.DocType} № {doc.DocNumber}» успішно відновлено!", "Успішно");
            }
            catch (Exception ex)
            {
                Toast.ShowError($"Помилка відновлення: {ex.Message}", "Помилка");
            }
            finally
            {
                isActionBusy = false;
            }
        }

        /// <summary>
        /// Reloads the document by id and generates an Excel file with the template chosen by
        /// DocType, using InvoiceExcelService for any other type. It converts that file to PDF when
        /// the flag asks, and opens the result through FileLauncherService. isActionBusy is not set
        /// here, so other actions stay available meanwhile. A missing document does nothing, and
        /// any error becomes a toast.
        /// </summary>
        private async Task PrintDocument((PrimaryDocument Doc, bool IsPdf) args)
        {
            try
            {
                var fullDoc = await DocService.GetByIdAsync(args.Doc.Id);
                if (fullDoc != null)
                {
                    string formatTitle = args.IsPdf ? "PDF" : "Excel";
                    Toast.ShowInfo($"Формування «{fullDoc.DocType} № {fullDoc.DocNumber}» ({formatTitle})...", "Інформація");

                    string excelPath = fullDoc.DocType switch
                    {
                        "Акт виконаних робіт" => await Services.PdfTemplates.ActExcelService.GenerateAsync(fullDoc),
                        "Видаткова накладна" => await Services.PdfTemplates.WaybillExcelService.GenerateAsync(fullDoc),
                        "Акт інвентаризації" => await Services.PdfTemplates.InventoryActExcelService.GenerateAsync(fullDoc),
                        _ => await Services.PdfTemplates.InvoiceExcelService.GenerateAsync(fullDoc)
                    };

                    string targetPath = excelPath;
                    if (args.IsPdf)
                    {
                        // The PDF is made by converting the generated workbook, so the Excel step
                        // runs for both formats.
                        targetPath = DocConverter.ConvertXlsxToPdf(excelPath);
                    }

                    await FileLauncherService.OpenAsync(targetPath, $"{fullDoc.DocType} ({formatTitle})");
                }
            }
            catch (Exception ex)
            {
                Toast.ShowError($"Помилка формування документа: {ex.Message}", "Помилка");
            }
        }
        /// <summary>
        /// Removes the handler added in OnInitializedAsync. Without this, CompanyContext would keep
        /// a reference to this component and keep invoking the handler after the page is gone.
        /// </summary>
        public void Dispose()
        {
            CompanyContext.OnCompanyChanged -= HandleGlobalCompanyChanged;
        }
    }
}
