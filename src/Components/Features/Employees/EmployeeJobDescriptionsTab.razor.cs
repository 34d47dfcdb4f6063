/*
 * A Blazor component that lists one company's job descriptions as cards and edits them in two
 * AppModal dialogs, with its render tree built by hand instead of from markup.
 * OnParametersSetAsync loads the list for CompanyId through JobDescService. The add and edit
 * buttons put a working object in currentJobDesc and open the form dialog, whose inputs write
 * straight back into that object. Saving validates it, stores it, closes the dialog and reloads
 * the list. Deleting runs through jobDescToDelete, which both opens the confirmation dialog and
 * names the record, and every outcome is reported through ToastService.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Components.Common;
using ElbeDor.Domain;
using ElbeDor.Services;

namespace ElbeDor.Components.Features.Employees;

public class EmployeeJobDescriptionsTab : ComponentBase
{
    /// <summary>
    /// A value of zero or less makes the load clear the list without calling the service. Saving
    /// also stamps this value onto the record.
    /// </summary>
    [Parameter] public int CompanyId { get; set; }

    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private JobDescriptionService JobDescService { get; set; } = default!;

    /// <summary>
    /// Replaced as a whole on each load, and the cards follow the order the service returns.
    /// </summary>
    private List<JobDescription> jobDescriptions = new();
    /// <summary>
    /// The working object the form is bound to. An Id of 0 selects the create title in the dialog.
    /// When editing, it is a separate copy, never the list item itself.
    /// </summary>
    private JobDescription currentJobDesc = new();

    // Модальні вікна
    private bool isJobDescModalOpen = false;

    /// <summary>
    /// While this is non-null, the delete dialog is open and shows this record. It is cleared by
    /// cancel, close or a successful delete. If the delete fails it stays set, so the dialog stays
    /// open.
    /// </summary>
    private JobDescription? jobDescToDelete = null;

    // --- РОЗМІТКА ---
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The fixed sequence numbers let the renderer diff one render against the next. Each call
        // site keeps its own constant number, and the cards inside the loop reuse the same numbers
        // for every item.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "py-2");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center mb-3 flex-wrap gap-2");
        builder.AddMarkupContent(4,
            "<div><div class=\"d-flex align-items-center gap-2\">" +
            "<i class=\"bi bi-file-earmark-text fs-5\" style=\"color: var(--primary-accent, #4285f4);\"></i>" +
            "<h6 class=\"m-0 fw-semibold\" style=\"color: var(--text-main);\">Посадові інструкції підприємства</h6></div>" +
            "<div class=\"page-subtitle mt-1\" style=\"font-size: 0.76rem;\">Кваліфікаційні вимоги, завдання, права та обов'язки персоналу</div></div>");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "btn btn-primary d-inline-flex align-items-center gap-2 px-3");
        // An EventCallback created with this as receiver makes the component re-render once the
        // handler finishes, which is how the dialog opens.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddJobDescModal));
        builder.AddMarkupContent(8, "<i class=\"bi bi-plus-lg\"></i>\n<span>Нова інструкція</span>");
        builder.CloseElement();
        builder.CloseElement();

        // The list starts empty, so this placeholder also shows while the first load is still
        // awaiting the service.
        if (jobDescriptions.Count == 0)
        {
            builder.AddMarkupContent(10,
                "<div class=\"page-state-container card border\" style=\"background-color: var(--card-bg); border-color: var(--card-border) !important;\">" +
                "<i class=\"bi bi-file-earmark-text empty-state-icon\"></i>" +
                "<h5 class=\"mt-3 fw-semibold text-main fs-6\">Посадових інструкцій ще не створено</h5>" +
                "<p class=\"page-subtitle max-w-sm mx-auto\">Натисніть кнопку «Нова інструкція», щоб створити або згенерувати інструкцію за типовим шаблоном.</p></div>");
        }
        else
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "row g-3");
            // No key is set, so on re-render the cards are matched to records by position.
            foreach (var jd in jobDescriptions)
            {
                RenderJobDescCard(builder, jd);
            }
            builder.CloseElement();
        }

        builder.CloseElement();

        // Both dialogs are always part of the tree. Whether they show depends only on the IsOpen
        // value each one receives.
        RenderJobDescModal(builder);
        RenderDeleteModal(builder);
    }

    /// <summary>
    /// Builds one card: a header with the position and an optional profession-code badge, a body
    /// with shortened duties, and a footer with edit and delete buttons bound to this record.
    /// </summary>
    private void RenderJobDescCard(RenderTreeBuilder builder, JobDescription jd)
    {
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "col-md-6 col-lg-4");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "card h-100 d-flex flex-column border");
        builder.AddAttribute(17, "style", "background-color: var(--card-bg); border-color: var(--card-border) !important;");

        // Заголовок картки
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "p-3 border-bottom d-flex justify-content-between align-items-center gap-2");
        builder.AddAttribute(20, "style", "background-color: var(--table-header-bg); border-color: var(--card-border) !important;");
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "fw-semibold text-truncate text-main");
        // The span truncates long titles, so the full position is repeated as a tooltip.
        builder.AddAttribute(23, "title", jd.Position);
        builder.AddAttribute(24, "style", "font-size: 0.95rem;");
        builder.AddMarkupContent(25, "<i class=\"bi bi-briefcase me-1\" style=\"color: var(--primary-accent, #4285f4);\"></i>");
        builder.AddContent(26, jd.Position);
        builder.CloseElement();
        // The badge is added only when the code has non-whitespace text.
        if (!string.IsNullOrWhiteSpace(jd.ProfessionCode))
        {
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "badge-custom-pill font-monospace flex-shrink-0");
            builder.AddAttribute(29, "title", "Код класифікатора професій");
            builder.AddMarkupContent(30, "КП: ");
            builder.AddContent(31, jd.ProfessionCode);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Тіло картки
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "p-3 flex-grow-1");
        builder.AddMarkupContent(35, "<div class=\"small mb-1 fw-bold text-secondary text-uppercase\" style=\"font-size: 0.72rem; letter-spacing: 0.4px;\">Обов'язки:</div>");
        builder.OpenElement(36, "p");
        builder.AddAttribute(37, "class", "text-secondary small mb-0");
        builder.AddAttribute(38, "style", "line-height: 1.45; font-size: 0.85rem;");
        builder.AddContent(39, DutiesPreview(jd.Duties));
        builder.CloseElement();
        builder.CloseElement();

        // Дії
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "p-2 px-3 border-top d-flex justify-content-between align-items-center");
        builder.AddAttribute(43, "style", "background-color: var(--table-header-bg); border-color: var(--card-border) !important;");
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "type", "button");
        builder.AddAttribute(46, "class", "btn btn-secondary d-inline-flex align-items-center gap-1.5 py-1 px-2.5");
        builder.AddAttribute(47, "style", "font-size: 0.85rem;");
        // The lambda captures this iteration's jd, so each card's button edits its own record.
        builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditJobDesc(jd)));
        builder.AddMarkupContent(49, "<i class=\"bi bi-pencil\"></i>\n<span>Редагувати</span>");
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n");
        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "type", "button");
        builder.AddAttribute(54, "class", "btn-action delete");
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskDeleteJobDesc(jd)));
        builder.AddAttribute(56, "title", "Видалити");
        builder.AddMarkupContent(57, "<i class=\"bi bi-trash\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Text over 120 characters is cut to its first 120 plus three dots, so 200 characters become
    /// 123. Text of exactly 120 is returned whole. Null gives a placeholder, but an empty string is
    /// returned as empty.
    /// </summary>
    private static string DutiesPreview(string? duties)
    {
        if (duties != null && duties.Length > 120)
            return duties.Substring(0, 120) + "...";
        return duties ?? "Обов'язки не заповнено";
    }

    /// <summary>
    /// Passes the dialog state and two fragments to AppModal. The fragments read currentJobDesc
    /// when AppModal renders them, so they always show the current working object.
    /// </summary>
    private void RenderJobDescModal(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppModal>(59);
        builder.AddComponentParameter(60, "IsOpen", isJobDescModalOpen);
        // Because the position binder updates currentJobDesc, the edit title follows the typed
        // position after each change.
        builder.AddComponentParameter(61, "Title", currentJobDesc.Id == 0 ? "Створення посадової інструкції" : "Редагування: " + currentJobDesc.Position);
        builder.AddComponentParameter(62, "Icon", "bi-file-earmark-ruled");
        builder.AddComponentParameter(63, "IconColorClass", "text-primary");
        builder.AddComponentParameter(64, "MaxWidth", "680px");
        // Closing only hides the dialog. The edits stay in currentJobDesc until the next add or
        // edit replaces it.
        builder.AddComponentParameter(65, "OnClose", EventCallback.Factory.Create(this, () => isJobDescModalOpen = false));
        builder.AddComponentParameter(66, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(67, "div");
            body.AddAttribute(68, "class", "row g-3 mb-3");

            body.OpenElement(69, "div");
            body.AddAttribute(70, "class", "col-md-8");
            body.AddMarkupContent(71, "<label class=\"form-label\">Назва посади <span class=\"text-danger\">*</span></label>");
            body.OpenElement(72, "input");
            body.AddAttribute(73, "class", "form-control");
            body.AddAttribute(74, "placeholder", "Наприклад: Головний бухгалтер");
            body.AddAttribute(75, "value", BindConverter.FormatValue(currentJobDesc.Position));
            // A value attribute, a change binder and SetUpdatesAttributeName together form the
            // same pattern Blazor's bind uses. The field is written on the change event, not on
            // every keystroke.
            body.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder(this, value => currentJobDesc.Position = value, currentJobDesc.Position));
            // Tells the renderer that the browser updates this attribute, so the next diff
            // compares against the current value.
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();

            body.OpenElement(78, "div");
            body.AddAttribute(79, "class", "col-md-4");
            body.AddMarkupContent(80, "<label class=\"form-label\">Код за КП (Класифікатор)</label>");
            body.OpenElement(81, "input");
            body.AddAttribute(82, "class", "form-control font-monospace");
            body.AddAttribute(83, "placeholder", "2411.2");
            body.AddAttribute(84, "value", BindConverter.FormatValue(currentJobDesc.ProfessionCode));
            body.AddAttribute(85, "onchange", EventCallback.Factory.CreateBinder(this, value => currentJobDesc.ProfessionCode = value, currentJobDesc.ProfessionCode));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();

            body.CloseElement();

            body.OpenElement(87, "div");
            body.AddAttribute(88, "class", "mb-3");
            body.OpenElement(89, "button");
            body.AddAttribute(90, "type", "button");
            body.AddAttribute(91, "class", "btn btn-secondary d-inline-flex align-items-center gap-2");
            // Overwrites all four text sections, including anything already typed into them.
            body.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AutoFillJobDesc));
            body.AddMarkupContent(93, "<i class=\"bi bi-magic\" style=\"color: var(--warning, #fbbc04);\"></i>\n<span>Заповнити типовим шаблоном</span>");
            body.CloseElement();
            body.CloseElement();

            // Each section uses the numbers seq to seq+7, so the bases 96, 105, 114 and 123 do not
            // overlap. For example, 96+7 is 103, below 105, and 123+7 is 130, below the footer's
            // 131.
            RenderTextSection(body, 96, "mb-3", "1. Загальні положення", "2", currentJobDesc.GeneralTerms, value => currentJobDesc.GeneralTerms = value);
            RenderTextSection(body, 105, "mb-3", "2. Завдання та обов'язки", "3", currentJobDesc.Duties, value => currentJobDesc.Duties = value);
            RenderTextSection(body, 114, "mb-3", "3. Права", "2", currentJobDesc.Rights, value => currentJobDesc.Rights = value);
            RenderTextSection(body, 123, "mb-1", "4. Відповідальність", "2", currentJobDesc.Responsibilities, value => currentJobDesc.Responsibilities = value);
        }));
        // The footer's cancel button only hides the dialog, the same as OnClose.
        builder.AddComponentParameter(131, "FooterContent", (RenderFragment)(footer =>
        {
            footer.OpenElement(132, "button");
            footer.AddAttribute(133, "type", "button");
            footer.AddAttribute(134, "class", "btn btn-secondary px-3");
            footer.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => isJobDescModalOpen = false));
            footer.AddMarkupContent(136, "Скасувати");
            footer.CloseElement();
            footer.AddMarkupContent(137, "\n");
            footer.OpenElement(138, "button");
            footer.AddAttribute(139, "type", "button");
            footer.AddAttribute(140, "class", "btn btn-primary px-3 d-inline-flex align-items-center gap-1.5");
            // SaveJobDesc decides itself whether the dialog closes, so a failed save leaves the
            // form open.
            footer.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveJobDesc));
            footer.AddMarkupContent(142, "<i class=\"bi bi-check2\"></i>\n<span>Зберегти інструкцію</span>");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders a labeled textarea bound through setValue. It takes eight consecutive sequence
    /// numbers starting at seq, so a new caller needs a base that leaves that gap.
    /// </summary>
    private void RenderTextSection(RenderTreeBuilder builder, int seq, string wrapperClass, string label, string rows, string? value, Action<string?> setValue)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", wrapperClass);
        builder.AddMarkupContent(seq + 2, $"<label class=\"form-label\">{label}</label>");
        builder.OpenElement(seq + 3, "textarea");
        builder.AddAttribute(seq + 4, "class", "form-control");
        builder.AddAttribute(seq + 5, "rows", rows);
        builder.AddAttribute(seq + 6, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(seq + 7, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderDeleteModal(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppModal>(145);
        // Visibility is derived, not stored, so setting or clearing jobDescToDelete is all it
        // takes to open or close this dialog.
        builder.AddComponentParameter(146, "IsOpen", jobDescToDelete != null);
        builder.AddComponentParameter(147, "Title", "Видалення інструкції");
        builder.AddComponentParameter(148, "Icon", "bi-exclamation-triangle-fill");
        builder.AddComponentParameter(149, "IconColorClass", "text-danger");
        builder.AddComponentParameter(150, "MaxWidth", "460px");
        builder.AddComponentParameter(151, "OnClose", EventCallback.Factory.Create(this, () => jobDescToDelete = null));
        builder.AddComponentParameter(152, "ChildContent", (RenderFragment)(body =>
        {
            // AppModal may render the fragment while no record is selected, so the body is left
            // empty in that case.
            if (jobDescToDelete != null)
            {
                body.AddMarkupContent(153, "<p class=\"mb-3 text-secondary\">Ви дійсно бажаєте видалити цю посадову інструкцію?</p>");
                body.OpenElement(154, "div");
                body.AddAttribute(155, "class", "p-3 rounded-3 border mb-2");
                body.AddAttribute(156, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
                body.OpenElement(157, "div");
                body.AddAttribute(158, "class", "fw-semibold mb-1");
                body.AddAttribute(159, "style", "color: var(--primary-accent, #4285f4); font-size: 0.95rem;");
                body.AddMarkupContent(160, "<i class=\"bi bi-briefcase me-1\"></i>");
                body.AddContent(161, jobDescToDelete.Position);
                body.CloseElement();
                // The code line appears only when the code has non-whitespace text, the same rule
                // the card badge follows.
                if (!string.IsNullOrWhiteSpace(jobDescToDelete.ProfessionCode))
                {
                    body.OpenElement(162, "div");
                    body.AddAttribute(163, "class", "small font-monospace text-muted");
                    body.AddMarkupContent(164, "Код за КП: ");
                    body.AddContent(165, jobDescToDelete.ProfessionCode);
                    body.CloseElement();
                }
                body.CloseElement();
            }
        }));
        builder.AddComponentParameter(166, "FooterContent", (RenderFragment)(footer =>
        {
            footer.OpenElement(167, "button");
            footer.AddAttribute(168, "type", "button");
            footer.AddAttribute(169, "class", "btn btn-secondary px-3");
            // Cancel and OnClose both just clear the selection, and nothing is deleted.
            footer.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => jobDescToDelete = null));
            footer.AddMarkupContent(171, "Скасувати");
            footer.CloseElement();
            footer.AddMarkupContent(172, "\n");
            footer.OpenElement(173, "button");
            footer.AddAttribute(174, "type", "button");
            footer.AddAttribute(175, "class", "btn btn-danger px-3 d-inline-flex align-items-center gap-1");
            // The delete dialog closes only if ConfirmDeleteJobDesc clears the selection.
            footer.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteJobDesc));
            footer.AddMarkupContent(177, "<i class=\"bi bi-trash\"></i>\n<span>Так, видалити</span>");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs on the first render and every time the parent passes parameters again. Each run reloads
    /// from the service, even when CompanyId has not changed.
    /// </summary>
    protected override async Task OnParametersSetAsync() => await LoadJobDescriptionsAsync();

    /// <summary>
    /// Reads the records for CompanyId from the service, turning a null result into an empty list.
    /// </summary>
    private async Task LoadJobDescriptionsAsync()
    {
        if (CompanyId > 0)
        {
            var list = await JobDescService.GetByCompanyAsync(CompanyId);
            jobDescriptions = list ?? new List<JobDescription>();
        }
        else
        {
            // Clears the existing instance in place rather than replacing it.
            jobDescriptions.Clear();
        }
    }

    // --- ПОСАДОВІ ІНСТРУКЦІЇ (CRUD) ---
    private void ShowAddJobDescModal()
    {
        // The new record starts with this CompanyId and the model's default values for everything
        // else.
        currentJobDesc = new JobDescription { CompanyId = this.CompanyId };
        isJobDescModalOpen = true;
    }

    /// <summary>
    /// Only the eight properties listed below are carried into the working copy. Cancelling
    /// therefore leaves the list item unchanged.
    /// </summary>
    private void EditJobDesc(JobDescription jd)
    {
        // Створюємо копію об'єкта для безпечного редагування без живої прив'язки до списку
        currentJobDesc = new JobDescription {
            Id = jd.Id,
            CompanyId = jd.CompanyId,
            Position = jd.Position,
            ProfessionCode = jd.ProfessionCode,
            GeneralTerms = jd.GeneralTerms,
            Duties = jd.Duties,
            Rights = jd.Rights,
            Responsibilities = jd.Responsibilities
        };
        isJobDescModalOpen = true;
    }

    private void AutoFillJobDesc()
    {
        // A blank position falls back to a fixed generic title inside the template text. The
        // Position field itself is not changed.
        string pos = string.IsNullOrWhiteSpace(currentJobDesc.Position) ? "Працівник" : currentJobDesc.Position;
        currentJobDesc.GeneralTerms = $"Посада '{pos}' належить до категорії професійних працівників. Призначається на посаду та звільняється з неї наказом керівника підприємства.";
        currentJobDesc.Duties = $"Виконувати посадові обов'язки відповідно до фаху '{pos}', дотримуватись правил внутрішнього трудового розпорядку, вимог з охорони праці та пожежної безпеки.";
        currentJobDesc.Rights = "Знайомитися з рішеннями керівництва, що стосуються його діяльності. Вносити пропозиції щодо вдосконалення роботи.";
        currentJobDesc.Responsibilities = "За неналежне виконання або невиконання своїх посадових обов'язків. За завдані підприємству матеріальні збитки.";
    }

    /// <summary>
    /// A blank position stops the save with an error toast before the service is called. The dialog
    /// closes and the list reloads only after SaveAsync returns. Any exception, including one from
    /// the reload, is caught and shown as an error toast.
    /// </summary>
    private async Task SaveJobDesc()
    {
        if (string.IsNullOrWhiteSpace(currentJobDesc.Position))
        {
            Toast.ShowError("Вкажіть назву посади для інструкції.", "Помилка");
            return;
        }
        try
        {
            // Stamped again here so the record belongs to the current CompanyId, even if the
            // parameter changed after the dialog opened.
            currentJobDesc.CompanyId = this.CompanyId;
            await JobDescService.SaveAsync(currentJobDesc);

            // Closed only after a successful save, so after a failure the user's input is still in
            // the form.
            isJobDescModalOpen = false;
            await LoadJobDescriptionsAsync();
            Toast.ShowSuccess("Посадову інструкцію успішно збережено!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка збереження інструкції: {ex.Message}", "Помилка");
        }
    }

    /// <summary>
    /// Only records the selection. The dialog opens on the re-render that follows the click.
    /// </summary>
    private void AskDeleteJobDesc(JobDescription jd) => jobDescToDelete = jd;

    private async Task ConfirmDeleteJobDesc()
    {
        if (jobDescToDelete != null)
        {
            try
            {
                // Deletes by Id, so the record is identified by its stored Id, not by the object
                // taken from the list.
                await JobDescService.DeleteAsync(jobDescToDelete.Id);
                // Cleared before the reload, so the dialog closes even if the reload later throws
                // and shows an error toast.
                jobDescToDelete = null;
                await LoadJobDescriptionsAsync();
                Toast.ShowSuccess("Посадову інструкцію видалено.", "Успішно");
            }
            catch (Exception ex)
            {
                Toast.ShowError($"Помилка видалення: {ex.Message}", "Помилка");
            }
        }
    }
}
