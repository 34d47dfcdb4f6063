/*
 * Renders a company's bank-account tab, showing either an add/edit form or a header with a table
 * of accounts, followed by a delete-confirmation modal. It changes the BankAccountsList it
 * receives in place, so a caller holding the same list sees every add, edit, removal and
 * primary-flag change. Edits go to a copy held in currentAcc and handed to CompanyBankAccountForm,
 * and only OnAccountSaved writes that copy back into the list. The fields isFormVisible,
 * editingIndex and accountToDelete decide what is shown, and each handler created through
 * EventCallback.Factory re-renders the component after changing them. The save, set-primary and
 * delete handlers each adjust IsPrimary flags so that one account stays marked primary where the
 * list allows it.
 */
using ElbeDor.Components.Common;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDor.Components.Features.Companies
{
    public class CompanyBankTab : ComponentBase
    {
        /// <summary>
        /// Supplied by the parent and changed directly by the handlers below: items are added,
        /// removed and edited on this list object itself.
        /// </summary>
        [Parameter]
        public List<BankAccount> BankAccountsList { get; set; } = new List<BankAccount>();

        /// <summary>
        /// Not read by this component; it is only passed through to the form.
        /// </summary>
        [Parameter]
        public List<BankDto> AllBanks { get; set; } = new List<BankDto>();

        /// <summary>
        /// When true the form replaces both the header and the table, but the delete modal is still
        /// emitted after them.
        /// </summary>
        private bool isFormVisible;
        /// <summary>
        /// Position in BankAccountsList of the account being edited, or null in add mode; the
        /// form's IsEditing flag is derived from HasValue.
        /// </summary>
        private int? editingIndex = null;

        /// <summary>
        /// Working copy bound to the form. For edits it is a field-by-field copy, so cancelling
        /// leaves the list item as it was.
        /// </summary>
        private BankAccount currentAcc = new BankAccount();
        /// <summary>
        /// Holds the row object itself rather than an index; the modal is open exactly while this
        /// is non-null.
        /// </summary>
        private BankAccount? accountToDelete = null;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-column h-100");

            if (isFormVisible)
            {
                RenderForm(builder);
            }
            else
            {
                RenderHeader(builder);

                // A null or empty list shows the static empty-state card instead of a table with
                // no rows.
                if (BankAccountsList == null || !BankAccountsList.Any())
                {
                    builder.AddMarkupContent(17, "<div class=\"card p-5 text-center d-flex flex-column align-items-center justify-content-center\"><i class=\"bi bi-credit-card-2-front empty-state-icon mb-3\"></i>\r\n                <h5 class=\"fw-semibold mb-1\" style=\"color: var(--text-main);\">Немає банківських рахунків</h5>\r\n                <p class=\"page-subtitle mb-0\">Додайте перший рахунок за допомогою кнопки вище.</p></div>");
                }
                else
                {
                    RenderTable(builder);
                }
            }

            builder.CloseElement();
            // The outer div is closed first, so the modal below renders as its sibling and is
            // unaffected by the form/table switch.
            builder.AddMarkupContent(79, "\r\n\r\n");

            // Emitted on every render; whether it is visible depends only on the IsOpen parameter
            // computed from accountToDelete.
            RenderDeleteModal(builder);
        }

        private void RenderForm(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CompanyBankAccountForm>(2);
            // The form receives currentAcc by reference, and the callback below delivers the
            // result to OnAccountSaved.
            builder.AddComponentParameter(3, "Account", currentAcc);
            builder.AddComponentParameter(4, "AllBanks", AllBanks);
            builder.AddComponentParameter(5, "IsEditing", editingIndex.HasValue);
            builder.AddComponentParameter(6, "OnSave", EventCallback.Factory.Create<BankAccount>(this, OnAccountSaved));
            builder.AddComponentParameter(7, "OnCancel", EventCallback.Factory.Create(this, HideForm));
            builder.CloseComponent();
        }

        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "d-flex justify-content-between align-items-center mb-3");
            builder.AddMarkupContent(10, "<div><h6 class=\"fw-semibold mb-0\" style=\"color: var(--text-main); font-size: 1rem;\">Банківські рахунки підприємства</h6>\r\n                <div class=\"page-subtitle\">Управління розрахунковими рахунками та API-синхронізацією</div></div>\r\n            ");

            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "btn btn-sm btn-primary d-flex align-items-center gap-2 px-3");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddForm));
            builder.AddMarkupContent(15, "<i class=\"bi bi-plus-lg\"></i>\r\n                ");
            builder.AddMarkupContent(16, "<span>Додати рахунок</span>");
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "page-table-card");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "table-scroll-area");
            builder.OpenElement(22, "table");
            builder.AddAttribute(23, "class", "custom-table");
            builder.AddMarkupContent(24, "<thead><tr><th>IBAN / Банк</th>\r\n                                <th style=\"width: 110px;\">Валюта</th>\r\n                                <th style=\"width: 190px;\">Синхронізація</th>\r\n                                <th style=\"width: 150px;\" class=\"text-center\">Статус</th>\r\n                                <th style=\"width: 90px;\" class=\"text-end pe-3\">Дії</th></tr></thead>\r\n                        ");
            builder.OpenElement(25, "tbody");

            // Rows are rendered by position so that the edit and set-primary handlers can refer to
            // an account by its index.
            for (int i = 0; i < BankAccountsList.Count; i++)
            {
                RenderRow(builder, i, BankAccountsList[i]);
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderRow(RenderTreeBuilder builder, int idx, BankAccount acc)
        {
            builder.OpenElement(26, "tr");

            // IBAN and bank
            builder.OpenElement(27, "td");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "tax-id-code fs-6");
            builder.AddContent(30, acc.Iban);
            builder.CloseElement();
            builder.AddMarkupContent(31, "\r\n                                        ");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "text-secondary small mt-1");
            // A null or empty BankName is replaced by placeholder text rather than leaving the
            // line blank.
            builder.AddContent(34, string.IsNullOrEmpty(acc.BankName) ? "Банк не вказано" : acc.BankName);
            // The MFO suffix is added only when a value exists, so an empty Mfo leaves no empty
            // brackets.
            if (!string.IsNullOrEmpty(acc.Mfo))
            {
                builder.OpenElement(35, "span");
                builder.AddAttribute(36, "class", "text-muted ms-1");
                builder.AddMarkupContent(37, "(МФО: ");
                builder.AddContent(38, acc.Mfo);
                builder.AddContent(39, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\r\n                                    ");

            // Currency
            builder.OpenElement(41, "td");
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", "badge-custom-pill font-monospace");
            builder.AddContent(44, acc.Currency);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(45, "\r\n                                    ");

            // Sync type
            builder.OpenElement(46, "td");
            // Monobank and PrivatBank get branded badges; every other value, including None, falls
            // through to the manual/file label.
            switch (acc.BankSyncType)
            {
                case BankSyncType.Monobank:
                    builder.AddMarkupContent(47, "<span class=\"badge-custom-pill d-inline-flex align-items-center gap-1\" style=\"background: rgba(0, 0, 0, 0.4); color: #ffffff; border: 1px solid var(--card-border);\"><i class=\"bi bi-lightning-charge-fill text-warning\"></i>\r\n                                                <span>Monobank</span></span>");
                    break;
                case BankSyncType.PrivatBank:
                    builder.AddMarkupContent(48, "<span class=\"badge-custom-vat vat-yes d-inline-flex align-items-center gap-1\"><i class=\"bi bi-lightning-charge-fill text-success\"></i>\r\n                                                <span>ПриватБанк</span></span>");
                    break;
                default:
                    builder.AddMarkupContent(49, "<span class=\"text-muted small\">Ручна / Файли</span>");
                    break;
            }
            builder.CloseElement();
            builder.AddMarkupContent(50, "\r\n                                    ");

            // Primary status
            builder.OpenElement(51, "td");
            builder.AddAttribute(52, "class", "text-center");
            // A primary account shows a static badge, while every other row gets a button that
            // makes it primary.
            if (acc.IsPrimary)
            {
                builder.AddMarkupContent(53, "<span class=\"badge-custom-vat vat-yes\"><i class=\"bi bi-check-circle-fill me-1\"></i> Основний\r\n                                            </span>");
            }
            else
            {
                builder.OpenElement(54, "button");
                builder.AddAttribute(55, "type", "button");
                builder.AddAttribute(56, "class", "btn-make-primary");
                // The lambda captures this row's idx, so clicking the button on the third row
                // calls SetAsPrimary(2).
                builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetAsPrimary(idx)));
                builder.AddAttribute(58, "title", "Зробити основним банківським рахунком");
                builder.AddMarkupContent(59, "<i class=\"bi bi-star\"></i>\r\n                                                ");
                builder.AddMarkupContent(60, "<span>Зробити осн.</span>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(61, "\r\n                                    ");

            // Actions
            builder.OpenElement(62, "td");
            builder.AddAttribute(63, "class", "text-end pe-3");
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "actions-group");

            builder.OpenElement(66, "button");
            builder.AddAttribute(67, "type", "button");
            builder.AddAttribute(68, "class", "btn-action edit");
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAccount(idx)));
            builder.AddAttribute(70, "title", "Редагувати");
            builder.AddMarkupContent(71, "<i class=\"bi bi-pencil-square\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(72, "\r\n                                            ");

            builder.OpenElement(73, "button");
            builder.AddAttribute(74, "type", "button");
            builder.AddAttribute(75, "class", "btn-action delete");
            // Captures the account object rather than its index; setting it opens the modal on the
            // re-render that follows the callback.
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { accountToDelete = acc; }));
            builder.AddAttribute(77, "title", "Видалити");
            builder.AddMarkupContent(78, "<i class=\"bi bi-trash\"></i>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderDeleteModal(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AppModal>(80);
            builder.AddComponentParameter(81, "IsOpen", accountToDelete != null);
            builder.AddComponentParameter(82, "Title", "Видалення рахунку");
            builder.AddComponentParameter(83, "Icon", "bi-exclamation-triangle-fill");
            builder.AddComponentParameter(84, "IconColorClass", "text-danger");
            builder.AddComponentParameter(85, "MaxWidth", "420px");
            // Closing the modal by its own controls clears the pending account, which has the same
            // effect as the Cancel button in the footer.
            builder.AddComponentParameter(86, "OnClose", EventCallback.Factory.Create(this, () => { accountToDelete = null; }));
            // Method groups are cast to RenderFragment so the modal's body and footer call back
            // into this component's builders.
            builder.AddAttribute(87, "ChildContent", (RenderFragment)RenderDeleteBody);
            builder.AddAttribute(97, "FooterContent", (RenderFragment)RenderDeleteFooter);
            builder.CloseComponent();
        }

        private void RenderDeleteBody(RenderTreeBuilder builder)
        {
            // Nothing is written while no account is pending, so the fragment is empty if the
            // modal calls it while closed.
            if (accountToDelete == null) return;

            builder.AddMarkupContent(88, "<p class=\"small text-secondary mb-2\">Ви дійсно хочете видалити цей банківський рахунок?</p>\r\n            ");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "tax-id-code text-danger small text-break p-2 rounded mb-2");
            builder.AddAttribute(91, "style", "background-color: var(--danger-subtle);");
            builder.AddContent(92, accountToDelete.Iban);
            builder.CloseElement();
            builder.AddMarkupContent(93, "\r\n            ");
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "text-muted small");
            builder.AddContent(96, accountToDelete.BankName);
            builder.CloseElement();
        }

        private void RenderDeleteFooter(RenderTreeBuilder builder)
        {
            builder.OpenElement(98, "button");
            builder.AddAttribute(99, "type", "button");
            builder.AddAttribute(100, "class", "btn btn-sm btn-secondary px-3");
            builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { accountToDelete = null; }));
            builder.AddMarkupContent(102, "\r\n            Скасувати\r\n        ");
            builder.CloseElement();
            builder.AddMarkupContent(103, "\r\n        ");
            builder.OpenElement(104, "button");
            builder.AddAttribute(105, "type", "button");
            builder.AddAttribute(106, "class", "btn btn-sm btn-danger px-3 d-flex align-items-center gap-1");
            // Only this button performs the removal; Cancel and OnClose just clear
            // accountToDelete.
            builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            builder.AddMarkupContent(108, "<i class=\"bi bi-trash\"></i>\r\n            ");
            builder.AddMarkupContent(109, "<span>Видалити</span>");
            builder.CloseElement();
        }

        private void ShowAddForm()
        {
            // A null editingIndex later sends OnAccountSaved down the add path.
            editingIndex = null;
            // IsPrimary starts true only when the list is empty, so the first account is offered
            // as primary by default.
            currentAcc = new BankAccount
            {
                Currency = "UAH",
                BankSyncType = BankSyncType.None,
                BankName = "",
                Mfo = "",
                IsPrimary = !BankAccountsList.Any()
            };
            isFormVisible = true;
        }

        private void EditAccount(int index)
        {
            // An out-of-range index returns early, leaving the form hidden and the state
            // unchanged.
            if (index < 0 || index >= BankAccountsList.Count) return;
            editingIndex = index;
            var existing = BankAccountsList[index];
            
            // Copies each field into a new object so that edits in the form do not reach the list
            // item before saving.
            currentAcc = new BankAccount
            {
                Id = existing.Id,
                CompanyId = existing.CompanyId,
                Iban = existing.Iban,
                BankName = existing.BankName ?? "",
                Mfo = existing.Mfo ?? "",
                Currency = existing.Currency ?? "UAH",
                IsPrimary = existing.IsPrimary,
                BankSyncType = existing.BankSyncType,
                ApiToken = existing.ApiToken,
                ExternalAccountId = existing.ExternalAccountId,
                LastSyncAt = existing.LastSyncAt
            };
            isFormVisible = true;
        }

        private void HideForm()
        {
            isFormVisible = false;
            // Clearing the index here means the next time the form opens it does not inherit edit
            // mode; currentAcc is left as is because both openers replace it.
            editingIndex = null;
        }

        private void OnAccountSaved(BankAccount saved)
        {
            // When the saved account is primary, every existing flag is cleared first so that it
            // ends up as the only primary account.
            if (saved.IsPrimary)
            {
                foreach (var acc in BankAccountsList)
                {
                    acc.IsPrimary = false;
                }
            }

            // The bounds check means a stale index falls through to the add path instead of
            // throwing.
            if (editingIndex.HasValue && editingIndex.Value >= 0 && editingIndex.Value < BankAccountsList.Count)
            {
                var target = BankAccountsList[editingIndex.Value];
                target.Iban = saved.Iban;
                target.BankName = saved.BankName ?? "";
                target.Mfo = saved.Mfo ?? "";
                target.Currency = saved.Currency ?? "UAH";
                // Saving without the primary flag does not demote an account that was already
                // primary: if target was primary and saved.IsPrimary is false, it stays true. If
                // saved.IsPrimary is true, the loop above has cleared all flags and only target is
                // set again.
                target.IsPrimary = saved.IsPrimary || target.IsPrimary;
                target.BankSyncType = saved.BankSyncType;
                target.ApiToken = saved.ApiToken;
                target.ExternalAccountId = saved.ExternalAccountId;
                target.LastSyncAt = saved.LastSyncAt;
            }
            else
            {
                // In add mode the object from the form is stored directly after null strings are
                // normalised to the same defaults used elsewhere.
                saved.BankName ??= "";
                saved.Mfo ??= "";
                saved.Currency ??= "UAH";
                BankAccountsList.Add(saved);
            }

            // A lone account is forced to be primary; for example, a first account saved with the
            // flag unchecked still becomes primary.
            if (BankAccountsList.Count == 1)
            {
                BankAccountsList[0].IsPrimary = true;
            }

            // Returns to the table view and resets edit mode once the list is updated.
            HideForm();
        }

        private void SetAsPrimary(int index)
        {
            // Sets every flag in one pass, so with three accounts and index 1 the flags become
            // false, true, false.
            for (int i = 0; i < BankAccountsList.Count; i++)
            {
                BankAccountsList[i].IsPrimary = (i == index);
            }
        }

        private void ConfirmDelete()
        {
            if (accountToDelete != null)
            {
                // The flag is read before removal, because the object is no longer in the list
                // afterwards.
                var wasPrimary = accountToDelete.IsPrimary;
                // Removal goes through List.Remove, which locates the item with its Equals method.
                BankAccountsList.Remove(accountToDelete);
                
                // If the primary account was deleted, the first remaining account is promoted;
                // deleting A from [A, B, C] when A is primary makes B primary.
                if (wasPrimary && BankAccountsList.Any())
                {
                    BankAccountsList[0].IsPrimary = true;
                }

                // Clearing the pending account closes the modal, and HideForm also resets any edit
                // state.
                accountToDelete = null;
                HideForm();
            }
        }
    }
}
