/*
 * Renders and runs an edit form for one catalog item, either a product or a service, scoped to the
 * company chosen in the company context. BuildRenderTree builds the markup by hand, and its
 * two-way bindings write field edits straight into the Item parameter. OnInitializedAsync first
 * loads the active units and the flat category list, then gives a new item a default unit and
 * checks that the unit is valid. The type toggle and the unit select share the DisplayedUnits
 * filter. A modal can create a category, reload the list and select the new category. Save
 * validates the item, saves it through NomenclatureService and then notifies the parent.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Components.Common;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;

namespace ElbeDor.Components.Features.Nomenclature;

public class NomenclatureForm : ComponentBase
{
    /// <summary>
    /// The services are set by dependency injection before any lifecycle method runs, so null! only
    /// silences the nullable warning until that point.
    /// </summary>
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private CompanyContextService CompanyContext { get; set; } = null!;
    [Inject] private UnitOfMeasureService UnitService { get; set; } = null!;
    [Inject] private NomenclatureService NomenclatureService { get; set; } = null!;

    /// <summary>
    /// Bindings and handlers change this object in place, so the parent's instance holds every
    /// edit. Id 0 marks a new item, which changes the title, the icon and the unit default in
    /// OnInitializedAsync.
    /// </summary>
    [Parameter] public Domain.Nomenclature Item { get; set; } = new();
    [Parameter] public List<Domain.Company> Companies { get; set; } = new();
    /// <summary>
    /// OnSaved runs only after SaveAsync returns without throwing. OnCancel is wired to both the
    /// back button and the cancel button.
    /// </summary>
    [Parameter] public EventCallback OnSaved { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Loaded once in OnInitializedAsync and never reloaded. It stays empty until that load
    /// finishes, so the first render shows no unit options.
    /// </summary>
    private List<UnitOfMeasure> allActiveUnits = new();
    /// <summary>
    /// Rows are already in display order, and each row's Level gives its depth. The same list feeds
    /// the item's category select and the modal's parent select, and it is refetched after a quick
    /// category is created.
    /// </summary>
    private List<CategoryFlatItem> flatCategories = new();
    
    /// <summary>
    /// State for the quick-category modal. Closing or cancelling the modal only clears the flag, so
    /// a typed name and parent carry over to the next time it opens.
    /// </summary>
    private bool showQuickCatModal = false;
    private string newCategoryName = "";
    private int? newCategoryParentId = null;

    /// <summary>
    /// A unit marked All is always listed, and the other units are listed only when they match the
    /// current type. For example, a Service item gets the All units plus the Services units. The
    /// query runs again on each enumeration, so it always reflects the current Item.Type.
    /// </summary>
    private IEnumerable<UnitOfMeasure> DisplayedUnits
    {
        get
        {
            return allActiveUnits.Where(u => 
                u.AppliesTo == UnitAppliesTo.All || 
                (Item.Type == NomenclatureType.Service && u.AppliesTo == UnitAppliesTo.Services) || 
                (Item.Type == NomenclatureType.Product && u.AppliesTo == UnitAppliesTo.Goods)
            );
        }
    }

    /// <summary>
    /// The integer passed to each builder call is the diff sequence number for that source
    /// position, so every call needs its own constant. Inside the foreach loops the same numbers
    /// repeat on each pass, as Blazor expects. Every OpenElement must be paired with a
    /// CloseElement, or the markup nesting shifts.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-content-body");

        // Верхня панель
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-toolbar-card border-0 border-bottom rounded-0 flex-shrink-0 px-3 py-2");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-top-bar w-100");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-title-group overflow-hidden");

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "btn btn-secondary d-flex align-items-center gap-2");
        // Wraps the parent's callback so that a click invokes it and this component re-renders.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddAttribute(12, "title", "Повернутися до списку");
        builder.AddMarkupContent(13, "<i class=\"bi bi-arrow-left\"></i> <span class=\"d-none d-sm-inline\">До списку</span>");
        builder.CloseElement();

        builder.AddMarkupContent(14, "<div class=\"vr mx-1\" style=\"color: var(--card-border);\"></div>");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "page-icon-box");
        builder.OpenElement(17, "i");
        builder.AddAttribute(18, "class", "bi " + (Item.Id == 0 ? "bi-box-seam-fill" : "bi-pencil-square") + " fs-5");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "d-flex flex-column justify-content-center text-truncate");
        builder.OpenElement(21, "h3");
        builder.AddAttribute(22, "class", "page-title text-truncate");
        builder.AddAttribute(23, "style", "font-size: 1.15rem;");
        builder.AddContent(24, Item.Id == 0 ? "Нова номенклатура" : Item.Name);
        builder.CloseElement();
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "page-subtitle");
        builder.AddContent(27, Item.Id == 0 ? "Створення позиції каталогу товарів та послуг" : "Редагування реквізитів та параметрів ціноутворення");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "d-flex align-items-center gap-2 flex-shrink-0");
        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "type", "button");
        builder.AddAttribute(32, "class", "btn btn-secondary px-3");
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddContent(34, "Скасувати");
        builder.CloseElement();
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "type", "button");
        builder.AddAttribute(37, "class", "btn btn-primary px-3 d-flex align-items-center gap-2");
        // Save is async, so the component re-renders again once the save and its toasts have
        // finished.
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddMarkupContent(39, "<i class=\"bi bi-check2\"></i> <span>Зберегти</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Прокручувана область форми
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "form-scroll-area");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "style", "max-width: 960px; margin: 0 auto; width: 100%;");
        builder.AddAttribute(44, "class", "py-2");

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "d-flex justify-content-between align-items-center mb-4 flex-wrap gap-3");
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "d-flex align-items-center gap-2");
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "segmented-control");

        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "type", "button");
        builder.AddAttribute(53, "class", "segment-btn " + (Item.Type == NomenclatureType.Product ? "active" : ""));
        // SetType resets the unit to the new type's default, so switching the type drops any unit
        // chosen earlier.
        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetType(NomenclatureType.Product)));
        builder.AddMarkupContent(55, "<i class=\"bi bi-box-seam\"></i> <span>Товар / Продукція</span>");
        builder.CloseElement();

        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "type", "button");
        builder.AddAttribute(58, "class", "segment-btn " + (Item.Type == NomenclatureType.Service ? "active" : ""));
        builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetType(NomenclatureType.Service)));
        builder.AddMarkupContent(60, "<i class=\"bi bi-briefcase\"></i> <span>Послуга / Робота</span>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "badge-custom-pill badge-pill-primary py-2 px-3");
        builder.AddMarkupContent(63, "<i class=\"bi bi-building me-1.5\"></i> ");
        builder.OpenElement(64, "span");
        builder.AddContent(65, "Підприємство: ");
        // Falls back to a placeholder label when no company is selected. Save and
        // SaveQuickCategory then refuse to proceed.
        builder.AddContent(66, CompanyContext.CurrentCompany?.Name ?? "Не обрано");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Основні реквізити
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "p-3 mb-4 rounded-3 border");
        builder.AddAttribute(69, "style", "background-color: var(--card-bg); border-color: var(--card-border) !important;");
        builder.AddMarkupContent(70, "<div class=\"d-flex align-items-center gap-2 mb-3\"><i class=\"bi bi-info-circle fs-5\" style=\"color: var(--primary-accent, #4285f4);\"></i> <h6 class=\"m-0 fw-semibold text-main\">Основні реквізити</h6></div>");

        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "row g-3 mb-3");

        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "col-md-7");
        builder.AddMarkupContent(75, "<label class=\"form-label\">Найменування <span class=\"text-danger\">*</span></label>");
        builder.OpenElement(76, "input");
        builder.AddAttribute(77, "class", "form-control fw-medium");
        builder.AddAttribute(78, "placeholder", Item.Type == NomenclatureType.Service ? "напр. Консультаційні послуги з розробки ПЗ" : "напр. Кава в зернах 1 кг");
        // Together with the CreateBinder and SetUpdatesAttributeName calls that follow, this is
        // the hand-written form of an @bind on "value". Item.Name is updated on the change event,
        // which fires when the field loses focus, and not on every keystroke.
        builder.AddAttribute(79, "value", BindConverter.FormatValue(Item.Name));
        builder.AddAttribute(80, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Item.Name = value, Item.Name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "col-md-5");
        builder.AddMarkupContent(83, "<label class=\"form-label\">Папка / Категорія</label>");
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "input-group");
        builder.OpenElement(86, "select");
        builder.AddAttribute(87, "class", "form-select");
        // A null CategoryId renders as an empty value, which matches the root option.
        builder.AddAttribute(88, "value", Item.CategoryId?.ToString() ?? "");
        // The select writes through OnCategoryChanged, not a binder, so that any unparseable or
        // non-positive value, including the root option, becomes null.
        builder.AddAttribute(89, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCategoryChanged));
        builder.OpenElement(90, "option");
        builder.AddAttribute(91, "value");
        builder.AddContent(92, "(Без папки / Кореневий каталог)");
        builder.CloseElement();
        foreach (var category in flatCategories)
        {
            builder.OpenElement(93, "option");
            builder.AddAttribute(94, "value", category.Id);
            builder.AddContent(95, GetIndentPrefix(category.Level));
            builder.AddContent(96, " 📁 ");
            builder.AddContent(97, category.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(98, "button");
        builder.AddAttribute(99, "class", "btn btn-secondary border-start-0");
        builder.AddAttribute(100, "type", "button");
        builder.AddAttribute(101, "title", "Створити нову папку");
        // Setting the flag is enough to open the modal, because the event callback triggers a
        // re-render and the modal reads IsOpen.
        builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showQuickCatModal = true));
        builder.AddMarkupContent(103, "<i class=\"bi bi-folder-plus text-primary\"></i>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "row g-3");

        builder.OpenElement(106, "div");
        // Products share the row between the classifier code and the article field, so each gets
        // half the width. Services get the full row because the article field is not rendered for
        // them.
        builder.AddAttribute(107, "class", "col-md-" + (Item.Type == NomenclatureType.Product ? "6" : "12"));
        builder.OpenElement(108, "label");
        builder.AddAttribute(109, "class", "form-label");
        builder.AddContent(110, Item.Type == NomenclatureType.Service ? "Код послуги за ДКПП" : "Код товару за УКТ ЗЕД");
        builder.AddMarkupContent(111, " <span class=\"text-muted small\">(необов'язково)</span>");
        builder.CloseElement();
        builder.OpenElement(112, "input");
        builder.AddAttribute(113, "class", "form-control font-monospace");
        builder.AddAttribute(114, "placeholder", Item.Type == NomenclatureType.Service ? "напр. 62.01 або 69.20" : "напр. 0901210000");
        builder.AddAttribute(115, "value", BindConverter.FormatValue(Item.ClassifierCode));
        builder.AddAttribute(116, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Item.ClassifierCode = value, Item.ClassifierCode));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The article input appears only for products. Switching to Service hides it but leaves
        // Item.Article as it was, so that value is still sent on save.
        if (Item.Type == NomenclatureType.Product)
        {
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "col-md-6");
            builder.AddMarkupContent(119, "<label class=\"form-label\">Артикул / Номенклатурний номер</label>");
            builder.OpenElement(120, "input");
            builder.AddAttribute(121, "class", "form-control font-monospace");
            builder.AddAttribute(122, "placeholder", "ART-10492");
            builder.AddAttribute(123, "value", BindConverter.FormatValue(Item.Article));
            builder.AddAttribute(124, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Item.Article = value, Item.Article));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // Ціноутворення та одиниці виміру
        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "p-3 mb-3 rounded-3 border");
        builder.AddAttribute(127, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
        builder.AddMarkupContent(128, "<div class=\"d-flex align-items-center gap-2 mb-3\"><i class=\"bi bi-cash-stack fs-5\" style=\"color: var(--primary-accent, #4285f4);\"></i> <h6 class=\"m-0 fw-semibold text-main\">Ціноутворення та одиниці виміру</h6></div>");

        builder.OpenElement(129, "div");
        builder.AddAttribute(130, "class", "row g-3 align-items-center");

        builder.OpenElement(131, "div");
        builder.AddAttribute(132, "class", "col-md-4");
        builder.AddMarkupContent(133, "<label class=\"form-label\">Одиниця виміру</label>");
        builder.OpenElement(134, "select");
        builder.AddAttribute(135, "class", "form-select");
        // The options' values are unit symbols, so Item.Unit stores a symbol. ValidateSelectedUnit
        // keeps the stored symbol among these options after initialization and after each type
        // change.
        builder.AddAttribute(136, "value", BindConverter.FormatValue(Item.Unit));
        builder.AddAttribute(137, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Item.Unit = value, Item.Unit));
        builder.SetUpdatesAttributeName("value");
        foreach (var unit in DisplayedUnits)
        {
            builder.OpenElement(138, "option");
            builder.AddAttribute(139, "value", unit.Symbol);
            builder.AddContent(140, unit.Symbol);
            builder.AddContent(141, " (");
            builder.AddContent(142, unit.Name);
            builder.AddContent(143, ") — код ");
            builder.AddContent(144, unit.Code);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(145, "div");
        builder.AddAttribute(146, "class", "col-md-4");
        builder.AddMarkupContent(147, "<label class=\"form-label\">Ціна за одиницю (грн)</label>");
        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", "input-group");
        builder.AddMarkupContent(150, "<span class=\"input-group-text font-monospace\">₴</span>");
        builder.OpenElement(151, "input");
        builder.AddAttribute(152, "type", "number");
        builder.AddAttribute(153, "step", "0.01");
        // The min attribute is only a browser hint, so Save checks again for a negative price.
        builder.AddAttribute(154, "min", "0");
        builder.AddAttribute(155, "class", "form-control font-monospace fw-semibold");
        builder.AddAttribute(156, "style", "color: var(--success, #34a853);");
        // Formatting and parsing use the invariant culture, so the decimal separator is always a
        // point, which is the format a number input uses. For example, 12.5 renders as "12.5"
        // under any UI culture.
        builder.AddAttribute(157, "value", BindConverter.FormatValue(Item.BasePrice, CultureInfo.InvariantCulture));
        builder.AddAttribute(158, "onchange", EventCallback.Factory.CreateBinder(this, (decimal value) => Item.BasePrice = value, Item.BasePrice, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(159, "div");
        builder.AddAttribute(160, "class", "col-md-4 pt-md-4");
        builder.OpenElement(161, "div");
        builder.AddAttribute(162, "class", "form-check form-switch d-flex align-items-center gap-2 ps-0");
        builder.OpenElement(163, "input");
        builder.AddAttribute(164, "class", "form-check-input ms-0");
        builder.AddAttribute(165, "type", "checkbox");
        builder.AddAttribute(166, "id", "itemVatCheck");
        builder.AddAttribute(167, "style", "cursor: pointer;");
        // A checkbox binds through "checked" and not "value", which is why SetUpdatesAttributeName
        // names "checked" below.
        builder.AddAttribute(168, "checked", BindConverter.FormatValue(Item.HasVat));
        builder.AddAttribute(169, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => Item.HasVat = value, Item.HasVat));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(170, "label");
        builder.AddAttribute(171, "class", "form-check-label fw-medium small");
        builder.AddAttribute(172, "for", "itemVatCheck");
        builder.AddAttribute(173, "style", "color: var(--text-main); cursor: pointer;");
        builder.AddContent(174, TaxConstants.VatIncludedText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Вікно швидкого створення папки
        builder.OpenComponent<AppModal>(175);
        builder.AddComponentParameter(176, "IsOpen", showQuickCatModal);
        builder.AddComponentParameter(177, "Title", "Нова папка номенклатури");
        builder.AddComponentParameter(178, "Icon", "bi-folder-plus");
        builder.AddComponentParameter(179, "IconColorClass", "text-primary");
        builder.AddComponentParameter(180, "MaxWidth", "500px");
        builder.AddComponentParameter(181, "OnClose", EventCallback.Factory.Create(this, () => showQuickCatModal = false));
        builder.AddComponentParameter(182, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(183, "div");
            content.AddAttribute(184, "class", "mb-3");
            content.AddMarkupContent(185, "<label class=\"form-label\">Батьківська папка</label>");
            content.OpenElement(186, "select");
            content.AddAttribute(187, "class", "form-select");
            // Bound as int?, so the empty top-level option gives null. SaveQuickCategory also
            // turns any value of zero or less into null.
            content.AddAttribute(188, "value", BindConverter.FormatValue(newCategoryParentId));
            content.AddAttribute(189, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => newCategoryParentId = value, newCategoryParentId));
            content.SetUpdatesAttributeName("value");
            content.OpenElement(190, "option");
            content.AddAttribute(191, "value");
            content.AddContent(192, "(Головний рівень / Без батьківської папки)");
            content.CloseElement();
            foreach (var category in flatCategories)
            {
                content.OpenElement(193, "option");
                content.AddAttribute(194, "value", category.Id);
                content.AddContent(195, GetIndentPrefix(category.Level));
                content.AddContent(196, " 📁 ");
                content.AddContent(197, category.Name);
                content.CloseElement();
            }
            content.CloseElement();
            content.CloseElement();

            content.OpenElement(198, "div");
            content.AddAttribute(199, "class", "mb-2");
            content.AddMarkupContent(200, "<label class=\"form-label\">Назва нової папки <span class=\"text-danger\">*</span></label>");
            content.OpenElement(201, "input");
            content.AddAttribute(202, "class", "form-control");
            content.AddAttribute(203, "placeholder", "напр. Напої або Кава зернова");
            content.AddAttribute(204, "value", BindConverter.FormatValue(newCategoryName));
            content.AddAttribute(205, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => newCategoryName = value, newCategoryName));
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            content.CloseElement();
        }));
        builder.AddComponentParameter(206, "FooterContent", (RenderFragment)(footer =>
        {
            footer.OpenElement(207, "button");
            footer.AddAttribute(208, "type", "button");
            footer.AddAttribute(209, "class", "btn btn-secondary px-3");
            footer.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showQuickCatModal = false));
            footer.AddContent(211, "Скасувати");
            footer.CloseElement();
            footer.OpenElement(212, "button");
            footer.AddAttribute(213, "type", "button");
            footer.AddAttribute(214, "class", "btn btn-primary px-3 d-inline-flex align-items-center gap-1.5");
            // The modal closes only when the category is saved successfully. On a warning or an
            // error it stays open with its inputs intact.
            footer.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveQuickCategory));
            footer.AddMarkupContent(216, "<i class=\"bi bi-plus-lg\"></i> <span>Створити</span>");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The order matters. ValidateSelectedUnit reads DisplayedUnits, so the units must be loaded
    /// before it runs, and the categories must be loaded before the select can show the item's
    /// current folder.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Завантажуємо ВСІ активні одиниці
        allActiveUnits = await UnitService.GetAllAsync(activeOnly: true);

        await ReloadCategories();

        // Only a new item with a blank unit gets a default. An existing item's stored unit is left
        // to the validation below.
        if (Item.Id == 0 && string.IsNullOrWhiteSpace(Item.Unit))
        {
            Item.Unit = Item.Type == NomenclatureType.Service ? "послуга" : "шт";
        }

        // This also runs for existing items. If an item's stored symbol is not among the displayed
        // active units, for example a unit that has been deactivated, the symbol is replaced with
        // the type's default.
        ValidateSelectedUnit();
    }

    private async Task ReloadCategories()
    {
        // With no company selected, the service is asked for company 0.
        var companyId = CompanyContext.CurrentCompanyId ?? 0;
        flatCategories = await NomenclatureService.GetFlatCategoriesAsync(companyId);
    }

    /// <summary>
    /// Builds the indentation shown before a category name. For example, level 2 gives six middle
    /// dots followed by " └ ", and level 0 or below gives an empty string.
    /// </summary>
    private static string GetIndentPrefix(int level)
    {
        if (level <= 0) return "";
        return new string('·', level * 3) + " └ ";
    }

    /// <summary>
    /// Traced cases: "15" sets CategoryId to 15, while "", "0" and "abc" all set it to null.
    /// </summary>
    private void OnCategoryChanged(ChangeEventArgs e)
    {
        var val = e.Value?.ToString();
        if (int.TryParse(val, out int catId) && catId > 0)
        {
            Item.CategoryId = catId;
        }
        else
        {
            Item.CategoryId = null;
        }
        // Скидаємо навігаційну властивість Category, щоб збереження спиралося на CategoryId
        Item.Category = null;
    }

    /// <summary>
    /// Always overwrites the unit with the type's default, even if the current unit would still be
    /// shown for the new type, and then runs validation on the result.
    /// </summary>
    private void SetType(NomenclatureType type)
    {
        Item.Type = type;
        if (type == NomenclatureType.Product)
        {
            Item.Unit = "шт";
        }
        else if (type == NomenclatureType.Service)
        {
            Item.Unit = "послуга";
        }
        ValidateSelectedUnit();
    }

    /// <summary>
    /// When the current symbol is missing from the displayed list, the type's default symbol is
    /// written in. The lookup ends in the same literal, so that symbol is assigned even if no
    /// displayed unit carries it.
    /// </summary>
    private void ValidateSelectedUnit()
    {
        var availableUnits = DisplayedUnits.ToList();
        var currentUnitExists = availableUnits.Any(u => u.Symbol == Item.Unit);
        if (!currentUnitExists)
        {
            Item.Unit = Item.Type == NomenclatureType.Service
                ? availableUnits.FirstOrDefault(u => u.Symbol == "послуга")?.Symbol ?? "послуга"
                : availableUnits.FirstOrDefault(u => u.Symbol == "шт")?.Symbol ?? "шт";
        }
    }

    /// <summary>
    /// The checks run in order, first the name and then the company. Each failure shows a warning
    /// and returns before anything is created.
    /// </summary>
    private async Task SaveQuickCategory()
    {
        if (string.IsNullOrWhiteSpace(newCategoryName))
        {
            Toast.ShowWarning("Введіть назву папки.", "Увага");
            return;
        }

        // A company id of null or of zero both count as no company.
        if (CompanyContext.CurrentCompanyId == null || CompanyContext.CurrentCompanyId == 0)
        {
            Toast.ShowWarning("Оберіть діюче підприємство.", "Увага");
            return;
        }

        // The name is trimmed before saving, so "  Напої " is stored as "Напої".
        var cat = new Domain.NomenclatureCategory
        {
            CompanyId = CompanyContext.CurrentCompanyId!.Value,
            Name = newCategoryName.Trim(),
            ParentId = (newCategoryParentId.HasValue && newCategoryParentId.Value > 0) ? newCategoryParentId : null
        };

        // As in Save, an exception from the service shows a toast and leaves the modal open
        // and its fields unchanged.
        try
        {
            await NomenclatureService.SaveCategoryAsync(cat);
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка збереження: {ex.Message}", "Помилка");
            return;
        }
        // The success toast is shown before the list is reloaded, so a failure in ReloadCategories
        // happens after the user has already been told the category was created.
        Toast.ShowSuccess($"Папку «{cat.Name}» успішно створено!", "Успішно");

        // Перезавантажуємо категорії
        await ReloadCategories();

        // Одразу встановлюємо нову категорію в картку номенклатури
        Item.CategoryId = cat.Id;
        // The item takes whatever Id the category carries after SaveCategoryAsync returns. The
        // navigation property is cleared here for the same reason as in OnCategoryChanged.
        Item.Category = null;

        // The modal's inputs are reset only on this success path.
        newCategoryName = "";
        newCategoryParentId = null;
        showQuickCatModal = false;
    }

    /// <summary>
    /// Three checks run in order: the name, the price and the company. Each failure shows a warning
    /// and returns without saving. The name is only checked for being blank, so it is saved
    /// untrimmed.
    /// </summary>
    private async Task Save()
    {
        var name = Item.Name;

        if (string.IsNullOrWhiteSpace(name))
        {
            Toast.ShowWarning("Вкажіть найменування номенклатури.", "Увага");
            return;
        }

        // A price of zero is accepted. Only a negative value is rejected.
        if (Item.BasePrice < 0)
        {
            Toast.ShowWarning("Ціна не може бути від'ємною.", "Увага");
            return;
        }

        if (CompanyContext.CurrentCompanyId == null || CompanyContext.CurrentCompanyId == 0)
        {
            Toast.ShowWarning("Оберіть діюче підприємство.", "Увага");
            return;
        }

        // The company always comes from the current context, which replaces any CompanyId the item
        // already had.
        Item.CompanyId = CompanyContext.CurrentCompanyId;
        Item.Category = null;
        // With both navigation objects cleared, the Id values alone tell SaveAsync which category
        // and company the item belongs to.
        Item.Company = null;

        try
        {
            await NomenclatureService.SaveAsync(Item);
            Toast.ShowSuccess($"Позицію «{Item.Name}» успішно збережено!", "Успішно");
            // OnSaved runs inside the try block, so an exception from the parent's handler is
            // caught and reported as a save error, even though the item has already been saved.
            await OnSaved.InvokeAsync();
        }
        catch (Exception ex)
        {
            // On failure the form stays open with all of its edits, so the user can correct them
            // and press save again.
            Toast.ShowError($"Помилка збереження: {ex.Message}", "Помилка");
        }
    }
}
