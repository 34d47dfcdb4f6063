/*
 * A Blazor form that edits one BankAccount supplied by its parent and returns it through OnSave,
 * or abandons it through OnCancel. Its markup is built by hand in BuildRenderTree, and inputs
 * write straight into the Account object. Bank API credentials are held in plaintext private
 * fields. OnParametersSet fills those fields by decrypting Account.ApiToken, and HandleSave
 * encrypts them back according to the chosen sync type. Typing an IBAN, picking from
 * BankAutocomplete, and choosing a Monobank account loaded by FetchMono each fill the bank name
 * and MFO on the same Account instance.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.Helpers;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ElbeDor.Services.BankSync.Dtos;

namespace ElbeDor.Components.Features.Companies
{
    public class CompanyBankAccountForm : ComponentBase
    {
        /// <summary>
        /// Defaults to a new instance so the form can render before a parent supplies one. Every
        /// input and handler below mutates this object in place.
        /// </summary>
        [Parameter] public BankAccount Account { get; set; } = new();
        /// <summary>
        /// Reference list of banks, passed to BankAutocomplete and searched by MFO in
        /// OnMonoSelected.
        /// </summary>
        [Parameter] public List<BankDto> AllBanks { get; set; } = new();
        [Parameter] public bool IsEditing { get; set; }
        [Parameter] public EventCallback<BankAccount> OnSave { get; set; }
        [Parameter] public EventCallback OnCancel { get; set; }
        /// <summary>
        /// True while FetchMono awaits the bank API. It disables the fetch button and swaps its
        /// icon for a spinner, and is reset in a finally block.
        /// </summary>
        private bool isFetchingMono = false;
        /// <summary>
        /// Accounts returned by the last Monobank fetch. The picker below is rendered only while
        /// this list is non-empty and the sync type is Monobank.
        /// </summary>
        private List<ExternalAccountDto> monoAccounts = new();
        /// <summary>
        /// Monobank X-Token kept in plaintext while editing. It reaches Account.ApiToken only
        /// through encryption in HandleSave.
        /// </summary>
        private string plainApiToken = "";
        /// <summary>
        /// PrivatBank client id. HandleSave joins it with privatToken as "id:token" before
        /// encrypting, and OnParametersSet splits that form back apart.
        /// </summary>
        private string privatClientId = "";
        private string privatToken = "";

        /// <summary>
        /// The sequence numbers passed to the builder are fixed literals so the renderer can diff
        /// successive renders. Elements inside the if blocks keep their own numbers whether or not
        /// the blocks are emitted.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-column gap-3 w-100");

            // Заголовок і кнопки дій
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center pb-2 border-bottom");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "d-flex align-items-center gap-2");
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", "btn btn-secondary btn-sm px-2 py-1");
            // The back arrow and the Cancel button both just invoke OnCancel. The form itself does
            // not undo edits already written into Account.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            builder.AddAttribute(10, "title", "Повернутися до списку");
            builder.AddMarkupContent(11, "<i class=\"bi bi-arrow-left me-1\"></i> До списку");
            builder.CloseElement();
            builder.OpenElement(12, "h6");
            builder.AddAttribute(13, "class", "fw-semibold mb-0");
            builder.AddAttribute(14, "style", "color: var(--text-main); font-size: 1rem;");
            builder.AddContent(15, IsEditing ? "Редагування банківського рахунку" : "Новий банківський рахунок");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "d-flex gap-2");
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "type", "button");
            builder.AddAttribute(20, "class", "btn btn-secondary btn-sm px-3");
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            builder.AddMarkupContent(22, "Скасувати");
            builder.CloseElement();
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "btn btn-primary btn-sm px-3 d-flex align-items-center gap-2");
            // Saving goes through HandleSave, which may show an error and return without invoking
            // OnSave.
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSave));
            builder.AddMarkupContent(27, "<i class=\"bi bi-check2\"></i>\r\n<span>Зберегти рахунок</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Блок синхронізації через API
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "p-3 rounded-3 border");
            builder.AddAttribute(30, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
            builder.AddMarkupContent(31, "<div class=\"d-flex align-items-center gap-2 mb-2\"><i class=\"bi bi-lightning-charge-fill text-warning\"></i>\r\n<span class=\"fw-semibold small\" style=\"color: var(--text-main);\">Автоматична синхронізація через API</span></div>");

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "row g-2 align-items-center mb-2");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "col-md-4");
            builder.OpenElement(36, "select");
            builder.AddAttribute(37, "class", "form-select form-select-sm fw-medium");
            builder.AddAttribute(38, "value", BindConverter.FormatValue(Account.BankSyncType));
            // The binder converts the selected option text back to BankSyncType. Changing the type
            // drops any fetched Monobank list, but the typed tokens and the stored ApiToken stay
            // as they are.
            builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder<BankSyncType>(this, value =>
            {
                Account.BankSyncType = value;
                ClearApiState();
            }, Account.BankSyncType));
            // Marks the onchange handler as the updater of "value", so the renderer keeps the
            // element's value in step with the bound property.
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(40, "option");
            builder.AddAttribute(41, "value", BankSyncType.None);
            builder.AddMarkupContent(42, "Вимкнено (ручний ввід / файли)");
            builder.CloseElement();
            builder.OpenElement(43, "option");
            builder.AddAttribute(44, "value", BankSyncType.Monobank);
            builder.AddMarkupContent(45, "⚡ Monobank (Open API)");
            builder.CloseElement();
            builder.OpenElement(46, "option");
            builder.AddAttribute(47, "value", BankSyncType.PrivatBank);
            builder.AddMarkupContent(48, "🟩 ПриватБанк (Автоклієнт)");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The token input and fetch button exist only in Monobank mode, so FetchMono can be
            // triggered only from there.
            if (Account.BankSyncType == BankSyncType.Monobank)
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "col-md-5");
                builder.OpenElement(51, "input");
                builder.AddAttribute(52, "type", "password");
                builder.AddAttribute(53, "class", "form-control form-control-sm font-monospace");
                builder.AddAttribute(54, "placeholder", "Вставте X-Token з api.monobank.ua");
                builder.AddAttribute(55, "value", BindConverter.FormatValue(plainApiToken));
                // Bound on change rather than on each keystroke, so plainApiToken updates when the
                // field loses focus or is committed.
                builder.AddAttribute(56, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { plainApiToken = value; }, plainApiToken));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "col-md-3");
                builder.OpenElement(59, "button");
                builder.AddAttribute(60, "type", "button");
                builder.AddAttribute(61, "class", "btn btn-sm btn-primary w-100 d-flex align-items-center justify-content-center gap-1");
                builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FetchMono));
                // Blazor leaves out a boolean attribute whose value is false, so the button is
                // enabled whenever no fetch is running.
                builder.AddAttribute(63, "disabled", isFetchingMono);
                if (isFetchingMono)
                {
                    builder.AddMarkupContent(64, "<span class=\"spinner-border spinner-border-sm\"></span>");
                }
                else
                {
                    builder.AddMarkupContent(65, "<i class=\"bi bi-arrow-down-circle\"></i>");
                }
                builder.AddMarkupContent(66, "<span>Отримати картки</span>");
                builder.CloseElement();
                builder.CloseElement();
            }

            // PrivatBank mode needs two credentials instead of one token. HandleSave refuses to
            // save if either is blank.
            if (Account.BankSyncType == BankSyncType.PrivatBank)
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "col-md-3");
                builder.OpenElement(69, "input");
                builder.AddAttribute(70, "type", "text");
                builder.AddAttribute(71, "class", "form-control form-control-sm font-monospace");
                builder.AddAttribute(72, "placeholder", "id_client");
                builder.AddAttribute(73, "value", BindConverter.FormatValue(privatClientId));
                builder.AddAttribute(74, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { privatClientId = value; }, privatClientId));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "col-md-5");
                builder.OpenElement(77, "input");
                builder.AddAttribute(78, "type", "password");
                builder.AddAttribute(79, "class", "form-control form-control-sm font-monospace");
                builder.AddAttribute(80, "placeholder", "Вставте token Автоклієнта");
                builder.AddAttribute(81, "value", BindConverter.FormatValue(privatToken));
                builder.AddAttribute(82, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { privatToken = value; }, privatToken));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(83, "<div class=\"col-12 mt-1\"><small class=\"text-muted\" style=\"font-size: 0.78rem;\"><i class=\"bi bi-info-circle me-1\"></i>Згенеруйте id та token у Приват24 для бізнесу. Рахунок визначатиметься за введеним нижче IBAN.</small></div>");
            }
            builder.CloseElement();

            // The picker appears only after a fetch that returned accounts. Switching the sync
            // type away and back hides it, because ClearApiState empties the list.
            if (Account.BankSyncType == BankSyncType.Monobank && monoAccounts.Any())
            {
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "mt-2 p-2 rounded-3 border");
                builder.AddAttribute(86, "style", "background-color: var(--card-bg); border-color: var(--card-border) !important;");
                builder.AddMarkupContent(87, "<label class=\"form-label small fw-medium text-success mb-1\">Оберіть картку / рахунок із додатку Monobank:</label>");
                builder.OpenElement(88, "select");
                builder.AddAttribute(89, "class", "form-select form-select-sm");
                // This select is not bound to Account. OnMonoSelected reads the chosen option's
                // value and copies fields from the matching fetched account.
                builder.AddAttribute(90, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnMonoSelected));
                builder.OpenElement(91, "option");
                // The placeholder option has an empty value, which matches no account id, so
                // choosing it changes nothing.
                builder.AddAttribute(92, "value");
                builder.AddMarkupContent(93, "-- Оберіть знайдений рахунок --");
                builder.CloseElement();
                foreach (var acc in monoAccounts)
                {
                    builder.OpenElement(94, "option");
                    // The option value carries the external account id that OnMonoSelected matches
                    // against.
                    builder.AddAttribute(95, "value", acc.Id);
                    // The balance is formatted with the "N2" pattern, giving two decimals with
                    // culture-specific grouping.
                    builder.AddContent(96, $"{acc.Description} (Баланс: {acc.Balance.ToString("N2")} {acc.Currency})");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // IBAN та банк
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "row g-3");
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "col-md-6");
            builder.AddMarkupContent(101, "<label class=\"form-label fw-medium small mb-1\">Номер рахунку IBAN <span class=\"text-danger\">*</span></label>");
            builder.OpenElement(102, "input");
            builder.AddAttribute(103, "class", "form-control font-monospace");
            // The value is set directly rather than through a binder, and oninput fires on every
            // keystroke. After each re-render the box shows the normalized text OnIbanInput
            // stored, not the raw input.
            builder.AddAttribute(104, "value", Account.Iban);
            builder.AddAttribute(105, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnIbanInput));
            builder.AddAttribute(106, "placeholder", "UA213052990000026001234567890");
            builder.CloseElement();
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "d-flex justify-content-between mt-1");
            builder.AddMarkupContent(110, "<small class=\"text-muted\" style=\"font-size: 0.78rem;\">Формат: UA + 27 цифр</small>");
            builder.OpenElement(111, "small");
            builder.AddAttribute(112, "class", "text-muted font-monospace");
            builder.AddAttribute(113, "style", "font-size: 0.78rem;");
            // The counter uses 29 as its maximum, the same limit enforced by OnIbanInput and
            // HandleSave.
            builder.AddContent(114, $"{Account.Iban?.Length ?? 0}/29");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "col-md-6");
            // Bank name and MFO are passed with their Changed callbacks as two-way bindings.
            // OnBankSelected also writes both fields, so either path leaves Account consistent.
            builder.OpenComponent<BankAutocomplete>(117);
            builder.AddComponentParameter(118, "AllBanks", AllBanks);
            builder.AddComponentParameter(119, "OnBankSelected", EventCallback.Factory.Create<BankDto>(this, OnBankSelected));
            builder.AddComponentParameter(120, "BankName", Account.BankName);
            builder.AddComponentParameter(121, "BankNameChanged", EventCallback.Factory.Create<string>(this, (string value) => { Account.BankName = value; }));
            builder.AddComponentParameter(122, "Mfo", Account.Mfo);
            builder.AddComponentParameter(123, "MfoChanged", EventCallback.Factory.Create<string>(this, (string value) => { Account.Mfo = value; }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // Валюта та ознака основного рахунку
            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "row g-3 align-items-center pt-2");
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "col-md-4");
            builder.AddMarkupContent(128, "<label class=\"form-label fw-medium small mb-1\">Валюта рахунку</label>");
            builder.OpenElement(129, "select");
            builder.AddAttribute(130, "class", "form-select");
            builder.AddAttribute(131, "value", BindConverter.FormatValue(Account.Currency));
            // Offers only UAH, USD and EUR. OnMonoSelected can still set Account.Currency to
            // whatever currency string the fetched account carries.
            builder.AddAttribute(132, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { Account.Currency = value; }, Account.Currency));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(133, "option");
            builder.AddAttribute(134, "value", "UAH");
            builder.AddMarkupContent(135, "Гривня (UAH ₴)");
            builder.CloseElement();
            builder.OpenElement(136, "option");
            builder.AddAttribute(137, "value", "USD");
            builder.AddMarkupContent(138, "Долар США (USD $)");
            builder.CloseElement();
            builder.OpenElement(139, "option");
            builder.AddAttribute(140, "value", "EUR");
            builder.AddMarkupContent(141, "Євро (EUR €)");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "col-md-8 pt-md-4");
            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "class", "form-check form-switch ms-1");
            builder.OpenElement(146, "input");
            builder.AddAttribute(147, "class", "form-check-input");
            builder.AddAttribute(148, "type", "checkbox");
            builder.AddAttribute(149, "id", "accIsPrimary");
            builder.AddAttribute(150, "checked", BindConverter.FormatValue(Account.IsPrimary));
            // Checkbox binding uses "checked" rather than "value", so the binder receives a bool.
            builder.AddAttribute(151, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => { Account.IsPrimary = value; }, Account.IsPrimary));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(152, "\r\n<label class=\"form-check-label fw-medium small text-main\" for=\"accIsPrimary\" style=\"color: var(--text-main);\">\r\n Основний рахунок (друкуватиметься в первинних документах)\r\n</label>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Runs whenever the parent supplies parameters, not only the first time. Whenever ApiToken
        /// is non-blank, the credential fields are refilled from it, replacing text typed since the
        /// last save.
        /// </summary>
        protected override void OnParametersSet()
        {
            if (!string.IsNullOrWhiteSpace(Account.ApiToken))
            {
                var decrypted = CryptoHelper.Decrypt(Account.ApiToken);
                // Stored PrivatBank credentials have the form "id:token"; for example "123:abc"
                // gives client id "123" and token "abc". A PrivatBank value without a colon
                // matches neither branch and leaves the fields untouched.
                if (Account.BankSyncType == BankSyncType.PrivatBank && decrypted.Contains(':'))
                {
                    var parts = decrypted.Split(':');
                    privatClientId = parts[0]; // Id
                    privatToken = parts.Length > 1 ? parts[1] : ""; // Token
                }
                else if (Account.BankSyncType == BankSyncType.Monobank)
                {
                    plainApiToken = decrypted; // X-Token
                }
            }
            else if (!IsEditing)
            {
                plainApiToken = "";
                privatClientId = "";
                privatToken = "";
            }
        }

        /// <summary>
        /// Injected services: toasts for user feedback, the bank sync service used to list Monobank
        /// accounts, and the bank service used to resolve a bank from an IBAN.
        /// </summary>
        [Inject] private ToastService Toast { get; set; } = null!;
        [Inject] private ElbeDor.Services.BankSync.BankSyncService SyncService { get; set; } = null!;
        [Inject] private ElbeDor.Services.BankService BankService { get; set; } = null!;

        // Ручне введення IBAN із миттєвим підхопленням банку по МФО
        private async Task OnIbanInput(ChangeEventArgs e)
        {
            // Whitespace is stripped and the text upper-cased, so a pasted "ua21 3052 99..."
            // becomes "UA21305299...". The result is then cut to 29 characters, the exact length
            // HandleSave requires.
            var val = e.Value?.ToString() ?? "";
            val = Regex.Replace(val, @"\s+", "").ToUpper();
            if (val.Length > 29) val = val.Substring(0, 29);

            Account.Iban = val;

            // A lookup is attempted only once the "UA" prefix and at least ten characters are
            // present. Every later keystroke repeats the lookup. A null result leaves the existing
            // bank name and MFO unchanged.
            if (val.StartsWith("UA") && val.Length >= 10)
            {
                var bank = await BankService.FindBankByIbanAsync(val);
                if (bank != null)
                {
                    Account.BankName = bank.Name;
                    Account.Mfo = bank.Mfo;
                }
            }
        }

        /// <summary>
        /// Callback from BankAutocomplete when the user picks a bank. It copies the bank's name and
        /// MFO onto the account.
        /// </summary>
        private void OnBankSelected(BankDto b)
        {
            Account.BankName = b.Name;
            Account.Mfo = b.Mfo;
        }

        // Отримання рахунків із Monobank API
        private async Task FetchMono()
        {
            if (string.IsNullOrWhiteSpace(plainApiToken))
            {
                Toast.ShowError("Вставте ваш X-Token з сайту api.monobank.ua", "Помилка");
                return;
            }

            isFetchingMono = true;
            // Clearing first means a failed fetch leaves an empty list rather than accounts from a
            // previous token.
            monoAccounts.Clear();

            try
            {
                // Replaces the list object rather than filling it, so whatever collection the
                // service returns is what the picker lists.
                monoAccounts = await SyncService.FetchAccountsFromBankAsync(ElbeDor.Domain.Enums.BankSyncType.Monobank, plainApiToken);
                if (monoAccounts.Any())
                {
                    Toast.ShowSuccess($"Знайдено {monoAccounts.Count} карток/рахунків у Monobank!", "Успішно");
                }
                else
                {
                    Toast.ShowWarning("Рахунків за цим токеном не знайдено.", "Увага");
                }
            }
            catch (Exception ex) { Toast.ShowError(ex.Message, "Помилка"); }
            finally { isFetchingMono = false; }
        }

        // Підставка IBAN та таблицю банку з вибраної картки Monobank
        private void OnMonoSelected(ChangeEventArgs e)
        {
            // An empty or unknown id finds no account, and the method then changes nothing.
            var selectedId = e.Value?.ToString();
            var acc = monoAccounts.FirstOrDefault(a => a.Id == selectedId);
            if (acc != null)
            {
                Account.ExternalAccountId = acc.Id;
                Account.Iban = acc.Iban;
                Account.Currency = acc.Currency;
                // Bank name and MFO are reset first so values from an earlier choice do not
                // survive when the new IBAN cannot be resolved.
                Account.BankName = "";
                Account.Mfo = "";

                if (!string.IsNullOrWhiteSpace(acc.Iban) && acc.Iban.Length >= 10 && acc.Iban.StartsWith("UA"))
                {
                    // A Ukrainian IBAN holds the bank's MFO in the six characters after "UA" and
                    // the two check digits. For "UA213052990000026001234567890" this gives
                    // "305299". If no bank in AllBanks has that MFO, the MFO is kept and the bank
                    // name stays empty.
                    Account.Mfo = acc.Iban.Substring(4, 6);
                    var bankRef = AllBanks.FirstOrDefault(b => b.Mfo == Account.Mfo);
                    if (bankRef != null) Account.BankName = bankRef.Name;
                }
            }
        }

        /// <summary>
        /// Resets only the fetched Monobank list. Typed credentials and Account.ApiToken are kept.
        /// </summary>
        private void ClearApiState()
        {
            monoAccounts.Clear();
        }

        /// <summary>
        /// Checks the IBAN, then rewrites ApiToken and ExternalAccountId to match the sync type
        /// before handing Account to the parent. Any failed check shows a toast and returns without
        /// calling OnSave.
        /// </summary>
        private async Task HandleSave()
        {
            // Only length is checked, so any 29-character value passes, including an unnormalized
            // IBAN filled in from Monobank.
            if (string.IsNullOrWhiteSpace(Account.Iban) || Account.Iban.Length != 29)
            {
                Toast.ShowError("Вкажіть коректний номер рахунку IBAN (29 символів).", "Помилка");
                return;
            }

            // Обробка API-інтеграції залежно від обраного банку
            if (Account.BankSyncType == ElbeDor.Domain.Enums.BankSyncType.Monobank)
            {
                // Збираємо та зберігаємо тільки введений токен Monobank
                if (!string.IsNullOrWhiteSpace(plainApiToken))
                {
                    // The existing ApiToken is kept when no token is typed. ExternalAccountId
                    // keeps whatever OnMonoSelected last set.
                    Account.ApiToken = CryptoHelper.Encrypt(plainApiToken.Trim());
                }
            }
            else if (Account.BankSyncType == ElbeDor.Domain.Enums.BankSyncType.PrivatBank)
            {
                if (string.IsNullOrWhiteSpace(privatClientId) || string.IsNullOrWhiteSpace(privatToken))
                {
                    Toast.ShowError("Для ПриватБанку обов'язково вкажіть id_client та token Автоклієнта.", "Помилка");
                    return;
                }
                // Both parts are trimmed and joined with a colon, the layout OnParametersSet
                // splits when the account is loaded again.
                var combo = $"{privatClientId.Trim()}:{privatToken.Trim()}";
                Account.ApiToken = CryptoHelper.Encrypt(combo);
                // PrivatBank accounts are matched by IBAN, so the IBAN doubles as the external id.
                Account.ExternalAccountId = Account.Iban;
            }
            else
            {
                // With sync disabled, both stored credentials and the external id are cleared, so
                // a save drops any earlier API link.
                Account.ApiToken = null;
                Account.ExternalAccountId = null;
            }

            // The form only reports the edited account. Persisting it and closing the form are
            // left to the parent's OnSave handler.
            await OnSave.InvokeAsync(Account);
        }
    }
}
