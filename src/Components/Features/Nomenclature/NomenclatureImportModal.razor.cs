/*
 * Runs a three-step modal that imports nomenclature from an uploaded file. The file is read into a
 * raw matrix of cell strings, a column-mapping profile is guessed, and the service parses the
 * matrix into preview items. If parsing finds items, the modal goes straight to review. Otherwise
 * the user assigns column roles and the header and data-start rows by hand, then re-parses. The
 * step, profile, matrix and preview list are shared fields that the handlers change and
 * BuildRenderTree reads on every render. Saving sends the preview list, the resolved company id
 * and the update flag to the service, then notifies the parent and closes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.BankParsers;
using ElbeDor.Services.NomenclatureParsers;

namespace ElbeDor.Components.Features.Nomenclature
{
    /// <summary>
    /// Builds its markup in code through BuildRenderTree rather than a template, so every element,
    /// attribute and handler comes from the Render* helpers below.
    /// </summary>
    public class NomenclatureImportModal : ComponentBase
    {
        [Inject] private ToastService Toast { get; set; } = null!;
        /// <summary>
        /// Supplies the fallback company id when SelectedCompanyId is not positive; a null current
        /// id becomes 0.
        /// </summary>
        [Inject] private CompanyContextService CompanyContext { get; set; } = null!;
        [Inject] private NomenclatureService NomenclatureService { get; set; } = null!;

        [Parameter] public bool IsOpen { get; set; }
        /// <summary>
        /// Takes precedence over CompanyContext whenever it is greater than zero; the file, mapping
        /// and save handlers each repeat this same choice.
        /// </summary>
        [Parameter] public int SelectedCompanyId { get; set; }
        [Parameter] public EventCallback OnClose { get; set; }
        /// <summary>
        /// Raised after a successful save and before OnClose, so the parent can refresh its data
        /// while the modal is still open.
        /// </summary>
        [Parameter] public EventCallback OnImported { get; set; }

        /// <summary>
        /// Upload is the start. Review is reached from Upload when auto-parsing yields items, or
        /// from Mapping through ApplyCustomMappingAndPreview. ResetFile returns to Upload from any
        /// step.
        /// </summary>
        private enum ImportStep { Upload, Mapping, Review }
        private ImportStep step = ImportStep.Upload;

        /// <summary>
        /// Passed unchanged to SaveImportedItemsAsync; it defaults to true and is set from the
        /// upload step's toggle.
        /// </summary>
        private bool updateExisting = true;
        /// <summary>
        /// True while a file is read or a save runs; it disables the close, cancel and import
        /// buttons and reaches the upload step as IsLoading.
        /// </summary>
        private bool isImporting;
        private string uploadedFileName = "";
        /// <summary>
        /// Holds the full uploaded file; it is filled before parsing and cleared by ResetFile.
        /// </summary>
        private byte[]? uploadedBytes;

        /// <summary>
        /// Rows of cell strings read from the file. The mapping grid shows its first rows, and
        /// TotalColumns sets how many column headers with role selectors are drawn.
        /// </summary>
        private RawTableMatrix rawMatrix = new();
        /// <summary>
        /// Holds a zero-based column index per role, plus zero-based header and data-start row
        /// indexes, with -1 meaning a role has no column. The auto-guess and the manual editors
        /// both write into this same object.
        /// </summary>
        private NomenclatureMappingProfile customProfile = new();
        private List<NomenclaturePreviewItemDto> previewItems = new();

        /// <summary>
        /// The Value strings must match those returned by GetColumnRole and handled in
        /// OnColumnRoleChanged, because the select's value and change event pass through them.
        /// "None" has no case in the switch, so choosing it only clears the column.
        /// </summary>
        private static readonly (string Value, string Label)[] ColumnRoleOptions =
        {
            ("None", "⚪ Пропустити"),
            ("Name", "📦 Найменування *"),
            ("Price", "💰 Ціна за од."),
            ("Unit", "⚖\uFE0F Од. виміру"),
            ("Category", "📁 Категорія / Група"),
            ("Article", "🏷\uFE0F Артикул / SKU"),
            ("ClassifierCode", "🆔 Код (УКТЗЕД / ДКПП)"),
            ("Type", "💼 Тип (Товар / Послуга)")
        };

        /// <summary>
        /// False for an empty list, so the header checkbox shows unchecked when nothing was parsed;
        /// otherwise true only when every item is selected.
        /// </summary>
        private bool IsAllSelected => previewItems.Any() && previewItems.All(i => i.IsSelected);

        private void ToggleSelectAll(ChangeEventArgs e)
        {
            // Any value that is not a boolean true, including null, unchecks every item.
            bool check = e.Value is bool b && b;
            foreach (var item in previewItems)
                item.IsSelected = check;
        }

        // --- КРОК 1: ЗАВАНТАЖЕННЯ ФАЙЛУ ---
        private async Task HandleFileSelected(InputFileChangeEventArgs e)
        {
            // The flag and file name are set, and a render is requested before the first await, so
            // the upload step can show its loading state while the file streams in.
            isImporting = true;
            uploadedFileName = e.File.Name;
            StateHasChanged();

            try
            {
                // 20 * 1024 * 1024 = 20,971,520 bytes. A larger file makes OpenReadStream throw,
                // which lands in the catch below and keeps the modal on Upload.
                const long maxAllowedSize = 20 * 1024 * 1024;
                await using var stream = e.File.OpenReadStream(maxAllowedSize);
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                // The stream is copied into a byte array once; the reader takes that array, and
                // the same array stays in uploadedBytes.
                uploadedBytes = ms.ToArray();

                // Path.GetExtension returns the extension with its dot, and an empty string for a
                // name without one; that value is handed to the reader.
                string ext = Path.GetExtension(uploadedFileName);
                // Task.Run moves the read onto the thread pool, and the await returns control to
                // the component's context afterwards.
                rawMatrix = await Task.Run(() => TabularFileReader.Read(uploadedBytes, ext));

                // An empty matrix stops here with a warning. The finally block still clears
                // isImporting and re-renders, and step keeps its current value.
                if (rawMatrix.Rows.Count == 0)
                {
                    Toast.ShowWarning("Файл порожній або не містить рядків таблиці.", "Увага");
                    return;
                }

                // The guessed profile replaces the previous one, so a new file never inherits a
                // manual mapping made for an earlier file.
                customProfile = NomenclatureService.AutoGuessNomenclatureProfile(rawMatrix);
                // Example: SelectedCompanyId 0 and no current company give cid 0. Parsing still
                // runs with that id; only saving rejects a non-positive id.
                int cid = SelectedCompanyId > 0 ? SelectedCompanyId : CompanyContext.CurrentCompanyId ?? 0;
                previewItems = await NomenclatureService.ParseNomenclatureMatrixAsync(rawMatrix, customProfile, cid);

                // Found items mean the guess was usable, so Mapping is skipped. Zero items send
                // the user to map columns by hand over the same matrix.
                if (previewItems.Any())
                {
                    step = ImportStep.Review;
                    Toast.ShowSuccess($"Розпізнано {previewItems.Count} позицій!", "Успішно");
                }
                else
                {
                    step = ImportStep.Mapping;
                }
            }
            catch (Exception ex)
            {
                // Any failure in reading, guessing or parsing is shown with its message and sends
                // the modal back to Upload.
                Toast.ShowError("Помилка читання файлу: " + ex.Message, "Помилка");
                step = ImportStep.Upload;
            }
            finally
            {
                // Runs on every path, including the early return for an empty file, so the loading
                // state is always cleared.
                isImporting = false;
                StateHasChanged();
            }
        }

        // --- КРОК 2: РУЧНИЙ МАПІНГ ---
        private string GetColumnRole(int colIdx)
        {
            // Checks the roles in a fixed order and returns the first one whose index equals
            // colIdx. If a profile points two roles at one column, only the earlier role shows in
            // the selector. An unassigned role holds -1, which never equals a real column index,
            // so it never matches.
            if (customProfile.ColName == colIdx) return "Name";
            if (customProfile.ColPrice == colIdx) return "Price";
            if (customProfile.ColUnit == colIdx) return "Unit";
            if (customProfile.ColCategory == colIdx) return "Category";
            if (customProfile.ColArticle == colIdx) return "Article";
            if (customProfile.ColClassifierCode == colIdx) return "ClassifierCode";
            if (customProfile.ColType == colIdx) return "Type";
            return "None";
        }

        private void OnColumnRoleChanged(int colIdx, ChangeEventArgs e)
        {
            // A null value counts as "None", which clears the column and assigns nothing.
            string newRole = e.Value?.ToString() ?? "None";

            // First, every role pointing at this column is reset to -1, so the column ends up with
            // at most the one new role.
            if (customProfile.ColName == colIdx) customProfile.ColName = -1;
            if (customProfile.ColPrice == colIdx) customProfile.ColPrice = -1;
            if (customProfile.ColUnit == colIdx) customProfile.ColUnit = -1;
            if (customProfile.ColCategory == colIdx) customProfile.ColCategory = -1;
            if (customProfile.ColArticle == colIdx) customProfile.ColArticle = -1;
            if (customProfile.ColClassifierCode == colIdx) customProfile.ColClassifierCode = -1;
            if (customProfile.ColType == colIdx) customProfile.ColType = -1;

            // Each role stores a single index, so assigning it here takes it away from whichever
            // column held it before. Example: Name is on column 0 and the user picks Name for
            // column 2; ColName becomes 2 and column 0 now reads as None.
            switch (newRole)
            {
                case "Name": customProfile.ColName = colIdx; break;
                case "Price": customProfile.ColPrice = colIdx; break;
                case "Unit": customProfile.ColUnit = colIdx; break;
                case "Category": customProfile.ColCategory = colIdx; break;
                case "Article": customProfile.ColArticle = colIdx; break;
                case "ClassifierCode": customProfile.ColClassifierCode = colIdx; break;
                case "Type": customProfile.ColType = colIdx; break;
            }
        }

        private void OnHeaderRowChanged(ChangeEventArgs e)
        {
            // The user types a one-based row. Values that fail to parse or are below 1 are
            // ignored, and the profile keeps its old row.
            if (int.TryParse(e.Value?.ToString(), out int val) && val >= 1)
            {
                customProfile.HeaderRowIndex = val - 1;
                // Keeps the data start after the header. Example: entering 3 sets HeaderRowIndex
                // to 2; a DataStartRowIndex of 1 is then raised to 3, shown to the user as row 4.
                if (customProfile.DataStartRowIndex <= customProfile.HeaderRowIndex)
                {
                    customProfile.DataStartRowIndex = customProfile.HeaderRowIndex + 1;
                }
            }
        }

        private void OnDataStartRowChanged(ChangeEventArgs e)
        {
            // Only the ">= 1" rule applies here; the data start is checked against the header row
            // only when the header itself changes.
            if (int.TryParse(e.Value?.ToString(), out int val) && val >= 1)
            {
                customProfile.DataStartRowIndex = val - 1;
            }
        }

        private async Task ApplyCustomMappingAndPreview()
        {
            // Name is the only required role, matching the asterisk in its option label; without
            // it nothing is parsed and the modal stays on Mapping.
            if (customProfile.ColName == -1)
            {
                Toast.ShowWarning("Обов'язково вкажіть колонку 'Найменування'.", "Увага");
                return;
            }
            int cid = SelectedCompanyId > 0 ? SelectedCompanyId : CompanyContext.CurrentCompanyId ?? 0;
            // Re-parses the same raw matrix with the edited profile and moves to Review even if
            // the result is empty; in that case the footer shows no import button.
            previewItems = await NomenclatureService.ParseNomenclatureMatrixAsync(rawMatrix, customProfile, cid);
            step = ImportStep.Review;
        }

        // --- КРОК 3: ЗБЕРЕЖЕННЯ В БД ---
        private async Task SaveImportAsync()
        {
            // Uses the same company choice as the other handlers; a non-positive id stops the save
            // before any flag is set.
            int cid = SelectedCompanyId > 0 ? SelectedCompanyId : CompanyContext.CurrentCompanyId ?? 0;
            if (cid <= 0)
            {
                Toast.ShowWarning("Оберіть підприємство для збереження.", "Увага");
                return;
            }

            isImporting = true;
            try
            {
                // The whole preview list goes to the service with the company id and the update
                // flag. The returned pair is read as counts: the first is reported as added, the
                // second as updated.
                var stats = await NomenclatureService.SaveImportedItemsAsync(previewItems, cid, updateExisting);
                Toast.ShowSuccess($"Імпорт завершено: додано {stats.Item1}, оновлено {stats.Item2} позицій.", "Успішно");
                // The parent is notified first; CloseModal then resets the modal's state and
                // raises OnClose.
                await OnImported.InvokeAsync();
                await CloseModal();
            }
            catch (Exception ex)
            {
                // On failure the modal stays open on Review with the preview intact, so the user
                // can try again.
                Toast.ShowError("Помилка збереження: " + ex.Message, "Помилка");
            }
            finally
            {
                // No explicit render is needed here: ComponentBase renders when the handler first
                // yields and again when it finishes, so the buttons show disabled during the save
                // and enabled afterwards.
                isImporting = false;
            }
        }

        /// <summary>
        /// Clears the file, matrix and preview and returns to Upload. The mapping profile and file
        /// name stay as they are until the next upload replaces them.
        /// </summary>
        private void ResetFile()
        {
            uploadedBytes = null;
            rawMatrix = new RawTableMatrix();
            previewItems.Clear();
            step = ImportStep.Upload;
        }

        /// <summary>
        /// Shared by the header close button, the footer cancel button and the save path. It resets
        /// state before notifying the parent, so the next opening starts at Upload.
        /// </summary>
        private async Task CloseModal()
        {
            ResetFile();
            isImporting = false;
            await OnClose.InvokeAsync();
        }

        // --- РОЗМІТКА ---
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // While closed, none of the dialog's elements are emitted.
            if (IsOpen)
            {
                // The mapping grid needs the full viewport, so in that step the dialog grows to
                // 95vw by 92vh; in other steps it is capped at 1140px wide and 85vh high.
                bool isMapping = step == ImportStep.Mapping;

                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "app-modal-backdrop");

                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "app-modal-dialog");
                builder.AddAttribute(4, "style",
                    $"max-width: {(isMapping ? "95vw" : "1140px")}; width: 95vw; height: {(isMapping ? "92vh" : "85vh")}; max-height: 92vh;");

                RenderHeader(builder, isMapping);

                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "app-modal-body p-3 flex-grow-1 d-flex flex-column min-h-0 overflow-hidden");
                builder.AddAttribute(28, "style", "background-color: var(--app-bg); gap: 12px;");
                // Exactly one step renderer runs, chosen by the current step.
                if (step == ImportStep.Upload)
                {
                    RenderUploadStep(builder);
                }
                else if (step == ImportStep.Mapping)
                {
                    RenderMappingStep(builder);
                }
                else if (step == ImportStep.Review)
                {
                    RenderReviewStep(builder);
                }
                builder.CloseElement();

                // The footer goes after the body inside the dialog, so it stays below the
                // scrolling content.
                RenderFooter(builder);

                builder.CloseElement();
                builder.CloseElement();
            }

            // Emitted whether or not the modal is open, with sequence 324, higher than every
            // number used in the helpers. It styles the category tag drawn in the review table.
            builder.AddMarkupContent(324, @"<style>
    .nom-folder-subtag {
        display: inline-flex;
        align-items: center;
        font-size: 0.72rem;
        color: #fdd663;
        background: rgba(251, 188, 4, 0.08);
        border: 1px solid rgba(251, 188, 4, 0.2);
        border-radius: 4px;
        padding: 1px 6px;
    }
</style>");
        }

        /// <summary>
        /// Switches the icon and title between the mapping variant and the file variant, using the
        /// flag passed in from BuildRenderTree.
        /// </summary>
        private void RenderHeader(RenderTreeBuilder builder, bool isMapping)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "app-modal-header flex-shrink-0");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "app-modal-title");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "page-icon-box");
            builder.AddAttribute(11, "style", "width: 36px; height: 36px; border-radius: 10px; background-color: var(--success-subtle, rgba(52, 168, 83, 0.12)); color: var(--success, #81c995);");
            builder.OpenElement(12, "i");
            builder.AddAttribute(13, "class", $"bi {(isMapping ? "bi-layout-three-columns" : "bi-file-earmark-excel")} fs-5");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(15, "span");
            builder.AddContent(16, isMapping ? "Налаштування колонок прайсу (Мапінг)" : "Завантаження номенклатури з файлу");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "type", "button");
            builder.AddAttribute(20, "class", "app-modal-close");
            // Closing goes through CloseModal, so the state is reset the same way as with the
            // footer's cancel button.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            // Disabled while a file is read or saved, so the modal cannot be closed in the middle
            // of either operation.
            builder.AddAttribute(22, "disabled", isImporting);
            builder.AddAttribute(23, "title", "Закрити (Esc)");
            builder.AddMarkupContent(24, "<i class=\"bi bi-x-lg\"></i>");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Hands the upload UI to a child component. Its file event routes back into
        /// HandleFileSelected, and UpdateExisting with UpdateExistingChanged form a two-way binding
        /// of the updateExisting field.
        /// </summary>
        private void RenderUploadStep(RenderTreeBuilder builder)
        {
            builder.OpenComponent<NomenclatureImportUploadStep>(29);
            builder.AddComponentParameter(30, "IsLoading", isImporting);
            builder.AddComponentParameter(31, "OnFileSelected", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleFileSelected));
            builder.AddComponentParameter(32, "UpdateExisting", updateExisting);
            // The lambda only assigns the field; because the callback's receiver is this
            // component, a re-render follows.
            builder.AddComponentParameter(33, "UpdateExistingChanged", EventCallback.Factory.Create<bool>(this, (bool value) => updateExisting = value));
            builder.CloseComponent();
        }

        /// <summary>
        /// Draws the hint bar, the header and data-start row inputs with the apply button, and a
        /// grid with one role selector per column above a sample of raw rows.
        /// </summary>
        private void RenderMappingStep(RenderTreeBuilder builder)
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "d-flex flex-column h-100 min-h-0");
            builder.AddAttribute(36, "style", "gap: 12px;");

            // Підказка та кнопка вибору іншого файлу
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "p-3 rounded-3 border d-flex justify-content-between align-items-center flex-wrap gap-3 flex-shrink-0");
            builder.AddAttribute(39, "style", "background-color: var(--primary-subtle, rgba(66, 133, 244, 0.08)); border-color: rgba(66, 133, 244, 0.25) !important; border-left: 4px solid var(--primary-accent, #4285f4) !important;");
            builder.AddMarkupContent(40,
                "<div class=\"d-flex align-items-center gap-2.5\">" +
                "<i class=\"bi bi-info-circle-fill fs-5 flex-shrink-0\" style=\"color: var(--primary-accent, #4285f4);\"></i>" +
                "<div class=\"small text-main\" style=\"font-size: 0.86rem; line-height: 1.4;\">" +
                "<strong>Розставте теги над стовпчиками:</strong> вкажіть, де знаходиться Найменування, Ціна, Категорія, Артикул тощо." +
                "</div></div>");
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "class", "btn btn-secondary btn-sm d-inline-flex align-items-center gap-1.5 px-3");
            builder.AddAttribute(44, "style", "height: 34px;");
            // Returns to Upload; the profile stays until a new file is read and a fresh guess
            // replaces it.
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFile));
            builder.AddMarkupContent(46, "<i class=\"bi bi-arrow-repeat\"></i>\n<span>Обрати інший файл</span>");
            builder.CloseElement();
            builder.CloseElement();

            // Рядок заголовків, початок даних, застосування
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "page-toolbar-card p-3 flex-shrink-0 m-0");
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "d-flex flex-column flex-md-row align-items-md-end gap-2.5 w-100");

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "flex-grow-1");
            builder.AddAttribute(55, "style", "min-width: 180px;");
            builder.AddMarkupContent(56,
                "<label class=\"form-label d-flex align-items-center gap-1 mb-1.5 text-secondary\" style=\"font-size: 0.74rem; text-transform: uppercase; font-weight: 600; letter-spacing: 0.4px;\">" +
                "<i class=\"bi bi-layout-text-window-reverse text-muted\"></i>\n<span>Рядок заголовків:</span></label>");
            builder.OpenElement(57, "input");
            builder.AddAttribute(58, "type", "number");
            builder.AddAttribute(59, "min", "1");
            // min and max only limit the browser's spinner; the handlers accept any parsed value
            // of 1 or more.
            builder.AddAttribute(60, "max", "20");
            builder.AddAttribute(61, "class", "form-control font-monospace fw-semibold text-center");
            builder.AddAttribute(62, "style", "height: 38px;");
            // Shown one-based, so HeaderRowIndex 0 appears as 1.
            builder.AddAttribute(63, "value", customProfile.HeaderRowIndex + 1);
            // Bound to onchange, so the profile updates when the field is committed, and the grid
            // below recolours its rows on the next render.
            builder.AddAttribute(64, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnHeaderRowChanged));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "flex-grow-1");
            builder.AddAttribute(68, "style", "min-width: 180px;");
            builder.AddMarkupContent(69,
                "<label class=\"form-label d-flex align-items-center gap-1 mb-1.5 text-secondary\" style=\"font-size: 0.74rem; text-transform: uppercase; font-weight: 600; letter-spacing: 0.4px;\">" +
                "<i class=\"bi bi-table text-muted\"></i>\n<span>Дані починаються з рядка:</span></label>");
            builder.OpenElement(70, "input");
            builder.AddAttribute(71, "type", "number");
            builder.AddAttribute(72, "min", "1");
            builder.AddAttribute(73, "max", "25");
            builder.AddAttribute(74, "class", "form-control font-monospace fw-semibold text-center");
            builder.AddAttribute(75, "style", "height: 38px;");
            builder.AddAttribute(76, "value", customProfile.DataStartRowIndex + 1);
            builder.AddAttribute(77, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDataStartRowChanged));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "flex-grow-1 flex-md-grow-0 mt-2 mt-md-0");
            builder.AddAttribute(81, "style", "min-width: 200px;");
            builder.OpenElement(82, "button");
            builder.AddAttribute(83, "type", "button");
            builder.AddAttribute(84, "class", "btn btn-primary w-100 d-inline-flex align-items-center justify-content-center gap-2 px-3");
            builder.AddAttribute(85, "style", "height: 38px;");
            // Re-parses with the current profile and moves to Review, unless no Name column has
            // been set.
            builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyCustomMappingAndPreview));
            builder.AddMarkupContent(87, "<i class=\"bi bi-check2-circle fs-6\"></i>\n<span>Застосувати мапінг</span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Таблиця з вибором ролей колонок
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "page-table-card flex-grow-1 min-h-0 m-0 border");
            builder.AddAttribute(92, "style", "display: flex; flex-direction: column; overflow: hidden; background-color: var(--card-bg, #1a1b1e);");
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "table-responsive flex-grow-1 overflow-auto");
            builder.OpenElement(95, "table");
            builder.AddAttribute(96, "class", "w-100 m-0 align-middle");
            builder.AddAttribute(97, "style", "font-size: 0.82rem; min-width: 800px; border-collapse: collapse; color: var(--text-main);");

            builder.OpenElement(98, "thead");
            builder.AddAttribute(99, "style", "position: sticky; top: 0; z-index: 5; background-color: var(--card-bg, #1a1b1e); border-bottom: 1px solid var(--card-border, rgba(128,128,128,0.2));");
            builder.OpenElement(100, "tr");
            builder.AddMarkupContent(101, "<th style=\"width: 50px; background-color: var(--card-bg, #1a1b1e); color: var(--text-secondary);\" class=\"text-center ps-3\">№</th>");
            // Draws one header cell with a role selector for each column index below TotalColumns.
            for (int colIndex = 0; colIndex < rawMatrix.TotalColumns; colIndex++)
            {
                // The loop variable is copied into a local so each selector's lambda captures its
                // own column. The shared loop counter would equal TotalColumns by the time any
                // handler ran.
                int column = colIndex;
                string role = GetColumnRole(column);
                bool isAssigned = role != "None";

                builder.OpenElement(102, "th");
                builder.AddAttribute(103, "style", "min-width: 200px; background-color: var(--card-bg, #1a1b1e);");
                builder.AddAttribute(104, "class", "p-2");

                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "d-flex align-items-center justify-content-between mb-1.5");
                builder.OpenElement(107, "span");
                builder.AddAttribute(108, "class", "font-monospace text-secondary");
                builder.AddAttribute(109, "style", "font-size: 0.72rem; letter-spacing: 0.3px; font-weight: 600;");
                builder.AddContent(110, "КОЛОНКА #");
                builder.AddContent(111, column + 1);
                builder.CloseElement();
                if (isAssigned)
                {
                    builder.AddMarkupContent(112, "<span class=\"badge-custom-pill badge-pill-primary\" style=\"font-size: 0.65rem; padding: 2px 6px !important;\">Обрано</span>");
                }
                builder.CloseElement();

                builder.OpenElement(114, "select");
                builder.AddAttribute(115, "class", "form-select form-select-sm fw-medium " + (isAssigned ? "border-primary" : ""));
                builder.AddAttribute(116, "style", "font-size: 0.8rem; padding: 5px 10px; height: 32px;");
                // The select shows the role derived from the profile, so moving a role off this
                // column is reflected here on the next render.
                builder.AddAttribute(117, "value", role);
                // Routes the change with this column's index into OnColumnRoleChanged, which both
                // clears and reassigns roles.
                builder.AddAttribute(118, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => OnColumnRoleChanged(column, e)));
                foreach (var option in ColumnRoleOptions)
                {
                    builder.OpenElement(119, "option");
                    builder.AddAttribute(120, "value", option.Value);
                    builder.AddContent(121, option.Label);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(151, "tbody");
            // At most 12 rows are shown as a sample; a file with 5 rows shows all 5.
            int previewRowCount = Math.Min(12, rawMatrix.Rows.Count);
            for (int rowIndex = 0; rowIndex < previewRowCount; rowIndex++)
            {
                // The header row is highlighted, and rows above the data start that are not the
                // header are dimmed as skipped. Example: header 0 and data start 2 dim row 1 and
                // leave rows 2 onward plain.
                bool isHeaderRow = rowIndex == customProfile.HeaderRowIndex;
                bool isSkippedRow = rowIndex < customProfile.DataStartRowIndex && !isHeaderRow;
                string rowStyle = isHeaderRow
                    ? "background-color: var(--warning-subtle, rgba(251, 188, 4, 0.12)); font-weight: 600;"
                    : isSkippedRow
                        ? "opacity: 0.45; background-color: var(--control-bg, rgba(255, 255, 255, 0.03));"
                        : "background-color: transparent;";

                builder.OpenElement(152, "tr");
                builder.AddAttribute(153, "style", rowStyle);

                builder.OpenElement(154, "td");
                builder.AddAttribute(155, "class", "text-center font-monospace small ps-3 text-secondary");
                builder.AddAttribute(156, "style", "background-color: var(--card-bg, #1a1b1e); border-right: 1px solid var(--card-border, rgba(128, 128, 128, 0.2)); border-bottom: 1px solid var(--card-border, rgba(128, 128, 128, 0.15)); padding: 8px 6px;");
                builder.AddContent(157, rowIndex + 1);
                builder.CloseElement();

                // Cells are drawn straight from each row, so the row's own cell count sets its
                // width in the grid. The full text also goes into the title, so truncated cells
                // can still be read.
                foreach (string cell in rawMatrix.Rows[rowIndex])
                {
                    builder.OpenElement(158, "td");
                    builder.AddAttribute(159, "class", "text-truncate user-select-text px-2 py-2");
                    builder.AddAttribute(160, "style", "max-width: 260px; color: var(--text-main); border-bottom: 1px solid var(--card-border, rgba(128, 128, 128, 0.15));");
                    builder.AddAttribute(161, "title", cell);
                    builder.AddContent(162, cell);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Draws the counters and action buttons, then a table of preview items with a selection
        /// checkbox per row.
        /// </summary>
        private void RenderReviewStep(RenderTreeBuilder builder)
        {
            builder.OpenElement(163, "div");
            builder.AddAttribute(164, "class", "d-flex flex-column h-100 min-h-0 overflow-hidden");
            builder.AddAttribute(165, "style", "gap: 12px;");

            // Панель зі статистикою та діями
            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "class", "page-toolbar-card flex-shrink-0 m-0 d-flex justify-content-between align-items-center flex-wrap gap-2");

            builder.OpenElement(168, "div");
            builder.AddAttribute(169, "class", "d-flex align-items-center gap-2 flex-wrap");
            builder.AddMarkupContent(170,
                "<div class=\"d-flex align-items-center gap-2\">" +
                "<i class=\"bi bi-file-earmark-spreadsheet fs-5\" style=\"color: var(--success, #81c995);\"></i>\n" +
                "<span class=\"fw-semibold text-main\" style=\"font-size: 0.92rem;\">Попередній перегляд номенклатури</span></div>\n" +
                "<div class=\"vr mx-1 d-none d-sm-block\" style=\"color: var(--card-border);\"></div>");

            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "d-flex align-items-center gap-1.5 flex-wrap");

            builder.OpenElement(173, "span");
            builder.AddAttribute(174, "class", "badge-custom-pill");
            builder.AddContent(175, "Знайдено: ");
            builder.OpenElement(176, "strong");
            builder.AddAttribute(177, "class", "ms-1 text-main font-monospace");
            builder.AddContent(178, previewItems.Count);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(180, "span");
            builder.AddAttribute(181, "class", "badge-custom-pill badge-pill-success");
            builder.AddContent(182, "Нових: ");
            builder.OpenElement(183, "strong");
            builder.AddAttribute(184, "class", "ms-1 font-monospace");
            // "New" counts items not found in the database; the updates badge appears only when at
            // least one item is already there.
            builder.AddContent(185, previewItems.Count(i => !i.ExistsInDb));
            builder.CloseElement();
            builder.CloseElement();

            if (previewItems.Any(i => i.ExistsInDb))
            {
                builder.OpenElement(186, "span");
                builder.AddAttribute(187, "class", "badge-custom-pill badge-pill-warning");
                builder.AddContent(188, "Оновлень: ");
                builder.OpenElement(189, "strong");
                builder.AddAttribute(190, "class", "ms-1 font-monospace");
                builder.AddContent(191, previewItems.Count(i => i.ExistsInDb));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(193, "div");
            builder.AddAttribute(194, "class", "d-flex gap-2");

            builder.OpenElement(195, "button");
            builder.AddAttribute(196, "type", "button");
            builder.AddAttribute(197, "class", "btn btn-secondary btn-sm d-inline-flex align-items-center gap-1.5 px-3");
            builder.AddAttribute(198, "style", "height: 32px;");
            // Goes back to Mapping with the current profile and matrix, so the user can adjust and
            // re-apply; the preview list stays until the next apply replaces it.
            builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => step = ImportStep.Mapping));
            builder.AddMarkupContent(200, "<i class=\"bi bi-sliders text-muted\"></i>\n<span>Змінити колонки</span>");
            builder.CloseElement();

            builder.OpenElement(203, "button");
            builder.AddAttribute(204, "type", "button");
            builder.AddAttribute(205, "class", "btn btn-secondary btn-sm d-inline-flex align-items-center gap-1.5 px-3");
            builder.AddAttribute(206, "style", "height: 32px;");
            builder.AddAttribute(207, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFile));
            builder.AddMarkupContent(208, "<i class=\"bi bi-arrow-repeat text-muted\"></i>\n<span>Обрати інший файл</span>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Таблиця розпізнаних позицій
            builder.OpenElement(211, "div");
            builder.AddAttribute(212, "class", "page-table-card flex-grow-1 min-h-0 m-0 border overflow-hidden");
            builder.OpenElement(213, "div");
            builder.AddAttribute(214, "class", "table-scroll-area");
            builder.OpenElement(215, "table");
            builder.AddAttribute(216, "class", "custom-table");
            builder.AddAttribute(217, "style", "font-size: 0.85rem;");

            builder.OpenElement(218, "thead");
            builder.OpenElement(219, "tr");
            builder.OpenElement(220, "th");
            builder.AddAttribute(221, "style", "width: 48px;");
            builder.AddAttribute(222, "class", "text-center ps-3 col-fixed");
            builder.OpenElement(223, "input");
            builder.AddAttribute(224, "type", "checkbox");
            builder.AddAttribute(225, "class", "form-check-input m-0");
            builder.AddAttribute(226, "style", "cursor: pointer;");
            // Reflects IsAllSelected on every render; toggling it sets every item through
            // ToggleSelectAll.
            builder.AddAttribute(227, "checked", IsAllSelected);
            builder.AddAttribute(228, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleSelectAll));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(230,
                "<th style=\"width: 100px;\">Тип</th>\n" +
                "<th>Найменування</th>\n" +
                "<th>Категорія</th>\n" +
                "<th style=\"width: 90px;\" class=\"text-center\">Од. вим.</th>\n" +
                "<th style=\"width: 140px;\" class=\"text-end\">Ціна (грн)</th>\n" +
                "<th>Код / Артикул</th>\n" +
                "<th style=\"width: 110px;\" class=\"text-center pe-3\">Статус</th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(238, "tbody");
            // In C# a foreach variable is fresh on each iteration, so each row's checkbox binder
            // writes to its own item.
            foreach (var item in previewItems)
            {
                builder.OpenElement(239, "tr");
                // Unselected rows are faded but still listed.
                builder.AddAttribute(240, "style", !item.IsSelected ? "opacity: 0.4;" : "");

                builder.OpenElement(241, "td");
                builder.AddAttribute(242, "class", "text-center ps-3 col-fixed");
                builder.OpenElement(243, "input");
                builder.AddAttribute(244, "type", "checkbox");
                builder.AddAttribute(245, "class", "form-check-input m-0");
                builder.AddAttribute(246, "style", "cursor: pointer;");
                // A manual form of @bind: the binder writes the new value into the item, and
                // SetUpdatesAttributeName tells the renderer that the browser itself changes
                // "checked".
                builder.AddAttribute(247, "checked", BindConverter.FormatValue(item.IsSelected));
                builder.AddAttribute(248, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => item.IsSelected = value, item.IsSelected));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.CloseElement();

                // Any type other than Service is shown as goods.
                bool isService = item.Type == NomenclatureType.Service;
                builder.OpenElement(250, "td");
                builder.OpenElement(251, "span");
                builder.AddAttribute(252, "class", "badge-custom-pill " + (isService ? "badge-pill-info" : "badge-pill-primary"));
                builder.AddAttribute(253, "style", "font-size: 0.7rem;");
                builder.AddContent(254, isService ? "Послуга" : "Товар");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(256, "td");
                builder.OpenElement(257, "div");
                builder.AddAttribute(258, "class", "fw-semibold text-main text-truncate");
                builder.AddAttribute(259, "style", "max-width: 320px;");
                builder.AddAttribute(260, "title", item.Name);
                builder.AddContent(261, item.Name);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(263, "td");
                // A blank or whitespace-only category shows a dash instead of an empty tag.
                if (!string.IsNullOrWhiteSpace(item.Category))
                {
                    builder.OpenElement(264, "span");
                    builder.AddAttribute(265, "class", "nom-folder-subtag");
                    builder.AddAttribute(266, "style", "font-size: 0.74rem;");
                    builder.AddMarkupContent(267, "<i class=\"bi bi-folder2 text-warning me-1\"></i>");
                    builder.AddContent(268, item.Category);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(269, "<span class=\"text-muted small\">—</span>");
                }
                builder.CloseElement();

                builder.OpenElement(271, "td");
                builder.AddAttribute(272, "class", "text-center font-monospace text-secondary");
                builder.AddContent(273, item.Unit);
                builder.CloseElement();

                builder.OpenElement(275, "td");
                builder.AddAttribute(276, "class", "text-end font-monospace");
                builder.OpenElement(277, "div");
                builder.AddAttribute(278, "class", "fw-semibold");
                builder.AddAttribute(279, "style", "color: var(--success, #81c995);");
                // N2 gives two decimals with the current culture's group and decimal separators.
                builder.AddContent(280, item.Price.ToString("N2"));
                builder.AddContent(281, " ₴");
                builder.CloseElement();
                // The old price is struck through under the new one only for items already in the
                // database whose stored price differs. Example: old 120.00 and new 135.50 show
                // both; equal prices show only the new one.
                if (item.ExistsInDb && item.OldPrice.HasValue && item.OldPrice.Value != item.Price)
                {
                    builder.OpenElement(282, "div");
                    builder.AddAttribute(283, "class", "text-muted small text-decoration-line-through mt-0.5");
                    builder.AddAttribute(284, "style", "font-size: 0.7rem;");
                    builder.AddContent(285, item.OldPrice.Value.ToString("N2"));
                    builder.AddContent(286, " ₴");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(288, "td");
                builder.OpenElement(289, "div");
                builder.AddAttribute(290, "class", "small font-monospace");
                builder.AddAttribute(291, "style", "font-size: 0.76rem;");
                // The classifier code and the article each get their own line when present; both
                // may appear.
                if (!string.IsNullOrEmpty(item.ClassifierCode))
                {
                    builder.OpenElement(292, "div");
                    builder.AddContent(293, item.ClassifierCode);
                    builder.CloseElement();
                }
                if (!string.IsNullOrEmpty(item.Article))
                {
                    builder.OpenElement(294, "div");
                    builder.AddAttribute(295, "class", "text-muted");
                    builder.AddContent(296, "Арт: ");
                    builder.AddContent(297, item.Article);
                    builder.CloseElement();
                }
                // A dash fills the cell only when both values are missing.
                if (string.IsNullOrEmpty(item.ClassifierCode) && string.IsNullOrEmpty(item.Article))
                {
                    builder.AddMarkupContent(298, "<span class=\"text-muted\">—</span>");
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(300, "td");
                builder.AddAttribute(301, "class", "text-center pe-3");
                // The badge follows ExistsInDb alone, the same flag that drives the "New" and
                // "Updates" counters.
                if (item.ExistsInDb)
                {
                    builder.AddMarkupContent(302, "<span class=\"badge-custom-pill badge-pill-warning\" style=\"font-size: 0.68rem;\">Оновлення</span>");
                }
                else
                {
                    builder.AddMarkupContent(303, "<span class=\"badge-custom-pill badge-pill-success\" style=\"font-size: 0.68rem;\">+Новий</span>");
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Cancel is always present; the import button is added only when there is something to
        /// import.
        /// </summary>
        private void RenderFooter(RenderTreeBuilder builder)
        {
            builder.OpenElement(305, "div");
            builder.AddAttribute(306, "class", "app-modal-footer flex-shrink-0");

            builder.OpenElement(307, "button");
            builder.AddAttribute(308, "type", "button");
            builder.AddAttribute(309, "class", "btn btn-secondary px-4");
            builder.AddAttribute(310, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddAttribute(311, "disabled", isImporting);
            builder.AddContent(312, "Скасувати");
            builder.CloseElement();

            // The import button exists only in Review with at least one item; an empty review
            // offers only Cancel.
            if (step == ImportStep.Review && previewItems.Any())
            {
                // Counted on every render, so the badge and the disabled state follow checkbox
                // changes at once.
                int selectedCount = previewItems.Count(i => i.IsSelected);

                builder.OpenElement(313, "button");
                builder.AddAttribute(314, "type", "button");
                builder.AddAttribute(315, "class", "btn btn-primary px-3.5 d-inline-flex align-items-center gap-2");
                // Disabled when nothing is selected or a save is running, which keeps this button
                // from starting a second save at the same time.
                builder.AddAttribute(316, "disabled", selectedCount == 0 || isImporting);
                builder.AddAttribute(317, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveImportAsync));
                builder.AddMarkupContent(318, "<i class=\"bi bi-check2-circle fs-6\"></i>\n<span>Імпортувати обрані</span>\n");
                builder.OpenElement(320, "span");
                builder.AddAttribute(321, "class", "badge-custom-pill font-monospace fw-bold");
                builder.AddAttribute(322, "style", "background: rgba(255, 255, 255, 0.22); color: #ffffff; font-size: 0.74rem; padding: 2px 7px !important;");
                builder.AddContent(323, selectedCount);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
