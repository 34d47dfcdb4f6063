/*
 * Renders the first import step: a drop zone laid over a file input, an update-existing switch and
 * a loading banner. A chosen file goes through HandleFileSelected to the parent's OnFileSelected
 * callback, and this component does not read the file itself. The parent controls the switch
 * through the UpdateExisting and UpdateExistingChanged pair, and the parent's IsLoading disables
 * the input and shows the spinner. The only state kept here is the drag-hover flag, which changes
 * just the look of the drop zone.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Helpers;

namespace ElbeDor.Components.Features.Nomenclature
{
    public class NomenclatureImportUploadStep : ComponentBase
    {
        [Parameter] public bool IsLoading { get; set; }
        [Parameter] public bool UpdateExisting { get; set; }
        [Parameter] public EventCallback<bool> UpdateExistingChanged { get; set; }
        [Parameter] public EventCallback<InputFileChangeEventArgs> OnFileSelected { get; set; }

        /// <summary>
        /// Purely visual; it is set on drag enter and cleared on drag leave, on drop and on file
        /// selection, so the zone returns to its idle look in each case.
        /// </summary>
        private bool isDragOver = false;

        private async Task HandleFileSelected(InputFileChangeEventArgs e)
        {
            // Cleared before awaiting the parent, so the render Blazor makes when the handler
            // first yields already shows the idle zone even if the parent's work runs long.
            isDragOver = false;
            await OnFileSelected.InvokeAsync(e);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-column align-items-center justify-content-center h-100 min-h-0 p-3 py-md-4 text-center");
            builder.AddAttribute(2, "style", "gap: 12px; overflow-y: auto;");
            builder.AddMarkupContent(3, "<div class=\"page-icon-box mb-1\" style=\"width: 52px; height: 52px; border-radius: 14px; background-color: var(--success-subtle, rgba(52, 168, 83, 0.12)); color: var(--success, #81c995);\"><i class=\"bi bi-file-earmark-spreadsheet fs-3\"></i></div>");
            builder.AddMarkupContent(4, "<h4 class=\"page-title fs-5 fw-semibold mb-1 text-main\">Оберіть файл прайсу або каталогу товарів</h4>");
            builder.AddMarkupContent(5, "<p class=\"page-subtitle text-center mb-2\" style=\"max-width: 480px; font-size: 0.84rem;\">Підтримуються формати таблиць Excel (.xlsx, .xls) та текстових файлів (.csv, .txt)</p>");

            // Upload card
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "p-4 text-start border rounded-3 w-100");
            builder.AddAttribute(8, "style", "max-width: 500px; background-color: var(--card-bg, #1e1f20); border-color: var(--card-border, #2e3135) !important; box-shadow: 0 4px 16px rgba(0, 0, 0, 0.2);");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "file-dropzone-box " + (isDragOver ? "drag-active" : ""));
            builder.AddAttribute(11, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => isDragOver = true));
            builder.AddAttribute(12, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => isDragOver = false));
            builder.AddAttribute(13, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => isDragOver = false));
            // Cancelling the default of dragover is what lets the browser treat this area as a
            // drop target; the dragenter handler above is a separate frame from this
            // prevent-default flag.
            builder.AddEventPreventDefaultAttribute(14, "ondragover", true);
            builder.AddEventPreventDefaultAttribute(15, "ondragenter", true);

            builder.OpenComponent<InputFile>(16);
            builder.AddComponentParameter(17, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleFileSelected));
            builder.AddComponentParameter(18, "class", "file-dropzone-input");
            // accept only filters the browser's file picker, so a dragged file, or a picker
            // switched to all files, can still deliver other extensions.
            builder.AddComponentParameter(19, "accept", ".xlsx,.xls,.csv,.txt");
            // While the parent is processing, the input is disabled so a second file cannot be
            // picked.
            builder.AddComponentParameter(20, "disabled", IsLoading);
            builder.CloseComponent();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "d-flex flex-column align-items-center gap-1.5");
            // The label block ignores pointer events, so clicks and drags pass through to the
            // elements under it instead of stopping on the text.
            builder.AddAttribute(23, "style", "pointer-events: none; user-select: none;");
            builder.OpenElement(24, "i");
            builder.AddAttribute(25, "class", "bi " + (isDragOver ? "bi-box-arrow-in-down" : "bi-file-earmark-arrow-up") + " fs-2");
            builder.AddAttribute(26, "style", "color: " + (isDragOver ? "var(--success, #34a853)" : "var(--success, #81c995)") + "; transition: all 0.15s ease;");
            builder.CloseElement();
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "fw-medium text-main");
            builder.AddAttribute(29, "style", "font-size: 0.88rem;");
            builder.AddContent(30, isDragOver ? "Відпустіть файл тут" : "Натисніть для вибору файлу");
            builder.CloseElement();
            builder.AddMarkupContent(31, "<div class=\"text-secondary small\" style=\"font-size: 0.76rem;\">або перетягніть файл у цю область (.xlsx, .xls, .csv, .txt)</div>");
            builder.CloseElement();
            builder.CloseElement();

            // Update existing switch
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "form-check form-switch d-flex align-items-center gap-2 mt-3 ps-0");
            builder.OpenElement(34, "input");
            builder.AddAttribute(35, "class", "form-check-input ms-0");
            builder.AddAttribute(36, "type", "checkbox");
            builder.AddAttribute(37, "id", "updateExistingSwitch");
            builder.AddAttribute(38, "checked", UpdateExisting);
            // Only raises the change to the parent; the checkbox shows the new state once the
            // parent passes UpdateExisting back, and a null value is sent as false.
            builder.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateExistingChanged.InvokeAsync((bool)(e.Value ?? false))));
            builder.AddAttribute(40, "style", "cursor: pointer;");
            builder.CloseElement();
            builder.AddMarkupContent(41, "<label class=\"form-check-label small fw-medium text-main\" for=\"updateExistingSwitch\" style=\"cursor: pointer;\">Оновлювати ціни та характеристики для існуючих позицій</label>");
            builder.CloseElement();

            builder.CloseElement();

            // The spinner sits below the card and is shown only while IsLoading is true.
            if (IsLoading)
            {
                builder.AddMarkupContent(42, "<div class=\"mt-2 d-inline-flex align-items-center gap-2 px-3.5 py-2 rounded-pill border\" style=\"background-color: var(--control-bg, #282a2c); border-color: var(--card-border, #2e3135) !important;\"><div class=\"spinner-border text-success\" style=\"width: 1.1rem; height: 1.1rem; border-width: 2px;\" role=\"status\"></div><span class=\"small fw-medium text-main\" style=\"font-size: 0.84rem;\">Зчитування структури таблиці та пошук відповідностей...</span></div>");
            }

            builder.CloseElement();
        }
    }
}
