/*
 * A Blazor modal for creating or editing a nomenclature folder, built on AppModal with a
 * parent-folder select and a name input in the body and Cancel and Save buttons in the footer. The
 * fields categoryName and targetParentId hold the user's edits. OnParametersSet fills them from
 * InitialName and InitialParentId only when IsOpen switches to true. On save, the name is trimmed
 * and a parent id of 0 or less becomes null for the root. That value goes to OnSave together with
 * EditingCategoryId, and closing is left to the OnClose handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Services;
using ElbeDor.Components.Common;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ElbeDor.Components.Features.Nomenclature
{
    public class NomenclatureCategoryModal : ComponentBase
    {
        [Parameter] public bool IsOpen { get; set; }
        /// <summary>
        /// Null means a new folder is being created. A value means that folder is being edited,
        /// which selects the title and the folders left out of the parent list.
        /// </summary>
        [Parameter] public int? EditingCategoryId { get; set; }
        [Parameter] public string InitialName { get; set; } = "";
        /// <summary>
        /// Zero matches the root option in the select.
        /// </summary>
        [Parameter] public int InitialParentId { get; set; }
        [Parameter] public List<CategoryFlatItem> FlatCategories { get; set; } = new();

        private string categoryName = "";
        private int targetParentId;
        /// <summary>
        /// Holds IsOpen from the previous parameter pass, so the false-to-true change can be
        /// detected.
        /// </summary>
        private bool wasOpen;
        [Parameter] public EventCallback OnClose { get; set; }
        /// <summary>
        /// Id is null when creating, and ParentId is null when the folder goes at the root level.
        /// </summary>
        [Parameter] public EventCallback<(int? Id, string Name, int? ParentId)> OnSave { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            string title = EditingCategoryId.HasValue ? "Редагування папки" : "Нова папка номенклатури";

            builder.OpenComponent<AppModal>(0);
            builder.AddComponentParameter(1, "IsOpen", IsOpen);
            builder.AddComponentParameter(2, "Title", title);
            builder.AddComponentParameter(3, "Icon", "bi-folder-plus");
            builder.AddComponentParameter(4, "IconColorClass", "text-warning");
            builder.AddComponentParameter(5, "MaxWidth", "480px");
            builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, OnClose));
            builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderBody);
            // Sequence numbers continue the series used inside RenderBody (8–30), and RenderFooter
            // uses 32 and up.
            builder.AddAttribute(31, "FooterContent", (RenderFragment)RenderFooter);
            builder.CloseComponent();
        }

        private void RenderBody(RenderTreeBuilder body)
        {
            // The folder being edited and its sub-folders are left out of its parent list so it
            // cannot be placed inside itself; when creating, every folder is listed. The flat list
            // puts each folder after its parent, so one pass collects the sub-folders.
            var excludedIds = new HashSet<int>();
            if (EditingCategoryId.HasValue) excludedIds.Add(EditingCategoryId.Value);
            // For example, when editing 5 with items 5, 7 (parent 5) and 9 (parent 7), the set
            // grows to {5, 7, 9}, and none of these appear as options.
            foreach (var f in FlatCategories)
                if (f.ParentId.HasValue && excludedIds.Contains(f.ParentId.Value)) excludedIds.Add(f.Id);
            var selectableCategories = FlatCategories.Where(f => !excludedIds.Contains(f.Id));

            body.OpenElement(8, "div");
            body.AddAttribute(9, "class", "mb-3");
            body.AddMarkupContent(10, "<label class=\"form-label small\">Батьківська папка (Розташування):</label>\r\n            ");
            body.OpenElement(11, "select");
            body.AddAttribute(12, "class", "form-select");
            body.AddAttribute(13, "value", BindConverter.FormatValue(targetParentId));
            // The binder parses the selected option's string value to int, and
            // SetUpdatesAttributeName keeps the rendered value attribute in sync after the change.
            body.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder<int>(this, v => targetParentId = v, targetParentId));
            body.SetUpdatesAttributeName("value");

            body.OpenElement(15, "option");
            // Zero stands for the root. HandleSave turns it into a null parent id.
            body.AddAttribute(16, "value", "0");
            body.AddMarkupContent(17, "🌐 Корінь каталогу (Головний рівень)");
            body.CloseElement();

            foreach (var category in selectableCategories)
            {
                body.OpenElement(18, "option");
                body.AddAttribute(19, "value", category.Id);
                body.AddContent(20, category.FullPath);
                body.CloseElement();
            }

            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(21, "\r\n\r\n        ");

            body.OpenElement(22, "div");
            body.AddAttribute(23, "class", "mb-2");
            body.AddMarkupContent(24, "<label class=\"form-label small\">Назва папки <span class=\"text-danger\">*</span></label>\r\n            ");
            body.OpenElement(25, "input");
            body.AddAttribute(26, "class", "form-control fw-medium");
            body.AddAttribute(27, "placeholder", "напр. Напої, Кава зернова, Бухгалтерські послуги");
            body.AddAttribute(28, "autofocus");
            body.AddAttribute(29, "value", BindConverter.FormatValue(categoryName));
            // Binding on oninput updates categoryName on every keystroke, so the Save button's
            // disabled state is recomputed while typing.
            body.AddAttribute(30, "oninput", EventCallback.Factory.CreateBinder<string>(this, v => categoryName = v, categoryName));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
        }

        private void RenderFooter(RenderTreeBuilder footer)
        {
            footer.OpenElement(32, "button");
            footer.AddAttribute(33, "type", "button");
            footer.AddAttribute(34, "class", "btn btn-secondary px-3");
            footer.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            footer.AddMarkupContent(36, "\r\n            Скасувати\r\n        ");
            footer.CloseElement();
            footer.AddMarkupContent(37, "\r\n        ");

            footer.OpenElement(38, "button");
            footer.AddAttribute(39, "type", "button");
            footer.AddAttribute(40, "class", "btn btn-primary px-3.5 d-inline-flex align-items-center gap-1.5");
            footer.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSave));
            // The button is disabled while the name is empty or only whitespace.
            footer.AddAttribute(42, "disabled", string.IsNullOrWhiteSpace(categoryName));
            footer.AddMarkupContent(43, "<i class=\"bi bi-check2\"></i>\r\n            ");
            footer.AddMarkupContent(44, "<span>Зберегти папку</span>");
            footer.CloseElement();
        }

        /// <summary>
        /// Local fields are reset from the Initial* parameters when the dialog opens, so a parent
        /// re-render during editing keeps what the user typed or picked.
        /// </summary>
        protected override void OnParametersSet()
        {
            // For example, IsOpen going false→true reseeds the fields. Later passes with IsOpen
            // still true leave them alone, and closing sets wasOpen to false so the next opening
            // reseeds them again.
            bool opening = IsOpen && !wasOpen;
            wasOpen = IsOpen;
            if (opening)
            {
                categoryName = InitialName;
                targetParentId = InitialParentId;
            }
        }

        private async Task HandleSave()
        {
            // Repeats the button's disabled check, so a blank name never reaches OnSave.
            if (string.IsNullOrWhiteSpace(categoryName)) return;
            // For example, 0 gives null (root) and 12 gives 12.
            int? parentIdToSave = targetParentId <= 0 ? null : targetParentId;
            // The trimmed name is sent, so "  Tea " arrives as "Tea". EditingCategoryId is passed
            // through unchanged.
            await OnSave.InvokeAsync((EditingCategoryId, categoryName.Trim(), parentIdToSave));
        }
    }
}
