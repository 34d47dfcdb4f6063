/*
 * Creates or edits one company record across four tabs and saves it through CompanyService. On
 * start it copies the names and contacts from Company, or from its Person, into local string
 * fields. The main tab edits those fields through value-and-callback pairs. Save checks them and
 * writes them back into Company or Company.Person, depending on the company type, before calling
 * the service. For a new company, uploading a taxpayer card xlsx overwrites the company, person,
 * bank accounts and KVED list with the parsed data. OnTaxSystemChanged must run after any change
 * of tax system or company type so the VAT lock and the hint stay in step. isSaving and
 * isParsingDpsCard stop overlapping operations and disable the matching buttons.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.CompanyParsers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ElbeDor.Components.Features.Companies
{
    public class CompanyForm : ComponentBase
    {
        /// <summary>
        /// CompanyContext is only touched after a successful save, to hand it the refreshed company
        /// list.
        /// </summary>
        [Inject] private CompanyContextService CompanyContext { get; set; } = null!;
        [Inject] private ToastService Toast { get; set; } = null!;
        [Inject] private TaxService TaxService { get; set; } = null!;
        [Inject] private CompanyService CompanyService { get; set; } = null!;
        [Inject] private BankService BankService { get; set; } = null!;

        /// <summary>
        /// The form changes this object in place rather than copying it, so the parent's instance
        /// receives every edit. With the default new() the Id is 0, which the whole component
        /// treats as a new company.
        /// </summary>
        [Parameter] public Company Company { get; set; } = new();
        /// <summary>
        /// If this arrives empty, the card import replaces it with a list loaded from
        /// CompanyService so that parsed codes can be matched.
        /// </summary>
        [Parameter] public List<Kved> AllKveds { get; set; } = new();
        /// <summary>
        /// The card import clears and refills this list in place, so the parent keeps the same list
        /// instance. Its Count feeds the KVED tab badge, and the whole list is passed to
        /// SaveCompanyAsync.
        /// </summary>
        [Parameter] public List<CompanyKved> CompanyKveds { get; set; } = new();
        [Parameter] public GlobalSetting GlobalSettings { get; set; } = new();
        [Parameter] public EventCallback OnSaved { get; set; }
        [Parameter] public EventCallback OnCancel { get; set; }

        /// <summary>
        /// Every failed check in Save switches back to Main, because all the checked fields are on
        /// that tab.
        /// </summary>
        private CompanyFormTab activeTab = CompanyFormTab.Main;
        /// <summary>
        /// True from the moment an upload starts until parsing ends; while set, further uploads and
        /// the upload label are disabled.
        /// </summary>
        private bool isParsingDpsCard = false;
        /// <summary>
        /// Set only after validation passes and cleared in Save's finally block; while true every
        /// button and tab is disabled.
        /// </summary>
        private bool isSaving = false;

        // Поля ПІБ та назви, прив'язані до вкладки основних даних
        private string compLastName = "";
        private string compFirstName = "";
        private string compPatronymic = "";
        private string compOrgName = "";

        /// <summary>
        /// For a FOP these contacts are saved to Company.Person and the company's own contact
        /// fields are cleared; for other types they go to Company.
        /// </summary>
        private string inputAddress = "";
        private string inputPhone = "";
        private string inputEmail = "";

        /// <summary>
        /// Recomputed together with isVatLocked by OnTaxSystemChanged and passed down to the tax
        /// tab.
        /// </summary>
        private string taxSystemHint = "";
        /// <summary>
        /// Edited on the tax tab and passed to SaveCompanyAsync unchanged, along with the reason
        /// below.
        /// </summary>
        private DateTime? taxTransitionDate = null;
        private string taxTransitionReason = "";
        private bool isVatLocked = false;
        /// <summary>
        /// Loaded once in OnInitializedAsync; it stays empty until that call finishes.
        /// </summary>
        private List<BankDto> allBanks = new();

        #region Markup
        /// <summary>
        /// Each frame uses a fixed literal sequence number, which Blazor's diff uses to match
        /// frames between renders. A newly added call therefore needs its own unused literal, never
        /// a computed value.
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
            // The back arrow and the Cancel button both call the parent's OnCancel directly, with
            // no check for unsaved edits.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            builder.AddAttribute(12, "disabled", isSaving);
            builder.AddAttribute(13, "title", "Повернутися до списку");
            builder.AddMarkupContent(14, "<i class=\"bi bi-arrow-left\"></i> ");
            builder.AddMarkupContent(15, "<span class=\"d-none d-sm-inline\">До списку</span>");
            builder.CloseElement();

            builder.AddMarkupContent(16, "<div class=\"vr mx-1\" style=\"color: var(--card-border);\"></div>");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "page-icon-box");
            builder.OpenElement(19, "i");
            // Company.Id == 0 selects the "new" icon, title and subtitle here, and decides whether
            // the card upload is offered.
            builder.AddAttribute(20, "class", "bi " + (Company.Id == 0 ? "bi-building-add" : "bi-pencil-square") + " fs-5");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "d-flex flex-column justify-content-center text-truncate");
            builder.OpenElement(24, "h3");
            builder.AddAttribute(25, "class", "page-title text-truncate");
            builder.AddAttribute(26, "style", "font-size: 1.15rem;");
            builder.AddContent(27, Company.Id == 0
                ? "Нове підприємство"
                : string.IsNullOrWhiteSpace(Company.DisplayTitle) ? "Підприємство" : Company.DisplayTitle);
            builder.CloseElement();
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "page-subtitle");
            builder.AddContent(31, Company.Id == 0 ? "Створення нової картки" : "Редагування реквізитів");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "d-flex align-items-center gap-2 flex-shrink-0");
            // The card upload is offered only when creating a company, never when editing one.
            if (Company.Id == 0)
            {
                bool uploadDisabled = isParsingDpsCard || isSaving;
                builder.OpenElement(35, "label");
                // The label wraps the hidden InputFile, so clicking the label opens the file
                // picker. An HTML label has no disabled attribute, so "disabled pe-none" blocks
                // pointer clicks, and the InputFile itself is also disabled.
                builder.AddAttribute(36, "class", "btn btn-secondary btn-sm d-inline-flex align-items-center gap-1.5 px-3 mb-0 " + (uploadDisabled ? "disabled pe-none" : ""));
                builder.AddAttribute(37, "style", "height: 36px; font-size: 0.84rem; cursor: pointer;");
                builder.AddAttribute(38, "title", "Завантажити card.xlsx з Електронного кабінету ДПС для автозаповнення");
                if (isParsingDpsCard)
                {
                    builder.AddMarkupContent(39, "<span class=\"spinner-border spinner-border-sm text-primary\" role=\"status\"></span> ");
                    builder.AddMarkupContent(40, "<span>Зчитування...</span>");
                }
                else
                {
                    builder.AddMarkupContent(41, "<i class=\"bi bi-lightning-charge-fill text-warning\"></i> ");
                    builder.AddMarkupContent(42, "<span>Заповнити з card.xlsx</span>");
                }
                // InputFile passes parameters it does not declare, here accept, disabled and
                // style, on to its input element.
                builder.OpenComponent<InputFile>(43);
                builder.AddComponentParameter(44, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleDpsCardUploaded));
                builder.AddComponentParameter(45, "accept", ".xlsx");
                builder.AddComponentParameter(46, "disabled", uploadDisabled);
                builder.AddComponentParameter(47, "style", "display: none;");
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(48, "<div class=\"vr mx-1\" style=\"color: var(--card-border);\"></div>");
            }

            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "button");
            builder.AddAttribute(51, "class", "btn btn-secondary px-3");
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            builder.AddAttribute(53, "disabled", isSaving);
            builder.AddAttribute(54, "style", "height: 36px;");
            builder.AddMarkupContent(55, "Скасувати");
            builder.CloseElement();

            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "type", "button");
            builder.AddAttribute(59, "class", "btn btn-primary px-3 d-inline-flex align-items-center gap-2");
            // Wrapping Save in Func<Task> picks the async overload, so the callback awaits Save
            // and rerenders when it completes.
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Save)));
            builder.AddAttribute(61, "disabled", isSaving);
            builder.AddAttribute(62, "style", "height: 36px;");
            if (isSaving)
            {
                builder.AddMarkupContent(63, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span> ");
                builder.AddMarkupContent(64, "<span>Збереження...</span>");
            }
            else
            {
                builder.AddMarkupContent(65, "<i class=\"bi bi-check2\"></i> ");
                builder.AddMarkupContent(66, "<span>Зберегти</span>");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Вкладки
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "form-tabs-bar flex-shrink-0");

            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "type", "button");
            builder.AddAttribute(72, "class", "form-tab-btn " + (activeTab == CompanyFormTab.Main ? "active" : "") + " d-flex align-items-center gap-2");
            // Tab buttons only set activeTab; the rerender after the click handler shows the
            // chosen tab.
            builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => activeTab = CompanyFormTab.Main));
            builder.AddAttribute(74, "disabled", isSaving);
            builder.AddMarkupContent(75, "<i class=\"bi bi-person-badge\"></i> ");
            builder.AddMarkupContent(76, "<span>1. Основні дані</span>");
            builder.CloseElement();

            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "type", "button");
            builder.AddAttribute(80, "class", "form-tab-btn " + (activeTab == CompanyFormTab.Tax ? "active" : "") + " d-flex align-items-center gap-2");
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => activeTab = CompanyFormTab.Tax));
            builder.AddAttribute(82, "disabled", isSaving);
            builder.AddMarkupContent(83, "<i class=\"bi bi-receipt-cutoff\"></i> ");
            builder.AddMarkupContent(84, "<span>2. Оподаткування та ДПІ</span>");
            builder.CloseElement();

            builder.OpenElement(86, "button");
            builder.AddAttribute(87, "type", "button");
            builder.AddAttribute(88, "class", "form-tab-btn " + (activeTab == CompanyFormTab.Bank ? "active" : "") + " d-flex align-items-center gap-2");
            builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => activeTab = CompanyFormTab.Bank));
            builder.AddAttribute(90, "disabled", isSaving);
            builder.AddMarkupContent(91, "<i class=\"bi bi-bank\"></i> ");
            builder.AddMarkupContent(92, "<span>3. Банківські рахунки</span> ");
            builder.OpenElement(93, "span");
            builder.AddAttribute(94, "class", "badge-custom-pill");
            // Counts bank accounts, falling back to 0 if the list is null.
            builder.AddContent(95, Company.BankAccounts?.Count ?? 0);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(97, "button");
            builder.AddAttribute(98, "type", "button");
            builder.AddAttribute(99, "class", "form-tab-btn " + (activeTab == CompanyFormTab.Kved ? "active" : "") + " d-flex align-items-center gap-2");
            builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => activeTab = CompanyFormTab.Kved));
            builder.AddAttribute(101, "disabled", isSaving);
            builder.AddMarkupContent(102, "<i class=\"bi bi-tags\"></i> ");
            builder.AddMarkupContent(103, "<span>4. КВЕДи</span> ");
            builder.OpenElement(104, "span");
            builder.AddAttribute(105, "class", "badge-custom-pill");
            builder.AddContent(106, CompanyKveds.Count);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // Вміст вкладок
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "form-scroll-area");
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "style", "max-width: 960px; margin: 0 auto; width: 100%;");

            // Only the active tab component is in the tree, so switching tabs removes the others.
            // Values typed into a tab survive only through the Changed callbacks that write back
            // into this component's fields.
            if (activeTab == CompanyFormTab.Main)
            {
                builder.OpenComponent<CompanyMainTab>(112);
                builder.AddComponentParameter(113, "Company", Company);
                // The main tab raises OnTypeChanged after changing Company.CompanyType, so the
                // prefix, tax system and VAT rules are reapplied here.
                builder.AddComponentParameter(114, "OnTypeChanged", EventCallback.Factory.Create(this, OnCompanyTypeChanged));
                builder.AddComponentParameter(115, "OnSearchPerson", EventCallback.Factory.Create(this, HandleSearchPersonByTaxId));
                // Each value is paired with a Changed callback that stores the edit in the local
                // field, giving the child two-way binding.
                builder.AddComponentParameter(116, "CompLastName", compLastName);
                builder.AddComponentParameter(117, "CompLastNameChanged", EventCallback.Factory.Create<string>(this, value => compLastName = value));
                builder.AddComponentParameter(118, "CompFirstName", compFirstName);
                builder.AddComponentParameter(119, "CompFirstNameChanged", EventCallback.Factory.Create<string>(this, value => compFirstName = value));
                builder.AddComponentParameter(120, "CompPatronymic", compPatronymic);
                builder.AddComponentParameter(121, "CompPatronymicChanged", EventCallback.Factory.Create<string>(this, value => compPatronymic = value));
                builder.AddComponentParameter(122, "CompOrgName", compOrgName);
                builder.AddComponentParameter(123, "CompOrgNameChanged", EventCallback.Factory.Create<string>(this, value => compOrgName = value));
                builder.AddComponentParameter(124, "InputAddress", inputAddress);
                builder.AddComponentParameter(125, "InputAddressChanged", EventCallback.Factory.Create<string>(this, value => inputAddress = value));
                builder.AddComponentParameter(126, "InputPhone", inputPhone);
                builder.AddComponentParameter(127, "InputPhoneChanged", EventCallback.Factory.Create<string>(this, value => inputPhone = value));
                builder.AddComponentParameter(128, "InputEmail", inputEmail);
                builder.AddComponentParameter(129, "InputEmailChanged", EventCallback.Factory.Create<string>(this, value => inputEmail = value));
                builder.CloseComponent();
            }

            if (activeTab == CompanyFormTab.Tax)
            {
                builder.OpenComponent<CompanyTaxTab>(130);
                builder.AddComponentParameter(131, "Company", Company);
                builder.AddComponentParameter(132, "TaxSystemHint", taxSystemHint);
                builder.AddComponentParameter(133, "IsVatLocked", isVatLocked);
                builder.AddComponentParameter(134, "OnTaxSystemChanged", EventCallback.Factory.Create(this, OnTaxSystemChanged));
                builder.AddComponentParameter(135, "TransitionDate", taxTransitionDate);
                builder.AddComponentParameter(136, "TransitionDateChanged", EventCallback.Factory.Create<DateTime?>(this, value => taxTransitionDate = value));
                builder.AddComponentParameter(137, "TransitionReason", taxTransitionReason);
                builder.AddComponentParameter(138, "TransitionReasonChanged", EventCallback.Factory.Create<string>(this, value => taxTransitionReason = value));
                builder.CloseComponent();
            }

            if (activeTab == CompanyFormTab.Bank)
            {
                builder.OpenComponent<CompanyBankTab>(139);
                // The bank tab gets the same list instance as Company.BankAccounts, so adding or
                // removing accounts there changes the company directly.
                builder.AddComponentParameter(140, "BankAccountsList", Company.BankAccounts);
                builder.AddComponentParameter(141, "AllBanks", allBanks);
                builder.CloseComponent();
            }

            if (activeTab == CompanyFormTab.Kved)
            {
                builder.OpenComponent<KvedSelector>(142);
                builder.AddComponentParameter(143, "AllKveds", AllKveds);
                builder.AddComponentParameter(144, "CompanyKveds", CompanyKveds);
                builder.CloseComponent();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        #endregion

        protected override async Task OnInitializedAsync()
        {
            // Guaranteed non-null here, before the first render, because the bank tab and its
            // badge read this list.
            Company.BankAccounts ??= new List<BankAccount>();
            
            // Fills the local name and contact fields before the first render so the main tab
            // opens with existing data.
            ParseFields();
            OnTaxSystemChanged();
            // The first render can happen while this await is pending, so the bank tab may briefly
            // see an empty bank list.
            allBanks = await BankService.GetBanksAsync();
        }

        /// <summary>
        /// A FOP with a linked Person takes every field from that Person. Without one, the name is
        /// rebuilt from Company.Name and the contacts come from Company. Other types take the name
        /// and contacts from Company and only the person's name parts from Person.
        /// </summary>
        private void ParseFields()
        {
            if (Company.CompanyType == CompanyType.Fop)
            {
                if (Company.Person != null)
                {
                    compLastName = Company.Person.LastName ?? "";
                    compFirstName = Company.Person.FirstName ?? "";
                    compPatronymic = Company.Person.Patronymic ?? "";
                    inputAddress = Company.Person.Address ?? "";
                    inputPhone = Company.Person.Phone ?? "";
                    inputEmail = Company.Person.Email ?? "";
                }
                else
                {
                    // Every occurrence of these phrases is removed, ignoring case and wherever it
                    // stands in the string, before the remaining words are split.
                    string raw = (Company.Name ?? "").Replace("ФОП", "", StringComparison.OrdinalIgnoreCase)
                                                      .Replace("Фізична особа - підприємець", "", StringComparison.OrdinalIgnoreCase)
                                                      .Replace("Фізична особа-підприємець", "", StringComparison.OrdinalIgnoreCase)
                                                      .Trim();
                    // Only spaces separate words; empty entries are dropped, so repeated spaces do
                    // not produce blank name parts.
                    var parts = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 1) compLastName = parts[0];
                    if (parts.Length >= 2) compFirstName = parts[1];
                    // Every word after the second goes into the patronymic, so "ФОП A B C D" gives
                    // last name A, first name B and patronymic "C D".
                    if (parts.Length >= 3) compPatronymic = string.Join(" ", parts.Skip(2));

                    inputAddress = Company.Address ?? "";
                    inputPhone = Company.Phone ?? "";
                    inputEmail = Company.Email ?? "";
                }
            }
            else
            {
                // Legal-form words are removed from the stored name so the main tab shows the bare
                // organisation name.
                compOrgName = CleanOrgName(Company.Name ?? "");
                inputAddress = Company.Address ?? "";
                inputPhone = Company.Phone ?? "";
                inputEmail = Company.Email ?? "";

                // For a non-FOP company the person's name is loaded only if a Person is already
                // linked; otherwise those fields stay empty.
                if (Company.Person != null)
                {
                    compLastName = Company.Person.LastName ?? "";
                    compFirstName = Company.Person.FirstName ?? "";
                    compPatronymic = Company.Person.Patronymic ?? "";
                }
            }
        }

        /// <summary>
        /// The legal-form words are removed where they stand as whole words, ignoring case, together
        /// with straight and angled quotes. Surrounding spaces are trimmed from the result.
        /// </summary>
        private static string CleanOrgName(string raw)
        {
            return DpsTaxpayerCardParser.RemoveLegalFormAbbreviations(raw);
        }

        #region DPS Card Parser Handlers
        /// <summary>
        /// Turns the uploaded card into a filled-in form. The file is read, parsed, and its values
        /// are copied into Company, the local fields, the bank accounts and the KVED list. The VAT
        /// and hint state is then recomputed.
        /// </summary>
        private async Task HandleDpsCardUploaded(InputFileChangeEventArgs e)
        {
            if (isSaving || isParsingDpsCard) return;
            
            isParsingDpsCard = true;
            // Renders now so the spinner appears before the first await.
            StateHasChanged();

            try
            {
                // 15 * 1024 * 1024 = 15,728,640 bytes. OpenReadStream throws when the file exceeds
                // this limit, and that exception ends up in the catch below as an error toast.
                const long maxFileSize = 15 * 1024 * 1024;
                using var stream = e.File.OpenReadStream(maxFileSize);
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                // The buffer has to be rewound after the copy; otherwise the parser would start
                // reading at the end of the stream and find no data.
                ms.Position = 0;

                // Викликаємо виділену статичну бібліотеку парсингу excel файлу
                var parsedDto = await Task.Run(() => DpsTaxpayerCardParser.Parse(ms));

                // Заповнюємо дані в Company
                Company.TaxId = parsedDto.Company.TaxId;
                Company.CompanyType = parsedDto.Company.CompanyType;
                Company.Name = parsedDto.Company.Name;
                Company.DocumentPrefix = parsedDto.Company.DocumentPrefix;
                Company.RegistrationDate = parsedDto.Company.RegistrationDate;
                Company.Address = parsedDto.Company.Address;
                Company.Phone = parsedDto.Company.Phone;

                // Заповнюємо дані в Person
                Company.Person = parsedDto.Person;
                compLastName = parsedDto.Person.LastName;
                compFirstName = parsedDto.Person.FirstName;
                compPatronymic = parsedDto.Person.Patronymic ?? "";
                
                // Оновлюємо локальні поля адреси/телефону
                inputAddress = parsedDto.Person.Address ?? parsedDto.Company.Address ?? "";
                inputPhone = parsedDto.Person.Phone ?? parsedDto.Company.Phone ?? "";

                // Заповнюємо оподаткування та ДПІ
                Company.TaxSystem = parsedDto.Company.TaxSystem;
                Company.HasVat = parsedDto.Company.HasVat;
                Company.TaxOffice = parsedDto.Company.TaxOffice;

                // Додаємо знайдені рахунки
                Company.BankAccounts = parsedDto.BankAccounts;

                // Зіставляємо КВЕДи з базою
                if (!AllKveds.Any())
                {
                    // The code lookup below needs the full dictionary; this also replaces the
                    // parameter value so the KVED tab sees it.
                    AllKveds = await CompanyService.GetAllKvedsAsync();
                }

                // Cleared in place rather than reassigned, so the parent's list instance holds the
                // imported codes.
                CompanyKveds.Clear();
                foreach (var kvedCode in parsedDto.KvedCodes)
                {
                    var match = AllKveds.FirstOrDefault(k => k.Code.Equals(kvedCode, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                    {
                        // If the card names a primary code, only the matching entry is primary.
                        // Otherwise the first matched code becomes primary. For parsed codes [X,
                        // Y] with no primary, X is primary. Codes not found in AllKveds are
                        // skipped.
                        bool isPrimary = !string.IsNullOrEmpty(parsedDto.PrimaryKvedCode) 
                            ? kvedCode.Equals(parsedDto.PrimaryKvedCode, StringComparison.OrdinalIgnoreCase) 
                            : CompanyKveds.Count == 0;

                        CompanyKveds.Add(new CompanyKved 
                        { 
                            KvedId = match.Id, 
                            Kved = match, 
                            IsPrimary = isPrimary 
                        });
                    }
                }

                // Covers a named primary code that was not found in AllKveds: no entry was marked,
                // so the first one is promoted and exactly one primary remains.
                if (CompanyKveds.Any() && !CompanyKveds.Any(k => k.IsPrimary))
                {
                    CompanyKveds[0].IsPrimary = true;
                }

                // The import changed the type and tax system, so the VAT lock and hint must be
                // recomputed.
                OnTaxSystemChanged();
                Toast.ShowSuccess($"Дані платника «{Company.DisplayTitle}» успішно імпортовано з картки ДПС!", "Успішно");
            }
            catch (Exception ex)
            {
                // Parsing happens before any assignment, so a parse failure leaves the form as it
                // was.
                Toast.ShowError($"Помилка читання картки ДПС: {ex.Message}", "Помилка");
            }
            finally
            {
                isParsingDpsCard = false;
                StateHasChanged();
            }
        }
        #endregion

        #region Fields and Lifecycle Handlers
        /// <summary>
        /// Looks up an existing person by the trimmed TaxId. On a match it fills every local name
        /// and contact field and links the person by reference and by PersonId. On no match nothing
        /// is changed.
        /// </summary>
        private async Task HandleSearchPersonByTaxId()
        {
            if (isSaving) return;

            // Needs at least 8 non-space characters before asking the service.
            if (string.IsNullOrWhiteSpace(Company.TaxId) || Company.TaxId.Trim().Length < 8)
            {
                Toast.ShowError("Вкажіть коректний ІПН (10 цифр) для пошуку.", "Помилка");
                return;
            }

            var foundPerson = await CompanyService.FindPersonByTaxIdAsync(Company.TaxId.Trim());
            if (foundPerson != null)
            {
                compLastName = foundPerson.LastName ?? "";
                compFirstName = foundPerson.FirstName ?? "";
                compPatronymic = foundPerson.Patronymic ?? "";
                inputAddress = foundPerson.Address ?? "";
                inputPhone = foundPerson.Phone ?? "";
                inputEmail = foundPerson.Email ?? "";

                Company.Person = foundPerson;
                Company.PersonId = foundPerson.Id;
                Toast.ShowSuccess($"Дані особи «{foundPerson.FullName}» успішно завантажено!", "Успішно");
            }
            else
            {
                Toast.ShowWarning("Особу з таким ІПН не знайдено в системі. Заповніть дані вручну.", "Увага");
            }
        }

        /// <summary>
        /// Switching to a legal entity turns a blank or "ФО" prefix into "ТВ" and moves single-tax
        /// groups 1 and 2 to group 3 at 5%. Switching away turns "ТВ" back into "ФО"; any other
        /// prefix is kept.
        /// </summary>
        private void OnCompanyTypeChanged()
        {
            if (Company.CompanyType == CompanyType.LegalEntity)
            {
                if (string.IsNullOrWhiteSpace(Company.DocumentPrefix) || Company.DocumentPrefix == "ФО")
                {
                    Company.DocumentPrefix = "ТВ";
                }
                
                if (Company.TaxSystem == TaxSystemType.SingleTaxGroup1 || Company.TaxSystem == TaxSystemType.SingleTaxGroup2)
                {
                    Company.TaxSystem = TaxSystemType.SingleTaxGroup3_5Pct;
                }
            }
            else
            {
                if (Company.DocumentPrefix == "ТВ") Company.DocumentPrefix = "ФО";
            }
            // Runs last so the VAT rules apply to the tax system as adjusted above.
            OnTaxSystemChanged();
        }

        private void OnTaxSystemChanged()
        {
            // VAT is locked for the four single-tax groups. Group 3 at 3% forces HasVat true, and
            // the other three force it false. Any other system leaves HasVat as the user set it.
            isVatLocked = Company.TaxSystem is TaxSystemType.SingleTaxGroup1 or TaxSystemType.SingleTaxGroup2 or TaxSystemType.SingleTaxGroup3_5Pct or TaxSystemType.SingleTaxGroup3_3Pct;
            
            if (Company.TaxSystem == TaxSystemType.SingleTaxGroup3_3Pct)
            {
                Company.HasVat = true;
            }
            else if (isVatLocked)
            {
                Company.HasVat = false;
            }

            // The hint depends on the company type as well as the tax system, which is why
            // OnCompanyTypeChanged calls this method too.
            taxSystemHint = TaxService.GetTaxSystemHint(Company.TaxSystem, TaxConstants.CurrentYear, Company.CompanyType == CompanyType.Fop);
        }

        /// <summary>
        /// Runs its checks in a fixed order: prefix, prefix uniqueness, TaxId format, TaxId length,
        /// TaxId uniqueness, phone, then names. The first failure opens the main tab, shows one
        /// toast and returns before anything is saved. Only then are the local fields copied into
        /// the company and the service called.
        /// </summary>
        private async Task Save()
        {
            if (isSaving) return;

            // 1. Валідація префікса документа
            if (string.IsNullOrWhiteSpace(Company.DocumentPrefix) || Company.DocumentPrefix.Trim().Length != 2)
            {
                activeTab = CompanyFormTab.Main;
                Toast.ShowError("Префікс документів має містити рівно 2 символи (Вкладка 1).", "Помилка");
                return;
            }
            // Normalised before the uniqueness check, so " тв " is stored and compared as "ТВ".
            // ToUpper uses the current culture.
            Company.DocumentPrefix = Company.DocumentPrefix.Trim().ToUpper();

            // Локальна перевірка унікальності префікса
            var allCompanies = await CompanyService.GetCompaniesAsync(includeArchived: false);
            // Comparing Id excludes the company being edited; a new company has Id 0 and is
            // compared with all fetched companies.
            if (allCompanies.Any(c => c.Id != Company.Id && 
                                      c.DocumentPrefix != null && 
                                      c.DocumentPrefix.Equals(Company.DocumentPrefix, StringComparison.OrdinalIgnoreCase)))
            {
                activeTab = CompanyFormTab.Main;
                Toast.ShowError($"Префікс '{Company.DocumentPrefix}' вже використовується іншим підприємством.", "Помилка");
                return;
            }

            // 2. Валідація ІПН / ЄДРПОУ
            if (string.IsNullOrWhiteSpace(Company.TaxId))
            {
                activeTab = CompanyFormTab.Main;
                Toast.ShowError("Вкажіть ІПН / ЄДРПОУ (Вкладка 1).", "Помилка");
                return;
            }
            // Trimmed before the digit and length checks, so surrounding spaces are not counted as
            // characters.
            Company.TaxId = Company.TaxId.Trim();
            
            if (!Regex.IsMatch(Company.TaxId, @"^\d+$"))
            {
                activeTab = CompanyFormTab.Main;
                Toast.ShowError("Код ІПН / ЄДРПОУ повинен складатись виключно з цифр.", "Помилка");
                return;
            }

            // A FOP needs exactly 10 digits and a legal entity exactly 8; for any other
            // CompanyType value the length is not checked.
            if (Company.CompanyType == CompanyType.Fop && Company.TaxId.Length != 10)
            {
                activeTab = CompanyFormTab.Main;
                Toast.ShowError("РНОКПП (ІПН ФОП) повинен містити рівно 10 цифр.", "Помилка");
                return;
            }
            if (Company.CompanyType == CompanyType.LegalEntity && Company.TaxId.Length != 8)
            {
                activeTab = CompanyFormTab.Main;
                Toast.ShowError("Код ЄДРПОУ юридичної особи повинен містити рівно 8 цифр.", "Помилка");
                return;
            }

            // Локальна перевірка унікальності ІПН/ЄДРПОУ
            if (allCompanies.Any(c => c.Id != Company.Id && 
                                      !string.IsNullOrWhiteSpace(c.TaxId) && 
                                      c.TaxId.Equals(Company.TaxId, StringComparison.OrdinalIgnoreCase)))
            {
                activeTab = CompanyFormTab.Main;
                Toast.ShowError($"Підприємство з кодом ІПН/ЄДРПОУ '{Company.TaxId}' вже існує в системі.", "Помилка");
                return;
            }

            // 3. Валідація Номеру телефону: лише цифри та знак '+'
            if (!string.IsNullOrWhiteSpace(inputPhone))
            {
                inputPhone = inputPhone.Trim();
                if (!Regex.IsMatch(inputPhone, @"^\+?\d+$"))
                {
                    activeTab = CompanyFormTab.Main;
                    Toast.ShowError("Номер телефону може містити лише цифри та знак '+' (наприклад, +380971234567).", "Помилка");
                    return;
                }
            }

            // 4. Валідація та збір ПІБ / Назви
            if (Company.CompanyType == CompanyType.Fop)
            {
                if (string.IsNullOrWhiteSpace(compLastName) || string.IsNullOrWhiteSpace(compFirstName))
                {
                    activeTab = CompanyFormTab.Main;
                    Toast.ShowError("Вкажіть Прізвище та Ім'я ФОП (Вкладка 1).", "Помилка");
                    return;
                }
                // With an empty patronymic, the trailing space left by the format is trimmed, so
                // "A", "B", "" gives "A B".
                Company.Name = $"{compLastName.Trim()} {compFirstName.Trim()} {compPatronymic.Trim()}".Trim();
                Company.DirectorPosition = null;
                // A FOP's own contacts live on Person, so the company-level copies are cleared.
                Company.Address = null;
                Company.Phone = null;
                Company.Email = null;

                // A Person is created if none is linked and receives the company TaxId, so a FOP
                // always saves with a person.
                if (Company.Person == null) Company.Person = new Person();
                Company.Person.LastName = compLastName.Trim();
                Company.Person.FirstName = compFirstName.Trim();
                Company.Person.Patronymic = compPatronymic.Trim();
                Company.Person.TaxId = Company.TaxId;
                Company.Person.Address = inputAddress.Trim();
                Company.Person.Phone = inputPhone.Trim();
                Company.Person.Email = inputEmail.Trim();
            }
            else
            {
                if (string.IsNullOrWhiteSpace(compOrgName))
                {
                    activeTab = CompanyFormTab.Main;
                    Toast.ShowError("Вкажіть найменування юрособи (Вкладка 1).", "Помилка");
                    return;
                }
                Company.Name = CleanOrgName(compOrgName);
                // Fills in a default only when no position is set, so an existing position is
                // kept.
                Company.DirectorPosition ??= "Директор";
                Company.Address = inputAddress.Trim();
                Company.Phone = inputPhone.Trim();
                Company.Email = inputEmail.Trim();

                // Person data is written only when both last and first names are filled in;
                // otherwise an existing Person stays as it was, and none is created.
                if (!string.IsNullOrWhiteSpace(compLastName) && !string.IsNullOrWhiteSpace(compFirstName))
                {
                    if (Company.Person == null) Company.Person = new Person();
                    Company.Person.LastName = compLastName.Trim();
                    Company.Person.FirstName = compFirstName.Trim();
                    Company.Person.Patronymic = compPatronymic.Trim();
                }
            }

            // Set only after every check passes, so a failed check never shows the saving spinner
            // or disables the form.
            isSaving = true;
            StateHasChanged();

            try
            {
                // The KVED list and the tax transition date and reason are passed alongside the
                // company, so one call saves them together.
                await CompanyService.SaveCompanyAsync(Company, CompanyKveds, taxTransitionDate, taxTransitionReason);
                
                // Після збереження оновлюємо список підприємств, щоб нові/змінені підприємства з'явилися в Top-Bar фільтрі
                var refreshed = await CompanyService.GetCompaniesAsync(includeArchived: false);
                // The shared company list is refreshed only after a successful save, so the new or
                // changed company appears in the top-bar filter.
                CompanyContext.RefreshList(refreshed);

                Toast.ShowSuccess("Дані підприємства успішно збережено!", "Успішно");
                // The parent is notified only after the save and list refresh succeed.
                await OnSaved.InvokeAsync();
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred, one level deep only, falling back to
                // the outer message.
                string innerMsg = ex.InnerException?.Message ?? ex.Message;
                Toast.ShowError($"Помилка збереження: {innerMsg}", "Помилка");
            }
            finally
            {
                // Cleared whether the save succeeded or failed, so the form is usable again after
                // an error.
                isSaving = false;
                StateHasChanged();
            }
        }
        #endregion
    }
}
