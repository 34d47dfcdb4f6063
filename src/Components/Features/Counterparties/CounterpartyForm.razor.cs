/*
 * Provides a tabbed Blazor form for creating or editing a counterparty, with its markup built in
 * code through BuildRenderTree. On initialization, ParseFields splits the stored Name, Address,
 * Phone and Email into local input fields, and OnTaxSystemChanged derives the VAT lock and tax
 * hint. Only one child tab component is rendered at a time; its edits flow back into these fields
 * or directly into the shared Counterparty object. Save validates the tax id, names and IBAN,
 * rebuilds Name and the contact data from the local fields, and hands the model to
 * CounterpartyService. It then raises OnSaved, while isSaving disables every control during the
 * call.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Services;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Components.Features.Counterparties;

/// <summary>
/// Holds no data of its own beyond UI state; the Counterparty parameter is edited in place, so the
/// parent sees changes even when the user cancels.
/// </summary>
public class CounterpartyForm : ComponentBase
{
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private TaxService TaxService { get; set; } = default!;
    [Inject] private CounterpartyService CounterpartyService { get; set; } = default!;

    /// <summary>
    /// The object is mutated directly by the tabs and by Save, and the parent's instance is the one
    /// passed to SaveAsync.
    /// </summary>
    [Parameter] public Counterparty Counterparty { get; set; } = new();
    [Parameter] public EventCallback OnSaved { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    // Permanent UI Variables for Split Fields (Crucial to preserve typed values across tab switches)
    private string compLastName = "";
    private string compFirstName = "";
    private string compPatronymic = "";
    
    private string compOrgName = "";
    /// <summary>
    /// Holds either one of StandardPrefixes or the sentinel "OTHER", which tells Save to use
    /// customLegalPrefix instead.
    /// </summary>
    private string selectedLegalPrefix = "ТОВ";
    /// <summary>
    /// Read by Save only when selectedLegalPrefix is "OTHER"; otherwise it is ignored even if
    /// non-empty.
    /// </summary>
    private string customLegalPrefix = "";
    
    /// <summary>
    /// For FOP and Individual these three values are stored on Person, and for legal entities on
    /// Counterparty itself; Save chooses the target by type.
    /// </summary>
    private string inputAddress = "";
    private string inputPhone = "";
    private string inputEmail = "";

    // Standard legal form prefixes
    private static readonly string[] StandardPrefixes = { "ТОВ", "ПП", "АТ", "ПрАТ", "ПАТ", "ФГ", "ГО", "БО", "БФ", "КП", "КНП" };

    // Dynamic Tax info
    private string taxSystemHint = "";
    /// <summary>
    /// True when the tax system dictates HasVat, so the tax tab should not let the user toggle it;
    /// only the General system leaves it false.
    /// </summary>
    private bool isVatLocked = false;

    // UI Workflow States
    private CounterpartyFormTab activeTab = CounterpartyFormTab.Main;
    /// <summary>
    /// Set only by Save around the service call; while true, every button and tab is disabled, and
    /// Save and the person search return early.
    /// </summary>
    private bool isSaving = false;

    /// <summary>
    /// An Id of 0 marks an unsaved counterparty and selects the "create" icon, title and subtitle.
    /// </summary>
    private string HeaderIconClass => Counterparty.Id == 0 ? "bi-person-plus" : "bi-pencil-square";
    private string FormTitle => Counterparty.Id == 0 ? "Новий контрагент" : (string.IsNullOrWhiteSpace(Counterparty.Name) ? "Контрагент" : Counterparty.Name);

    /// <summary>
    /// Sequence numbers 0 to 81 are fixed per source position, because Blazor's diff matches nodes
    /// by them; reusing or reordering them would make updates patch the wrong elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-content-body");

        // Toolbar with title and actions
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-toolbar-card border-0 border-bottom rounded-0 flex-shrink-0 px-3 py-2");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-top-bar w-100");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-title-group overflow-hidden");

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "btn btn-secondary d-flex align-items-center gap-2");
        // Both cancel buttons forward the click straight to the parent's OnCancel; nothing is
        // reverted here.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddAttribute(12, "disabled", isSaving);
        builder.AddAttribute(13, "title", "Повернутися до списку");
        builder.AddMarkupContent(14, "<i class=\"bi bi-arrow-left\"></i> <span class=\"d-none d-sm-inline\">До списку</span>");
        builder.CloseElement();

        builder.AddMarkupContent(15, "<div class=\"vr mx-1\" style=\"color: var(--card-border);\"></div>");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "page-icon-box");
        builder.OpenElement(18, "i");
        builder.AddAttribute(19, "class", $"bi {HeaderIconClass} fs-5");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "d-flex flex-column justify-content-center text-truncate");
        builder.OpenElement(22, "h3");
        builder.AddAttribute(23, "class", "page-title text-truncate");
        builder.AddAttribute(24, "style", "font-size: 1.15rem;");
        builder.AddContent(25, FormTitle);
        builder.CloseElement();
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "page-subtitle");
        builder.AddContent(28, Counterparty.Id == 0 ? "Створення нової картки" : "Редагування реквізитів");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "d-flex align-items-center gap-2 flex-shrink-0");

        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "class", "btn btn-secondary px-3");
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddAttribute(35, "disabled", isSaving);
        builder.AddContent(36, "Скасувати");
        builder.CloseElement();

        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "class", "btn btn-primary px-3 d-flex align-items-center gap-2");
        // Binding Save with this component as receiver means the component re-renders after the
        // returned task completes, in addition to the explicit StateHasChanged calls inside Save.
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddAttribute(41, "disabled", isSaving);
        if (isSaving)
        {
            builder.AddMarkupContent(42, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span> <span>Збереження...</span>");
        }
        else
        {
            builder.AddMarkupContent(43, "<i class=\"bi bi-check2\"></i> <span>Зберегти</span>");
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Tabs bar
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "form-tabs-bar flex-shrink-0");
        RenderTabButton(builder, 46, CounterpartyFormTab.Main, "bi-person-badge", "1. Основні дані", false);
        RenderTabButton(builder, 47, CounterpartyFormTab.Tax, "bi-receipt-cutoff", "2. Оподаткування та паспорт", false);
        // The third tab gets a check badge once Iban is non-blank; the other two never show it.
        RenderTabButton(builder, 48, CounterpartyFormTab.Bank, "bi-bank", "3. Банківський рахунок", !string.IsNullOrWhiteSpace(Counterparty.Iban));
        builder.CloseElement();

        // Active tab content
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "form-scroll-area");
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "style", "max-width: 960px; margin: 0 auto; width: 100%;");

        // Only the active tab is in the render tree, so switching tabs disposes the others; values
        // that must survive a switch live in the fields above, not in the child tabs.
        if (activeTab == CounterpartyFormTab.Main)
        {
            builder.OpenComponent<CounterpartyMainTab>(53);
            builder.AddComponentParameter(54, "Counterparty", Counterparty);
            // The main tab owns the type selector; this callback lets the form adjust the tax
            // system and VAT before the next render.
            builder.AddComponentParameter(55, "OnTypeChanged", EventCallback.Factory.Create(this, OnTypeChanged));
            builder.AddComponentParameter(56, "OnSearchPerson", EventCallback.Factory.Create(this, HandleSearchPersonByTaxId));
            builder.AddComponentParameter(57, "CompLastName", compLastName);
            // Each pair passes a value and a setter so the child can two-way bind; the field
            // changes here and the child receives it back on re-render.
            builder.AddComponentParameter(58, "CompLastNameChanged", BindString(value => compLastName = value));
            builder.AddComponentParameter(59, "CompFirstName", compFirstName);
            builder.AddComponentParameter(60, "CompFirstNameChanged", BindString(value => compFirstName = value));
            builder.AddComponentParameter(61, "CompPatronymic", compPatronymic);
            builder.AddComponentParameter(62, "CompPatronymicChanged", BindString(value => compPatronymic = value));
            builder.AddComponentParameter(63, "CompOrgName", compOrgName);
            builder.AddComponentParameter(64, "CompOrgNameChanged", BindString(value => compOrgName = value));
            builder.AddComponentParameter(65, "SelectedLegalPrefix", selectedLegalPrefix);
            builder.AddComponentParameter(66, "SelectedLegalPrefixChanged", BindString(value => selectedLegalPrefix = value));
            builder.AddComponentParameter(67, "CustomLegalPrefix", customLegalPrefix);
            builder.AddComponentParameter(68, "CustomLegalPrefixChanged", BindString(value => customLegalPrefix = value));
            builder.AddComponentParameter(69, "InputAddress", inputAddress);
            builder.AddComponentParameter(70, "InputAddressChanged", BindString(value => inputAddress = value));
            builder.AddComponentParameter(71, "InputPhone", inputPhone);
            builder.AddComponentParameter(72, "InputPhoneChanged", BindString(value => inputPhone = value));
            builder.AddComponentParameter(73, "InputEmail", inputEmail);
            builder.AddComponentParameter(74, "InputEmailChanged", BindString(value => inputEmail = value));
            builder.CloseComponent();
        }
        else if (activeTab == CounterpartyFormTab.Tax)
        {
            builder.OpenComponent<CounterpartyTaxTab>(75);
            builder.AddComponentParameter(76, "Counterparty", Counterparty);
            builder.AddComponentParameter(77, "TaxSystemHint", taxSystemHint);
            // The tax tab gets the lock and hint as plain values, so they only change after
            // OnTaxSystemChanged runs here.
            builder.AddComponentParameter(78, "IsVatLocked", isVatLocked);
            builder.AddComponentParameter(79, "OnTaxSystemChanged", EventCallback.Factory.Create(this, OnTaxSystemChanged));
            builder.CloseComponent();
        }
        else if (activeTab == CounterpartyFormTab.Bank)
        {
            builder.OpenComponent<CounterpartyBankTab>(80);
            builder.AddComponentParameter(81, "Counterparty", Counterparty);
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Wrapping the button in a region lets the helper use local sequence numbers 0 to 6 on every
    /// call; without it, the three tab buttons would share sequence numbers at one level and
    /// confuse the diff.
    /// </summary>
    private void RenderTabButton(RenderTreeBuilder builder, int sequence, CounterpartyFormTab tab, string icon, string title, bool showCheck)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", $"form-tab-btn {(activeTab == tab ? "active" : "")} d-flex align-items-center gap-2");
        // The lambda captures this call's tab value, so each button switches to its own tab.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTab(tab)));
        builder.AddAttribute(4, "disabled", isSaving);
        // The icon and title are injected as raw markup, so they must be valid HTML fragments;
        // here they come only from the constant arguments above.
        builder.AddMarkupContent(5, $"<i class=\"bi {icon}\"></i> <span>{title}</span>");
        if (showCheck)
        {
            builder.AddMarkupContent(6, "<span class=\"badge-custom-pill\"><i class=\"bi bi-check-lg text-success\"></i></span>");
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Creating the callback with this as receiver makes Blazor re-render this form after each
    /// setter runs, which pushes the new value back down to the child tab.
    /// </summary>
    private EventCallback<string> BindString(Action<string> setter)
    {
        return EventCallback.Factory.Create<string>(this, setter);
    }

    /// <summary>
    /// Runs once per component instance, and the order matters: the fields must be parsed first,
    /// then the VAT lock and hint derived from the loaded tax system.
    /// </summary>
    protected override void OnInitialized()
    {
        ParseFields();
        OnTaxSystemChanged();
    }

    private void SetTab(CounterpartyFormTab tab)
    {
        activeTab = tab;
    }

    /// <summary>
    /// Fills the local inputs from the model; a null Name yields empty inputs, and for legal
    /// entities the prefix falls back to "ТОВ".
    /// </summary>
    private void ParseFields()
    {
        // FOP and Individual share the natural-person path; every other type is handled as a legal
        // entity.
        bool isFop = Counterparty.Type == CounterpartyType.Fop || Counterparty.Type == CounterpartyType.Individual;

        if (isFop)
        {
            // 1) Load natural person fields
            if (Counterparty.Person != null)
            {
                compLastName = Counterparty.Person.LastName ?? "";
                compFirstName = Counterparty.Person.FirstName ?? "";
                compPatronymic = Counterparty.Person.Patronymic ?? "";

                inputAddress = Counterparty.Person.Address ?? "";
                inputPhone = Counterparty.Person.Phone ?? "";
                inputEmail = Counterparty.Person.Email ?? "";
            }
            else
            {
                // Fallback parse FIO from Name
                string fopName = Counterparty.Name?.Replace("ФОП", "").Trim() ?? "";
                // Splits on spaces with empty parts dropped, so "ФОП Ivanenko Ivan Ivanovych"
                // gives last "Ivanenko", first "Ivan", patronymic "Ivanovych"; any fourth or later
                // word is appended to the patronymic.
                var parts = fopName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                compLastName = parts.Length > 0 ? parts[0] : "";
                compFirstName = parts.Length > 1 ? parts[1] : "";
                compPatronymic = parts.Length > 2 ? string.Join(" ", parts.Skip(2)) : "";

                inputAddress = Counterparty.Address ?? "";
                inputPhone = Counterparty.Phone ?? "";
                inputEmail = Counterparty.Email ?? "";
            }
        }
        else
        {
            // 2) Split Legal Entity Name into prefix and core name
            string rawName = (Counterparty.Name ?? "").Trim();
            selectedLegalPrefix = "ТОВ";
            customLegalPrefix = "";
            compOrgName = "";

            if (!string.IsNullOrWhiteSpace(rawName))
            {
                // A prefix counts only when followed by a space, a straight quote or «, so a name
                // that merely begins with those letters is not split; the comparison ignores case.
                var matchedPrefix = StandardPrefixes.FirstOrDefault(p => 
                    rawName.StartsWith(p + " ", StringComparison.OrdinalIgnoreCase) ||
                    rawName.StartsWith(p + "\"", StringComparison.OrdinalIgnoreCase) ||
                    rawName.StartsWith(p + "«", StringComparison.OrdinalIgnoreCase));

                if (matchedPrefix != null)
                {
                    selectedLegalPrefix = matchedPrefix.ToUpper();
                    // For "ТОВ «Alpha»", cutting off the three prefix characters leaves "
                    // «Alpha»", and the trim removes the space and quotes, giving "Alpha".
                    compOrgName = rawName.Substring(matchedPrefix.Length).Trim(new[] { ' ', '"', '«', '»' });
                }
                else
                {
                    // An unknown leading word of up to six characters without quotes is taken as a
                    // custom prefix: "ABC Alpha" gives custom "ABC" and name "Alpha". A single
                    // word such as "Alpha" falls to the else branch with an empty custom prefix.
                    var parts = rawName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2 && parts[0].Length <= 6 && !parts[0].Contains('"') && !parts[0].Contains('«'))
                    {
                        selectedLegalPrefix = "OTHER";
                        customLegalPrefix = parts[0].ToUpper();
                        compOrgName = parts[1].Trim(new[] { ' ', '"', '«', '»' });
                    }
                    else
                    {
                        selectedLegalPrefix = "OTHER";
                        customLegalPrefix = "";
                        compOrgName = rawName.Trim(new[] { ' ', '"', '«', '»' });
                    }
                }
            }

            inputAddress = Counterparty.Address ?? "";
            inputPhone = Counterparty.Phone ?? "";
            inputEmail = Counterparty.Email ?? "";
        }
    }

    /// <summary>
    /// Looks up a stored Person by the trimmed TaxId. On a hit, it copies that person into the
    /// inputs and links it to the counterparty, so Save later updates that Person object instead of
    /// creating one.
    /// </summary>
    private async Task HandleSearchPersonByTaxId()
    {
        if (isSaving) return;

        // The lookup requires at least 8 characters after trimming; digits and exact length are
        // not checked here, only in Save.
        if (string.IsNullOrWhiteSpace(Counterparty.TaxId) || Counterparty.TaxId.Trim().Length < 8)
        {
            Toast.ShowError("Вкажіть коректний ІПН (10 цифр) для пошуку.", "Помилка");
            return;
        }

        var existingPerson = await CounterpartyService.FindPersonByTaxIdAsync(Counterparty.TaxId.Trim());
        if (existingPerson != null)
        {
            compLastName = existingPerson.LastName ?? "";
            compFirstName = existingPerson.FirstName ?? "";
            compPatronymic = existingPerson.Patronymic ?? "";

            inputAddress = existingPerson.Address ?? "";
            inputPhone = existingPerson.Phone ?? "";
            inputEmail = existingPerson.Email ?? "";

            // Both the navigation and the foreign key are set, so the link holds whether the
            // service saves by object or by id.
            Counterparty.Person = existingPerson;
            Counterparty.PersonId = existingPerson.Id;

            Toast.ShowSuccess($"Дані особи «{existingPerson.FullName}» успішно підставлено!", "Успішно");
        }
        else
        {
            Toast.ShowWarning("Особу з таким ІПН не знайдено в системі. Заповніть дані вручну.", "Увага");
        }
    }

    private void OnTypeChanged()
    {
        // Runs after the main tab changes Type and brings TaxSystem into a state allowed for the
        // new type before recomputing VAT.
        if (Counterparty.Type == CounterpartyType.LegalEntity)
        {
            // Legal entities cannot stay without a tax system or on groups 1-2
            if (!Counterparty.TaxSystem.HasValue ||
                Counterparty.TaxSystem == TaxSystemType.SingleTaxGroup1 || 
                Counterparty.TaxSystem == TaxSystemType.SingleTaxGroup2)
            {
                // A legal entity with no tax system or with group 1 or 2 is moved to
                // SingleTaxGroup3_5Pct; any other system is kept.
                Counterparty.TaxSystem = TaxSystemType.SingleTaxGroup3_5Pct;
            }
        }
        else if (Counterparty.Type == CounterpartyType.Individual)
        {
            // Non-entrepreneur: reset tax system, and preload Person instance to map inputs to safely
            Counterparty.TaxSystem = null;
            if (Counterparty.Person == null)
            {
                // Creating Person here means later code can write person fields without a null
                // check; Save also creates one if it is still missing.
                Counterparty.Person = new Person();
            }
        }
        else if (Counterparty.Type == CounterpartyType.Fop)
        {
            if (!Counterparty.TaxSystem.HasValue)
            {
                // A FOP with no tax system defaults to group 2; an existing choice, including a
                // legal-entity one, is left as is.
                Counterparty.TaxSystem = TaxSystemType.SingleTaxGroup2;
            }
        }

        // Always finishes by recomputing the VAT lock and hint, so they match the adjusted tax
        // system.
        OnTaxSystemChanged();
    }

    /// <summary>
    /// Derives HasVat and its lock: Individual or no tax system forces false; group 3 at 3% forces
    /// true; General unlocks without changing HasVat; every other system forces false.
    /// </summary>
    private void OnTaxSystemChanged()
    {
        if (Counterparty.Type == CounterpartyType.Individual || !Counterparty.TaxSystem.HasValue)
        {
            Counterparty.HasVat = false;
            isVatLocked = true;
        }
        else if (Counterparty.TaxSystem == TaxSystemType.SingleTaxGroup3_3Pct)
        {
            Counterparty.HasVat = true;
            isVatLocked = true;
        }
        else if (Counterparty.TaxSystem == TaxSystemType.General)
        {
            isVatLocked = false;
        }
        else
        {
            Counterparty.HasVat = false;
            isVatLocked = true;
        }

        // The hint is computed for the current calendar year, so the same settings may show a
        // different hint after a year change.
        taxSystemHint = TaxService.GetCounterpartyTaxHint(Counterparty.TaxSystem, Counterparty.Type, DateTime.Today.Year);
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, switching to the tab that holds
    /// the bad field. The tax id is checked first, then names, then IBAN.
    /// </summary>
    private async Task Save()
    {
        if (isSaving) return;

        // 1. Validate Identifiers (ЄДРПОУ / ІПН) - Required for all
        if (string.IsNullOrWhiteSpace(Counterparty.TaxId))
        {
            activeTab = CounterpartyFormTab.Main;
            Toast.ShowError("Вкажіть код ЄДРПОУ або ІПН (Вкладка 1).", "Помилка");
            return;
        }

        string taxId = Counterparty.TaxId.Trim();
        // Rejects anything but ASCII-free digit runs after trimming; an id with inner spaces or
        // dashes fails here.
        if (!System.Text.RegularExpressions.Regex.IsMatch(taxId, "^\\d+$"))
        {
            activeTab = CounterpartyFormTab.Main;
            Toast.ShowError("Код ЄДРПОУ / ІПН повинен складатися виключно з цифр.", "Помилка");
            return;
        }

        // The exact length is enforced only for FOP (10) and legal entities (8); an Individual
        // passes with any number of digits.
        if (Counterparty.Type == CounterpartyType.Fop && taxId.Length != 10)
        {
            activeTab = CounterpartyFormTab.Main;
            Toast.ShowError("РНОКПП (ІПН ФОП) повинен містити рівно 10 цифр.", "Помилка");
            return;
        }

        if (Counterparty.Type == CounterpartyType.LegalEntity && taxId.Length != 8)
        {
            activeTab = CounterpartyFormTab.Main;
            Toast.ShowError("Код ЄДРПОУ юридичної особи повинен містити рівно 8 цифр.", "Помилка");
            return;
        }

        // 2. Validate based on Entity Type & Serialize Fields into Domain model
        if (Counterparty.Type == CounterpartyType.Fop || Counterparty.Type == CounterpartyType.Individual)
        {
            // Natural Person validation
            if (string.IsNullOrWhiteSpace(compLastName) || string.IsNullOrWhiteSpace(compFirstName))
            {
                activeTab = CounterpartyFormTab.Main;
                Toast.ShowError("Вкажіть Прізвище та Ім'я контрагента (Вкладка 1).", "Помилка");
                return;
            }

            // Joined display string with "ФОП" prefix if applicable
            string prefix = (Counterparty.Type == CounterpartyType.Fop) ? "ФОП " : "";
            // Empty parts collapse at the end only: "ФОП " + "Ivanenko" + " " + "Ivan" + " " + ""
            // trims to "ФОП Ivanenko Ivan".
            Counterparty.Name = $"{prefix}{compLastName.Trim()} {compFirstName.Trim()} {compPatronymic.Trim()}".Trim();

            // For natural persons, contact data is kept only on Person, so the counterparty's own
            // copies are cleared.
            Counterparty.Address = null;
            Counterparty.Phone = null;
            Counterparty.Email = null;

            // Map properties to linked Person entity
            if (Counterparty.Person == null)
            {
                Counterparty.Person = new Person();
            }

            Counterparty.Person.LastName = compLastName.Trim();
            Counterparty.Person.FirstName = compFirstName.Trim();
            Counterparty.Person.Patronymic = compPatronymic.Trim();
            // The person's tax id is overwritten with the counterparty's, so a Person found by
            // search stays keyed to the id that was saved.
            Counterparty.Person.TaxId = taxId;
            
            Counterparty.Person.Address = inputAddress.Trim();
            Counterparty.Person.Phone = inputPhone.Trim();
            Counterparty.Person.Email = inputEmail.Trim();
        }
        else
        {
            // Legal Entity validation
            if (string.IsNullOrWhiteSpace(compOrgName))
            {
                activeTab = CounterpartyFormTab.Main;
                Toast.ShowError("Вкажіть найменування юридичної особи (Вкладка 1).", "Помилка");
                return;
            }

            // Quotes typed by the user are stripped and then added back in one form: prefix "ТОВ"
            // and name «Alpha» become ТОВ "Alpha". ParseFields reads this back as prefix "ТОВ" and
            // name "Alpha".
            string cleanOrgName = compOrgName.Trim(new[] { ' ', '"', '«', '»' });
            string activePrefix = (selectedLegalPrefix == "OTHER" ? customLegalPrefix.Trim() : selectedLegalPrefix.Trim());

            if (!string.IsNullOrWhiteSpace(activePrefix))
            {
                Counterparty.Name = activePrefix + " \"" + cleanOrgName + "\"";
            }
            else
            {
                Counterparty.Name = cleanOrgName;
            }

            Counterparty.Address = inputAddress.Trim();
            Counterparty.Phone = inputPhone.Trim();
            Counterparty.Email = inputEmail.Trim();

            // A legal entity keeps no linked person, so any link set while the type was FOP or
            // Individual is dropped.
            Counterparty.PersonId = null;
            Counterparty.Person = null;
        }

        // 3. Validate IBAN formatting on Tab 3
        if (!string.IsNullOrWhiteSpace(Counterparty.Iban))
        {
            // Spaces are removed and letters upper-cased before the check, so "ua12 3456 ..." is
            // accepted if it has 29 characters once compacted; the compacted form is stored.
            string cleanIban = Counterparty.Iban.Trim().Replace(" ", "").ToUpper();
            if (!cleanIban.StartsWith("UA") || cleanIban.Length != 29)
            {
                activeTab = CounterpartyFormTab.Bank;
                Toast.ShowError("Український номер IBAN повинен починатися з 'UA' і містити рівно 29 символів (Вкладка 3).", "Помилка");
                return;
            }
            Counterparty.Iban = cleanIban;
        }

        // Rendering right away shows the spinner and disables the controls before the await
        // yields; a second click is also stopped by the guard at the top.
        isSaving = true;
        StateHasChanged();

        try
        {
            await CounterpartyService.SaveAsync(Counterparty);
            await OnSaved.InvokeAsync();
        }
        catch (Exception ex)
        {
            // Any failure from the service or from the parent's OnSaved handler is shown as a
            // toast, and the form stays open with its edits.
            Toast.ShowError(ex.Message, "Помилка");
        }
        finally
        {
            // Runs on success and failure alike, so the form is always usable again; after a
            // successful save, the parent may already have navigated away.
            isSaving = false;
            StateHasChanged();
        }
    }
}
