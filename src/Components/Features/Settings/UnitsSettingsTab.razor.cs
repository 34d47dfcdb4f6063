/*
 * Renders a settings tab that lists units of measure in a table and lets the user switch a unit on
 * or off, create or edit one in a modal form, and delete one after a confirmation modal. The table
 * and both modals are built by hand in BuildRenderTree from a small set of shared fields:
 * unitsList, editingUnit, unitToDelete and two open flags. Event handlers change those fields, and
 * because every EventCallback is created with this component as receiver, Blazor re-renders the
 * component when a handler finishes. Each change first goes through UnitOfMeasureService, then the
 * whole list is fetched again with LoadUnits instead of being patched locally. Results and
 * validation messages are shown through ToastService.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Components.Common;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Helpers;
using ElbeDor.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace ElbeDor.Components.Features.Settings
{
    /// <summary>
    /// Component with no markup file: its whole UI comes from the BuildRenderTree override below,
    /// so any layout change is made by editing builder calls here.
    /// </summary>
    public class UnitsSettingsTab : ComponentBase
    {
        /// <summary>
        /// Both services are injected by the framework before OnInitializedAsync runs, so the
        /// default! placeholder is never read by the handlers.
        /// </summary>
        [Inject] private ToastService Toast { get; set; } = default!;
        [Inject] private UnitOfMeasureService UnitService { get; set; } = default!;

        /// <summary>
        /// Starts empty, so the first render, which happens while the initial LoadUnits is still
        /// awaiting, shows the empty-state row until the data arrives.
        /// </summary>
        private List<UnitOfMeasure> unitsList = new();
        /// <summary>
        /// Never null. It starts as a blank unit with Id 0, and each modal opening replaces it with
        /// a fresh instance, so the form always edits an object that is not shown in the table.
        /// </summary>
        private UnitOfMeasure editingUnit = new();
        /// <summary>
        /// Null when no deletion is pending. It points at the row object from unitsList that the
        /// user chose to delete.
        /// </summary>
        private UnitOfMeasure? unitToDelete;

        /// <summary>
        /// Visibility flag for the create/edit modal; set by the open methods, cleared by cancel,
        /// close and a successful save.
        /// </summary>
        private bool isModalOpen = false;
        /// <summary>
        /// Visibility flag for the delete modal; the modal is only shown while unitToDelete is also
        /// set.
        /// </summary>
        private bool isDeleteOpen = false;

        /// <summary>
        /// The sequence numbers passed to the builder are fixed literals tied to each source
        /// position, which the Blazor diff relies on to match frames between renders. Inside the
        /// row loop the same numbers repeat on every iteration, and the rows are matched by
        /// position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-column h-100 w-100 gap-2");

            // Header with title and add button
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "page-top-bar pb-2 border-bottom");
            builder.AddMarkupContent(4, "<div class=\"page-title-group\"><div class=\"page-icon-box\"><i class=\"bi bi-rulers fs-4\"></i></div>\r\n            <div><h5 class=\"page-title fs-6 mb-0\">Одиниці виміру (КСПОВО ДК 011-96)</h5>\r\n                <p class=\"page-subtitle mb-0\">Довідник одиниць вимірювання для номенклатури товарів та послуг</p></div></div>\r\n        ");
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "class", "btn btn-primary d-flex align-items-center gap-2 px-3 py-2");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateModal));
            builder.AddMarkupContent(8, "<i class=\"bi bi-plus-lg\"></i>\r\n            ");
            builder.AddMarkupContent(9, "<span>Додати одиницю</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(10, "\r\n\r\n    \r\n    ");

            // Units table
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "page-table-card");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "table-scroll-area");
            builder.OpenElement(15, "table");
            builder.AddAttribute(16, "class", "custom-table");
            builder.AddMarkupContent(17, "<thead><tr><th style=\"width: 80px;\" class=\"text-center\">Статус</th>\r\n                        <th style=\"width: 130px; white-space: nowrap;\">Код КСПОВО</th>\r\n                        <th style=\"width: 140px; white-space: nowrap;\">Позначення</th>\r\n                        <th style=\"min-width: 200px;\">Повна назва</th>\r\n                        <th style=\"width: 170px;\">Призначення</th>\r\n                        <th style=\"width: 80px; white-space: nowrap;\" class=\"text-end pe-3\">Дії</th></tr></thead>\r\n                ");
            builder.OpenElement(18, "tbody");

            // An empty list produces one placeholder row whose colspan of 6 matches the six header
            // columns above.
            if (!unitsList.Any())
            {
                builder.AddMarkupContent(19, "<tr><td colspan=\"6\" class=\"text-center py-5\"><div class=\"page-state-container p-0\"><i class=\"bi bi-rulers empty-state-icon mb-2\"></i>\r\n                                    <h5 class=\"empty-state-title\">Немає доданих одиниць виміру</h5>\r\n                                    <p class=\"empty-state-subtitle\">Додайте першу одиницю за допомогою кнопки вгорі.</p></div></td></tr>");
            }
            else
            {
                // Each iteration has its own foreach variable, so the toggle, edit and delete
                // lambdas below each capture the unit of their own row and not the last one in the
                // list.
                foreach (var unit in unitsList)
                {
                    builder.OpenElement(20, "tr");
                    // Inactive rows are shown faded.
                    builder.AddAttribute(21, "class", unit.IsActive ? "" : "opacity-50");

                    builder.OpenElement(22, "td");
                    builder.AddAttribute(23, "class", "text-center");
                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "class", "form-check form-switch d-inline-block mb-0");
                    builder.OpenElement(26, "input");
                    builder.AddAttribute(27, "class", "form-check-input ms-0");
                    builder.AddAttribute(28, "type", "checkbox");
                    // A boolean attribute value makes Blazor emit the checked attribute when true
                    // and leave it out when false.
                    builder.AddAttribute(29, "checked", unit.IsActive);
                    // The change event's value is ignored. Only the Id is passed on, and the
                    // switch's new position comes from the list that ToggleActive reloads, not
                    // from what the browser reports.
                    builder.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleActive(unit.Id)));
                    builder.AddAttribute(31, "style", "cursor: pointer;");
                    builder.AddAttribute(32, "title", "Увімкнути/Вимкнути одиницю");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(33, "\r\n\r\n                                ");

                    builder.OpenElement(34, "td");
                    builder.AddAttribute(35, "style", "white-space: nowrap;");
                    builder.OpenElement(36, "span");
                    builder.AddAttribute(37, "class", "tax-id-code");
                    builder.AddContent(38, unit.Code);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(39, "\r\n\r\n                                ");

                    builder.OpenElement(40, "td");
                    builder.OpenElement(41, "span");
                    builder.AddAttribute(42, "class", "fw-bold font-monospace");
                    builder.AddAttribute(43, "style", "color: var(--primary); font-size: 0.92rem;");
                    builder.AddContent(44, unit.Symbol);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(45, "\r\n\r\n                                ");

                    builder.OpenElement(46, "td");
                    builder.OpenElement(47, "div");
                    builder.AddAttribute(48, "class", "fw-semibold");
                    builder.AddAttribute(49, "style", "color: var(--text-main); line-height: 1.35;");
                    builder.AddContent(50, unit.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(51, "\r\n\r\n                                ");

                    builder.OpenElement(52, "td");
                    // Badge choice: Services gets the info color and a briefcase icon, Goods gets
                    // the warning color and a box icon, and any other value, including All, gets
                    // the plain badge with a globe icon.
                    if (unit.AppliesTo == UnitAppliesTo.Services)
                    {
                        builder.OpenElement(53, "span");
                        builder.AddAttribute(54, "class", "badge-custom-pill");
                        builder.AddAttribute(55, "style", "color: var(--info); background: rgba(2, 132, 199, 0.12); border-color: rgba(2, 132, 199, 0.25);");
                        builder.AddMarkupContent(56, "<i class=\"bi bi-briefcase me-1\"></i>");
                        builder.AddContent(57, unit.AppliesTo.ToDisplayName());
                        builder.CloseElement();
                    }
                    else if (unit.AppliesTo == UnitAppliesTo.Goods)
                    {
                        builder.OpenElement(58, "span");
                        builder.AddAttribute(59, "class", "badge-custom-pill");
                        builder.AddAttribute(60, "style", "color: var(--warning); background: rgba(217, 119, 6, 0.12); border-color: rgba(217, 119, 6, 0.25);");
                        builder.AddMarkupContent(61, "<i class=\"bi bi-box-seam me-1\"></i>");
                        builder.AddContent(62, unit.AppliesTo.ToDisplayName());
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(63, "span");
                        builder.AddAttribute(64, "class", "badge-custom-pill");
                        builder.AddMarkupContent(65, "<i class=\"bi bi-globe me-1\"></i>");
                        builder.AddContent(66, unit.AppliesTo.ToDisplayName());
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(67, "\r\n\r\n                                ");

                    builder.OpenElement(68, "td");
                    builder.AddAttribute(69, "class", "text-end pe-3");
                    builder.AddAttribute(70, "style", "white-space: nowrap;");
                    builder.OpenElement(71, "div");
                    builder.AddAttribute(72, "class", "actions-group");

                    builder.OpenElement(73, "button");
                    builder.AddAttribute(74, "type", "button");
                    builder.AddAttribute(75, "class", "btn-action edit");
                    // Passes the list's own instance. OpenEditModal copies it, so typing in the
                    // form does not change the row until a save succeeds and the list is reloaded.
                    builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditModal(unit)));
                    builder.AddAttribute(77, "title", "Редагувати");
                    builder.AddMarkupContent(78, "<i class=\"bi bi-pencil-square\"></i>");
                    builder.CloseElement();
                    builder.AddMarkupContent(79, "\r\n                                        ");

                    builder.OpenElement(80, "button");
                    builder.AddAttribute(81, "type", "button");
                    builder.AddAttribute(82, "class", "btn-action delete");
                    // Only stores the chosen unit and opens the confirmation; nothing is deleted
                    // until ConfirmDelete runs.
                    builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskDelete(unit)));
                    builder.AddAttribute(84, "title", "Видалити");
                    builder.AddMarkupContent(85, "<i class=\"bi bi-trash\"></i>");
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            // These five closes end, in order, the tbody, the table, the scroll area, the table
            // card and the outer flex column. The two modals that follow are siblings of that
            // column.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(86, "\r\n\r\n\r\n");

            // Create / edit modal
            builder.OpenComponent<AppModal>(87);
            builder.AddComponentParameter(88, "IsOpen", isModalOpen);
            // Id 0 marks a new unit: OpenCreateModal leaves Id at its default, while OpenEditModal
            // copies the existing Id. The same test picks the icon on the next line.
            builder.AddComponentParameter(89, "Title", editingUnit.Id == 0 ? "Додавання одиниці виміру" : "Редагування одиниці");
            builder.AddComponentParameter(90, "Icon", editingUnit.Id == 0 ? "bi-plus-circle" : "bi-pencil-square");
            builder.AddComponentParameter(91, "IconColorClass", "text-primary");
            builder.AddComponentParameter(92, "MaxWidth", "540px");
            // Closing only hides the modal. editingUnit keeps the unsaved input until the next
            // open replaces it.
            builder.AddComponentParameter(93, "OnClose", EventCallback.Factory.Create(this, () => { isModalOpen = false; }));
            builder.AddAttribute(94, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(95, "div");
                body.AddAttribute(96, "class", "row g-3 mb-3");

                body.OpenElement(97, "div");
                body.AddAttribute(98, "class", "col-md-6");
                body.AddMarkupContent(99, "<label class=\"form-label fw-medium small mb-1\">\r\n                    Позначення (скорочення) <span class=\"text-danger\">*</span></label>\r\n                ");
                body.OpenElement(100, "input");
                body.AddAttribute(101, "class", "form-control font-monospace fw-semibold");
                body.AddAttribute(102, "style", "color: var(--primary);");
                body.AddAttribute(103, "placeholder", "напр. шт, послуга, кг");
                // Standard two-way binding: the value is formatted into the input, the onchange
                // binder writes the text back into editingUnit.Symbol, and SetUpdatesAttributeName
                // tells the renderer that the browser itself changes value. Because it listens to
                // change and not input, the field is updated when it loses focus, not on every
                // keystroke.
                body.AddAttribute(104, "value", BindConverter.FormatValue(editingUnit.Symbol));
                body.AddAttribute(105, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingUnit.Symbol = value, editingUnit.Symbol));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(106, "\r\n            ");

                body.OpenElement(107, "div");
                body.AddAttribute(108, "class", "col-md-6");
                body.AddMarkupContent(109, "<label class=\"form-label fw-medium small mb-1\">\r\n                    Код КСПОВО <span class=\"text-danger\">*</span></label>\r\n                ");
                body.OpenElement(110, "input");
                body.AddAttribute(111, "class", "form-control font-monospace");
                body.AddAttribute(112, "placeholder", "напр. 2009, 2454");
                body.AddAttribute(113, "value", BindConverter.FormatValue(editingUnit.Code));
                // Same binding pattern as the symbol field, writing into editingUnit.Code.
                body.AddAttribute(114, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingUnit.Code = value, editingUnit.Code));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();

                body.CloseElement();
                body.AddMarkupContent(115, "\r\n\r\n        ");

                body.OpenElement(116, "div");
                body.AddAttribute(117, "class", "mb-3");
                body.AddMarkupContent(118, "<label class=\"form-label fw-medium small mb-1\">\r\n                Повна назва <span class=\"text-danger\">*</span></label>\r\n            ");
                body.OpenElement(119, "input");
                body.AddAttribute(120, "class", "form-control fw-medium");
                body.AddAttribute(121, "placeholder", "напр. Штука, Послуга, Кілограм");
                body.AddAttribute(122, "value", BindConverter.FormatValue(editingUnit.Name));
                // Same binding pattern, writing into editingUnit.Name.
                body.AddAttribute(123, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingUnit.Name = value, editingUnit.Name));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(124, "\r\n\r\n        ");

                body.OpenElement(125, "div");
                body.AddAttribute(126, "class", "row g-3 align-items-center");

                body.OpenElement(127, "div");
                body.AddAttribute(128, "class", "col-md-7");
                body.AddMarkupContent(129, "<label class=\"form-label fw-medium small mb-1\">\r\n                    Призначення\r\n                </label>\r\n                ");
                body.OpenElement(130, "select");
                body.AddAttribute(131, "class", "form-select");
                body.AddAttribute(132, "value", BindConverter.FormatValue<UnitAppliesTo>(editingUnit.AppliesTo));
                // The select offers the three UnitAppliesTo members as its options, and the typed
                // binder turns the chosen option's value back into the enum before storing it in
                // editingUnit.AppliesTo.
                body.AddAttribute(133, "onchange", EventCallback.Factory.CreateBinder<UnitAppliesTo>(this, value => editingUnit.AppliesTo = value, editingUnit.AppliesTo));
                body.SetUpdatesAttributeName("value");
                body.OpenElement(134, "option");
                body.AddAttribute(135, "value", UnitAppliesTo.All);
                body.AddMarkupContent(136, "🌐 ");
                body.AddContent(137, UnitAppliesTo.All.ToDisplayName());
                body.AddMarkupContent(138, " (Товари та Послуги)");
                body.CloseElement();
                body.AddMarkupContent(139, "\r\n                    ");
                body.OpenElement(140, "option");
                body.AddAttribute(141, "value", UnitAppliesTo.Services);
                body.AddMarkupContent(142, "💼 Тільки для Послуг / Робіт");
                body.CloseElement();
                body.AddMarkupContent(143, "\r\n                    ");
                body.OpenElement(144, "option");
                body.AddAttribute(145, "value", UnitAppliesTo.Goods);
                body.AddMarkupContent(146, "📦 Тільки для Товарів / Продукції");
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(147, "\r\n            ");

                body.OpenElement(148, "div");
                body.AddAttribute(149, "class", "col-md-5 pt-md-4");
                body.OpenElement(150, "div");
                body.AddAttribute(151, "class", "form-check form-switch ms-1");
                body.OpenElement(152, "input");
                body.AddAttribute(153, "class", "form-check-input");
                body.AddAttribute(154, "type", "checkbox");
                body.AddAttribute(155, "id", "unitActiveCheck");
                body.AddAttribute(156, "style", "cursor: pointer;");
                // Boolean binding on a checkbox: the checked attribute is driven by
                // editingUnit.IsActive, and SetUpdatesAttributeName("checked") tells the renderer
                // the browser changes that attribute.
                body.AddAttribute(157, "checked", BindConverter.FormatValue(editingUnit.IsActive));
                body.AddAttribute(158, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => editingUnit.IsActive = value, editingUnit.IsActive));
                body.SetUpdatesAttributeName("checked");
                body.CloseElement();
                body.AddMarkupContent(159, "\r\n                    ");
                body.AddMarkupContent(160, "<label class=\"form-check-label fw-medium small\" for=\"unitActiveCheck\" style=\"cursor: pointer; color: var(--text-main);\">\r\n                        Активна у списках\r\n                    </label>");
                body.CloseElement();
                body.CloseElement();

                body.CloseElement();
            }));
            builder.AddAttribute(161, "FooterContent", (RenderFragment)(footer =>
            {
                footer.OpenElement(162, "button");
                footer.AddAttribute(163, "type", "button");
                footer.AddAttribute(164, "class", "btn btn-secondary px-3");
                // Cancel behaves like the modal's own OnClose: it only clears the flag and sends
                // nothing to the service.
                footer.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { isModalOpen = false; }));
                footer.AddMarkupContent(166, "Скасувати");
                footer.CloseElement();
                footer.AddMarkupContent(167, "\r\n        ");
                footer.OpenElement(168, "button");
                footer.AddAttribute(169, "type", "button");
                footer.AddAttribute(170, "class", "btn btn-primary px-3 d-flex align-items-center gap-1");
                // SaveUnit validates first, and the modal stays open if validation or the save
                // fails.
                footer.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveUnit));
                footer.AddMarkupContent(172, "<i class=\"bi bi-check2\"></i>\r\n            ");
                footer.AddMarkupContent(173, "<span>Зберегти</span>");
                footer.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(174, "\r\n\r\n\r\n");

            // Delete confirmation modal
            builder.OpenComponent<AppModal>(175);
            // Both conditions must hold, so the dialog cannot open without a target. After a
            // failed delete, isDeleteOpen is cleared while unitToDelete stays set, and the dialog
            // stays closed.
            builder.AddComponentParameter(176, "IsOpen", isDeleteOpen && unitToDelete != null);
            builder.AddComponentParameter(177, "Title", "Підтвердження видалення");
            builder.AddComponentParameter(178, "Icon", "bi-exclamation-triangle-fill");
            builder.AddComponentParameter(179, "IconColorClass", "text-danger");
            builder.AddComponentParameter(180, "MaxWidth", "460px");
            builder.AddComponentParameter(181, "OnClose", EventCallback.Factory.Create(this, () => { isDeleteOpen = false; }));
            builder.AddAttribute(182, "ChildContent", (RenderFragment)(body =>
            {
                // The body fragment checks for null again because the renderer may invoke it
                // whenever the modal renders it, not only while IsOpen is true.
                if (unitToDelete != null)
                {
                    body.AddMarkupContent(183, "<p class=\"small text-secondary mb-2\">Ви дійсно бажаєте безповоротно видалити одиницю виміру?</p>");
                    body.OpenElement(184, "div");
                    body.AddAttribute(185, "class", "p-3 rounded-3 border mb-2");
                    body.AddAttribute(186, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
                    body.OpenElement(187, "div");
                    body.AddAttribute(188, "class", "fw-bold font-monospace fs-6 mb-1");
                    body.AddAttribute(189, "style", "color: var(--danger);");
                    // Shows the unit as "Symbol (Name)" with the KSPOVO code on the line below, so
                    // the user can check which row will be removed.
                    body.AddContent(190, unitToDelete.Symbol);
                    body.AddContent(191, " (");
                    body.AddContent(192, unitToDelete.Name);
                    body.AddMarkupContent(193, ")\r\n                ");
                    body.CloseElement();
                    body.AddMarkupContent(194, "\r\n                ");
                    body.OpenElement(195, "div");
                    body.AddAttribute(196, "class", "text-secondary small font-monospace");
                    body.AddMarkupContent(197, "Код КСПОВО: ");
                    body.AddContent(198, unitToDelete.Code);
                    body.CloseElement();
                    body.CloseElement();
                }
            }));
            builder.AddAttribute(199, "FooterContent", (RenderFragment)(footer =>
            {
                footer.OpenElement(200, "button");
                footer.AddAttribute(201, "type", "button");
                footer.AddAttribute(202, "class", "btn btn-secondary px-3");
                // Cancel only hides the dialog. unitToDelete keeps its value until the next
                // AskDelete overwrites it or a successful delete clears it.
                footer.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { isDeleteOpen = false; }));
                footer.AddMarkupContent(204, "Скасувати");
                footer.CloseElement();
                footer.AddMarkupContent(205, "\r\n        ");
                footer.OpenElement(206, "button");
                footer.AddAttribute(207, "type", "button");
                footer.AddAttribute(208, "class", "btn btn-danger px-3 d-inline-flex align-items-center gap-1");
                // The actual deletion happens only here, after the user has confirmed.
                footer.AddAttribute(209, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
                footer.AddMarkupContent(210, "<i class=\"bi bi-trash\"></i>\r\n            ");
                footer.AddMarkupContent(211, "<span>Так, видалити</span>");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Blazor renders once while this await is pending, which is why unitsList starts empty
        /// rather than null.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadUnits();
        }

        /// <summary>
        /// Replaces the whole list reference. Every mutation handler calls this after its service
        /// call, so the table always shows what the service returns and not any local edit.
        /// </summary>
        private async Task LoadUnits()
        {
            // Inactive units are fetched too, so a unit switched off here can be switched back on.
            unitsList = await UnitService.GetAllAsync();
        }

        /// <summary>
        /// Toggles by Id through the service and then reloads, so the switch's shown state comes
        /// from stored data. On failure only the error toast is shown and the list is not reloaded.
        /// </summary>
        private async Task ToggleActive(int id)
        {
            try
            {
                await UnitService.ToggleActiveAsync(id);
                await LoadUnits();
                Toast.ShowSuccess("Статус активності одиниці оновлено!", "Успішно");
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка оновлення: " + ex.Message, "Помилка");
            }
        }

        /// <summary>
        /// A fresh instance resets any input left over from an earlier cancelled edit. New units
        /// start active, apply to All and get the fixed Category shown here, because the form has
        /// no Category field. Code, Symbol and Name keep their class defaults, and SaveUnit rejects
        /// them if they are null or blank.
        /// </summary>
        private void OpenCreateModal()
        {
            editingUnit = new UnitOfMeasure
            {
                IsActive = true,
                AppliesTo = UnitAppliesTo.All,
                Category = "Загальне"
            };
            isModalOpen = true;
        }

        /// <summary>
        /// Copies the row field by field into a new instance, so cancelling leaves the table row
        /// untouched. Category and SortOrder are copied even though the form cannot edit them, so
        /// saving keeps their stored values, and the copied Id makes the modal show its edit title.
        /// </summary>
        private void OpenEditModal(UnitOfMeasure unit)
        {
            editingUnit = new UnitOfMeasure
            {
                Id = unit.Id,
                Code = unit.Code,
                Symbol = unit.Symbol,
                Name = unit.Name,
                Category = unit.Category,
                AppliesTo = unit.AppliesTo,
                IsActive = unit.IsActive,
                SortOrder = unit.SortOrder
            };
            isModalOpen = true;
        }

        /// <summary>
        /// Checks run in order Symbol, Code, Name. The first blank one shows a warning and returns
        /// with the modal still open. For example, a blank Symbol with a missing Code reports only
        /// the Symbol. The values are checked but not trimmed.
        /// </summary>
        private async Task SaveUnit()
        {
            if (string.IsNullOrWhiteSpace(editingUnit.Symbol))
            {
                Toast.ShowWarning("Вкажіть позначення (наприклад, шт).", "Увага");
                return;
            }
            if (string.IsNullOrWhiteSpace(editingUnit.Code))
            {
                Toast.ShowWarning("Вкажіть код КСПОВО.", "Увага");
                return;
            }
            if (string.IsNullOrWhiteSpace(editingUnit.Name))
            {
                Toast.ShowWarning("Вкажіть повну назву.", "Увага");
                return;
            }

            try
            {
                // The modal closes and the success toast shows only after SaveAsync returns
                // without throwing. If the reload that follows throws, the same catch reports it
                // as a save error even though the modal has already closed.
                await UnitService.SaveAsync(editingUnit);
                isModalOpen = false;
                Toast.ShowSuccess("Одиницю виміру успішно збережено!", "Успішно");
                await LoadUnits();
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка збереження: " + ex.Message, "Помилка");
            }
        }

        /// <summary>
        /// Keeps a reference to the row object, not a copy, since the dialog only reads it for
        /// display and uses its Id.
        /// </summary>
        private void AskDelete(UnitOfMeasure unit)
        {
            unitToDelete = unit;
            isDeleteOpen = true;
        }

        /// <summary>
        /// Does nothing if no target is set. On success both the flag and the target are cleared
        /// before the reload. On failure the dialog closes but unitToDelete keeps its value, and
        /// the next AskDelete overwrites it.
        /// </summary>
        private async Task ConfirmDelete()
        {
            if (unitToDelete != null)
            {
                try
                {
                    // Deletion is by Id only. The removed row disappears from the table only
                    // through the LoadUnits call that follows.
                    await UnitService.DeleteAsync(unitToDelete.Id);
                    isDeleteOpen = false;
                    unitToDelete = null;
                    Toast.ShowSuccess("Одиницю виміру видалено!", "Успішно");
                    await LoadUnits();
                }
                catch (Exception ex)
                {
                    isDeleteOpen = false;
                    Toast.ShowError("Помилка видалення: " + ex.Message, "Помилка");
                }
            }
        }
    }
}
