/*
 * Renders a profile and security settings tab. It shows the user's email and role as read-only
 * fields, lets them edit their name (and the organization name if they are the Owner), change
 * their password, and, as Owner, start deleting the account and organization. OnInitializedAsync
 * loads the profile once through LoadDataAsync; if that throws, values cached on the auth and
 * tenant services are used instead, and the isLoading flag shows only a spinner until loading
 * ends. Each of the three actions has its own busy flag. The flag disables that form's controls
 * and swaps its button label while the async handler runs, and it is cleared in a finally block,
 * so a failed call never leaves the form locked. The delete modal is driven by showDeleteModal and
 * deleteConfirmText and is emitted after the main container, whatever the loading state or role.
 */
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;
using System;
using System.Threading.Tasks;

namespace ElbeDor.Components.Features.Settings
{
    /// <summary>
    /// The UI is built in code through BuildRenderTree rather than markup. The private fields below
    /// are the component's state, and Blazor re-renders after each event handler or lifecycle
    /// method completes.
    /// </summary>
    public class ProfileSettingsTab : ComponentBase
    {
        /// <summary>
        /// Starts true so the render that happens while OnInitializedAsync is still awaiting shows
        /// the loading placeholder instead of empty inputs.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// Bound per keystroke in the modal; it must equal "ВИДАЛИТИ" exactly before deletion can
        /// be confirmed.
        /// </summary>
        private string deleteConfirmText = "";
        private string email = "";
        private string fullName = "";
        private string companyName = "";

        /// <summary>
        /// Password inputs are two-way bound. ChangePasswordAsync blanks them only after a
        /// successful change, so after a failure the user can correct them without retyping.
        /// </summary>
        private string currentPassword = "";
        private string newPassword = "";
        private string confirmPassword = "";

        /// <summary>
        /// Busy flags, one per action. Each is set just before its service call and reset in that
        /// handler's finally block.
        /// </summary>
        private bool isSavingProfile = false;
        private bool isChangingPassword = false;
        /// <summary>
        /// Opens the confirmation modal. It is set by the Owner-only delete button and cleared by
        /// the modal's close, the cancel button, or the end of ConfirmDeleteAccount.
        /// </summary>
        private bool showDeleteModal = false;
        private bool isDeleting = false;

        [Inject] private NavigationManager NavManager { get; set; } = default!;
        [Inject] private ToastService Toast { get; set; } = default!;
        /// <summary>
        /// Used only in LoadDataAsync's fallback path, to supply the company name when the profile
        /// request fails.
        /// </summary>
        [Inject] private TenantProvider TenantProv { get; set; } = default!;
        /// <summary>
        /// Supplies the role that gates the Owner-only controls on every render, plus the profile,
        /// update, password and delete operations.
        /// </summary>
        [Inject] private AuthService Auth { get; set; } = default!;

        protected override async Task OnInitializedAsync()
        {
            // Render is not held back: Blazor renders once at the first incomplete await inside
            // LoadDataAsync, and again when this task completes.
            await LoadDataAsync();
        }

        /// <summary>
        /// Every builder call carries a fixed sequence number, which Blazor's diff uses to match
        /// frames between renders. Each position needs its own constant number, and every
        /// OpenElement or OpenComponent must be matched by a Close in nesting order.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "d-flex flex-column gap-3 w-100 mx-auto");
            __builder.AddAttribute(2, "style", "max-width: 840px; min-height: 0;");
            __builder.AddMarkupContent(3, "<div class=\"page-top-bar pb-2 border-bottom flex-shrink-0\" style=\"border-color: var(--card-border) !important;\"><div class=\"page-title-group\"><div class=\"page-icon-box\" style=\"background-color: var(--primary-subtle); color: var(--primary-accent, #4285f4);\"><i class=\"bi bi-person-circle fs-4\"></i></div>\r\n            <div><h5 class=\"page-title fs-6 mb-0 text-main\">Мій профіль та безпека</h5>\r\n                <p class=\"page-subtitle mb-0\" style=\"color: var(--text-secondary);\">Керування обліковими записами, назвою організації та зміна пароля</p></div></div></div>");
            // While loading, only the header above is shown. All three cards and their bound
            // inputs stay out of the tree until isLoading is false.
            if (isLoading)
            {
                __builder.AddMarkupContent(4, "<div class=\"page-state-container p-5 border rounded-3\" style=\"background-color: var(--control-bg); border-color: var(--card-border) !important;\"><div class=\"spinner-border text-primary mb-3\" style=\"width: 2.2rem; height: 2.2rem;\" role=\"status\"></div>\r\n            <span class=\"fw-bold small\" style=\"color: var(--text-secondary);\">Завантаження даних профілю...</span></div>");
            }
            else
            {
                __builder.OpenElement(5, "div");
                __builder.AddAttribute(6, "class", "card p-4 border rounded-3 shadow-sm");
                __builder.AddAttribute(7, "style", "background-color: var(--card-bg); border-color: var(--card-border) !important;");
                __builder.AddMarkupContent(8, "<div class=\"d-flex align-items-center gap-2 mb-4 pb-2 border-bottom\" style=\"border-color: var(--card-border) !important;\"><i class=\"bi bi-person-lines-fill text-primary fs-5\"></i>\r\n                <h6 class=\"fw-semibold mb-0\" style=\"color: var(--text-main); font-size: 0.95rem;\">Особисті дані та організація</h6></div>\r\n\r\n            ");
                __builder.OpenElement(9, "form");
                // The profile form's submit runs SaveProfileAsync. Browser checks such as required
                // on the name field can block submission before the handler runs.
                __builder.AddAttribute(10, "onsubmit", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.EventArgs>(this, SaveProfileAsync));
                __builder.OpenElement(11, "div");
                __builder.AddAttribute(12, "class", "row g-3");
                __builder.OpenElement(13, "div");
                __builder.AddAttribute(14, "class", "col-md-6");
                __builder.AddMarkupContent(15, "<label class=\"form-label small fw-semibold mb-1\" style=\"color: var(--text-secondary);\">Електронна пошта (Email):</label>\r\n                        ");
                __builder.OpenElement(16, "input");
                __builder.AddAttribute(17, "type", "text");
                __builder.AddAttribute(18, "class", "form-control font-monospace");
                // The email is written as a plain value with no change binder and the field is
                // disabled, so the user cannot change it here.
                __builder.AddAttribute(19, "value", email);
                __builder.AddAttribute(20, "disabled", true);
                __builder.CloseElement();
                __builder.AddMarkupContent(21, "\r\n                        ");
                __builder.AddMarkupContent(22, "<small style=\"color: var(--text-muted); font-size: 0.74rem;\">Email є унікальним системним логіном і не змінюється.</small>");
                __builder.CloseElement();
                __builder.AddMarkupContent(23, "\r\n\r\n                    ");
                __builder.OpenElement(24, "div");
                __builder.AddAttribute(25, "class", "col-md-6");
                __builder.AddMarkupContent(26, "<label class=\"form-label small fw-semibold mb-1\" style=\"color: var(--text-secondary);\">Роль у системі:</label>\r\n                        ");
                __builder.OpenElement(27, "input");
                __builder.AddAttribute(28, "type", "text");
                __builder.AddAttribute(29, "class", "form-control fw-semibold");
                // The role is read from Auth on each render and turned into display text; nothing
                // on this tab can edit it.
                __builder.AddAttribute(30, "value", ElbeDor.Helpers.EnumDisplayExtensions.ToDisplayName(Auth.UserRole));
                __builder.AddAttribute(31, "disabled", true);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(32, "\r\n\r\n                    ");
                __builder.OpenElement(33, "div");
                __builder.AddAttribute(34, "class", "col-md-6");
                __builder.AddMarkupContent(35, "<label class=\"form-label small fw-semibold mb-1\" style=\"color: var(--text-secondary);\">Ваше ім'я / ПІБ <span class=\"text-danger\">*</span></label>\r\n                        ");
                __builder.OpenElement(36, "input");
                __builder.AddAttribute(37, "type", "text");
                __builder.AddAttribute(38, "class", "form-control fw-medium");
                __builder.AddAttribute(39, "required", true);
                __builder.AddAttribute(40, "disabled", isSavingProfile);
                // Two-way binding: the value is formatted for the input, and the onchange binder
                // writes back to fullName when the browser commits the change, not on every
                // keystroke. SetUpdatesAttributeName marks "value" as an attribute the browser
                // itself changes, so diffing treats it correctly.
                __builder.AddAttribute(41, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(fullName));
                __builder.AddAttribute(42, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => fullName = __value, fullName));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(43, "\r\n\r\n                    ");
                __builder.OpenElement(44, "div");
                __builder.AddAttribute(45, "class", "col-md-6");
                __builder.OpenElement(46, "label");
                __builder.AddAttribute(47, "class", "form-label small fw-semibold mb-1");
                __builder.AddAttribute(48, "style", "color: var(--text-secondary);");
                __builder.AddMarkupContent(49, "\r\n                            Назва організації / бізнесу\r\n");
                // Non-owners see a hint next to the label explaining why the company field below
                // is locked.
                if (Auth.UserRole != ElbeDor.Domain.Enums.UserRole.Owner)
                {
                    __builder.AddMarkupContent(50, "<span class=\"small fw-normal ms-1\" style=\"color: var(--text-muted);\">(тільки для Власника)</span>");
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(51, "\r\n                        ");
                __builder.OpenElement(52, "input");
                __builder.AddAttribute(53, "type", "text");
                __builder.AddAttribute(54, "class", "form-control fw-medium");
                // The company field is editable only by the Owner and only when no save is
                // running. Non-owners still send companyName on save, but it is just the loaded
                // value, which they cannot edit.
                __builder.AddAttribute(55, "disabled", Auth.UserRole != ElbeDor.Domain.Enums.UserRole.Owner || isSavingProfile);
                __builder.AddAttribute(56, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(companyName));
                __builder.AddAttribute(57, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => companyName = __value, companyName));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(58, "\r\n\r\n                    ");
                __builder.OpenElement(59, "div");
                __builder.AddAttribute(60, "class", "col-12 text-end pt-3");
                __builder.OpenElement(61, "button");
                __builder.AddAttribute(62, "type", "submit");
                __builder.AddAttribute(63, "class", "btn btn-primary d-inline-flex align-items-center gap-2 px-4 py-2 shadow-sm");
                __builder.AddAttribute(64, "disabled", isSavingProfile);
                // The save button shows a spinner and "saving" text while isSavingProfile is true;
                // otherwise it shows the check icon and normal label.
                if (isSavingProfile)
                {
                    __builder.AddMarkupContent(65, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span>\r\n                                ");
                    __builder.AddMarkupContent(66, "<span>Збереження...</span>");
                }
                else
                {
                    __builder.AddMarkupContent(67, "<i class=\"bi bi-check2 fs-6\"></i>\r\n                                ");
                    __builder.AddMarkupContent(68, "<span>Зберегти зміни</span>");
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(69, "div");
                __builder.AddAttribute(70, "class", "card p-4 border rounded-3 shadow-sm");
                __builder.AddAttribute(71, "style", "background-color: var(--card-bg); border-color: var(--card-border) !important;");
                __builder.AddMarkupContent(72, "<div class=\"d-flex align-items-center gap-2 mb-4 pb-2 border-bottom\" style=\"border-color: var(--card-border) !important;\"><i class=\"bi bi-shield-lock-fill text-warning fs-5\"></i>\r\n                <h6 class=\"fw-semibold mb-0\" style=\"color: var(--text-main); font-size: 0.95rem;\">Зміна пароля доступу</h6></div>\r\n\r\n            ");
                __builder.OpenElement(73, "form");
                // The password form submits to ChangePasswordAsync. All three fields are locked by
                // isChangingPassword while the request runs.
                __builder.AddAttribute(74, "onsubmit", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.EventArgs>(this, ChangePasswordAsync));
                __builder.OpenElement(75, "div");
                __builder.AddAttribute(76, "class", "row g-3");
                __builder.OpenElement(77, "div");
                __builder.AddAttribute(78, "class", "col-md-4");
                __builder.AddMarkupContent(79, "<label class=\"form-label small fw-semibold mb-1\" style=\"color: var(--text-secondary);\">Поточний пароль <span class=\"text-danger\">*</span></label>\r\n                        ");
                __builder.OpenElement(80, "input");
                __builder.AddAttribute(81, "type", "password");
                __builder.AddAttribute(82, "class", "form-control font-monospace");
                __builder.AddAttribute(83, "placeholder", "••••••••");
                __builder.AddAttribute(84, "required", true);
                __builder.AddAttribute(85, "disabled", isChangingPassword);
                __builder.AddAttribute(86, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(currentPassword));
                __builder.AddAttribute(87, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => currentPassword = __value, currentPassword));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(88, "\r\n\r\n                    ");
                __builder.OpenElement(89, "div");
                __builder.AddAttribute(90, "class", "col-md-4");
                __builder.AddMarkupContent(91, "<label class=\"form-label small fw-semibold mb-1\" style=\"color: var(--text-secondary);\">Новий пароль <span class=\"text-danger\">*</span></label>\r\n                        ");
                __builder.OpenElement(92, "input");
                __builder.AddAttribute(93, "type", "password");
                __builder.AddAttribute(94, "class", "form-control font-monospace");
                __builder.AddAttribute(95, "placeholder", "••••••••");
                __builder.AddAttribute(96, "required", true);
                // The minlength of 6 matches the Length < 6 check in ChangePasswordAsync, so the
                // same limit applies even if browser validation is bypassed.
                __builder.AddAttribute(97, "minlength", "6");
                __builder.AddAttribute(98, "disabled", isChangingPassword);
                __builder.AddAttribute(99, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(newPassword));
                __builder.AddAttribute(100, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => newPassword = __value, newPassword));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(101, "\r\n\r\n                    ");
                __builder.OpenElement(102, "div");
                __builder.AddAttribute(103, "class", "col-md-4");
                __builder.AddMarkupContent(104, "<label class=\"form-label small fw-semibold mb-1\" style=\"color: var(--text-secondary);\">Підтвердження пароля <span class=\"text-danger\">*</span></label>\r\n                        ");
                __builder.OpenElement(105, "input");
                __builder.AddAttribute(106, "type", "password");
                __builder.AddAttribute(107, "class", "form-control font-monospace");
                __builder.AddAttribute(108, "placeholder", "••••••••");
                __builder.AddAttribute(109, "required", true);
                __builder.AddAttribute(110, "minlength", "6");
                __builder.AddAttribute(111, "disabled", isChangingPassword);
                __builder.AddAttribute(112, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(confirmPassword));
                __builder.AddAttribute(113, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => confirmPassword = __value, confirmPassword));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(114, "\r\n\r\n                    ");
                __builder.OpenElement(115, "div");
                __builder.AddAttribute(116, "class", "col-12 text-end pt-3");
                __builder.OpenElement(117, "button");
                __builder.AddAttribute(118, "type", "submit");
                __builder.AddAttribute(119, "class", "btn btn-warning d-inline-flex align-items-center gap-2 px-4 py-2 text-dark fw-bold shadow-sm");
                __builder.AddAttribute(120, "disabled", isChangingPassword);
                if (isChangingPassword)
                {
                    __builder.AddMarkupContent(121, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span>\r\n                                ");
                    __builder.AddMarkupContent(122, "<span>Оновлення...</span>");
                }
                else
                {
                    __builder.AddMarkupContent(123, "<i class=\"bi bi-key-fill\"></i>\r\n                                ");
                    __builder.AddMarkupContent(124, "<span>Змінити пароль</span>");
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                // The danger zone card, and so the only way to open the delete modal, is emitted
                // only for the Owner role.
                if (Auth.UserRole == ElbeDor.Domain.Enums.UserRole.Owner)
                {
                    __builder.OpenElement(125, "div");
                    __builder.AddAttribute(126, "class", "card p-4 border rounded-3 shadow-sm mb-4");
                    __builder.AddAttribute(127, "style", "background-color: var(--card-bg); border-color: rgba(234, 67, 53, 0.35) !important;");
                    __builder.AddMarkupContent(128, "<div class=\"d-flex align-items-center gap-2 mb-3 pb-2 border-bottom\" style=\"border-color: var(--card-border) !important;\"><i class=\"bi bi-exclamation-triangle-fill text-danger fs-5\"></i>\r\n                    <h6 class=\"fw-semibold mb-0\" style=\"color: var(--danger, #ea4335); font-size: 0.95rem;\">Небезпечна зона</h6></div>\r\n                ");
                    __builder.AddMarkupContent(129, "<p class=\"text-secondary small mb-3\" style=\"line-height: 1.45;\">\r\n                    Після підтвердження видалення ваша організація та всі облікові дані будуть переведені в режим замороження на <strong>60 днів</strong>.\r\n                    Протягом цього часу ви зможете увійти як власник та відновити доступ у будь-який момент. Якщо протягом 60 днів доступ не буде відновлено, базу даних буде назавжди стерто з сервера.\r\n                </p>\r\n                ");
                    __builder.OpenElement(130, "div");
                    __builder.OpenElement(131, "button");
                    __builder.AddAttribute(132, "type", "button");
                    __builder.AddAttribute(133, "class", "btn btn-outline-danger btn-sm px-3.5 py-2 d-inline-flex align-items-center gap-2 fw-semibold");
                    // The click only flips the flag; the re-render that follows the callback
                    // passes IsOpen = true to the modal.
                    __builder.AddAttribute(134, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => showDeleteModal = true));
                    __builder.AddMarkupContent(135, "<i class=\"bi bi-trash-fill\"></i>\r\n                        ");
                    __builder.AddMarkupContent(136, "<span>Видалити акаунт та організацію</span>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(137, "\r\n\r\n\r\n");
            // The modal is added at the root, outside the loading and role branches. Its
            // visibility depends solely on showDeleteModal.
            __builder.OpenComponent<ElbeDor.Components.Common.AppModal>(138);
            __builder.AddAttribute(139, "IsOpen", showDeleteModal);
            __builder.AddAttribute(140, "Title", "Видалити акаунт та організацію?");
            __builder.AddAttribute(141, "Icon", "bi-exclamation-octagon-fill");
            __builder.AddAttribute(142, "IconColorClass", "text-danger");
            __builder.AddAttribute(143, "MaxWidth", "500px");
            // Closing the modal through its own control resets the flag. The callback is bound to
            // this component so it re-renders afterwards.
            __builder.AddAttribute(144, "OnClose", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => showDeleteModal = false));
            __builder.AddAttribute(145, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(146, "div");
                __builder2.AddAttribute(147, "class", "text-center py-2");
                __builder2.AddMarkupContent(148, "<p class=\"text-secondary small mb-3\" style=\"line-height: 1.45;\">\r\n                Організацію буде заблоковано на <strong>60 днів</strong>. Протягом цього терміну ви завжди зможете скасувати видалення при повторному вході. Для підтвердження введіть слово <strong class=\"text-danger font-monospace\">ВИДАЛИТИ</strong>:\r\n            </p>\r\n            ");
                __builder2.OpenElement(149, "input");
                __builder2.AddAttribute(150, "type", "text");
                __builder2.AddAttribute(151, "class", "form-control font-monospace text-center fw-bold text-danger mb-3");
                __builder2.AddAttribute(152, "style", "height: 42px; letter-spacing: 2px;");
                __builder2.AddAttribute(153, "placeholder", "ВИДАЛИТИ");
                __builder2.AddAttribute(154, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(deleteConfirmText));
                // Uses oninput rather than onchange so deleteConfirmText updates on each keystroke
                // and the confirm button enables as soon as the word is complete, without the
                // field losing focus.
                __builder2.AddAttribute(155, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => deleteConfirmText = __value, deleteConfirmText));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
            }));
            __builder.AddAttribute(156, "FooterContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(157, "button");
                __builder2.AddAttribute(158, "type", "button");
                __builder2.AddAttribute(159, "class", "btn btn-secondary px-3");
                __builder2.AddAttribute(160, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => showDeleteModal = false));
                // Cancel is locked during deletion, so the modal cannot be dismissed while the
                // request is in flight.
                __builder2.AddAttribute(161, "disabled", isDeleting);
                __builder2.AddMarkupContent(162, "\r\n            Скасувати\r\n        ");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(163, "\r\n        ");
                __builder2.OpenElement(164, "button");
                __builder2.AddAttribute(165, "type", "button");
                __builder2.AddAttribute(166, "class", "btn btn-danger px-3.5 d-flex align-items-center gap-2 fw-bold");
                // An ordinal, case-sensitive comparison. For example, "видалити" in lower case or
                // "ВИДАЛИТИ " with a trailing space keeps the button disabled. It is also disabled
                // while a delete is running.
                __builder2.AddAttribute(167, "disabled", deleteConfirmText != "ВИДАЛИТИ" || isDeleting);
                __builder2.AddAttribute(168, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ConfirmDeleteAccount));
                if (isDeleting)
                {
                    __builder2.AddMarkupContent(169, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span>\r\n                ");
                    __builder2.AddMarkupContent(170, "<span>Видалення...</span>");
                }
                else
                {
                    __builder2.AddMarkupContent(171, "<i class=\"bi bi-trash-fill\"></i>\r\n                ");
                    __builder2.AddMarkupContent(172, "<span>Підтвердити видалення</span>");
                }
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Fills the three profile fields and always ends loading. Any exception from the profile
        /// request is swallowed and replaced with fallback values, so the tab renders even when
        /// that request fails.
        /// </summary>
        private async Task LoadDataAsync()
        {
            try
            {
                // The profile's values are copied as returned; this branch adds no null handling.
                var profile = await Auth.GetProfileAsync();
                email = profile.Email;
                fullName = profile.FullName;
                companyName = profile.CompanyName;
            }
            catch
            {
                // Fallback path: the email and company name default to an empty string when the
                // cached values are null, while Auth.FullName is used as is.
                email = Auth.UserEmail ?? "";
                fullName = Auth.FullName;
                companyName = TenantProv.CompanyName ?? "";
            }
            finally
            {
                // Runs on both paths, so the spinner is always replaced by the cards once loading
                // finishes.
                isLoading = false;
            }
        }

        /// <summary>
        /// Rejects a blank or whitespace-only name, such as "   ", with a warning before any call
        /// and without setting the busy flag. Otherwise it sends fullName and companyName
        /// unchanged, without trimming.
        /// </summary>
        private async Task SaveProfileAsync()
        {
            if (string.IsNullOrWhiteSpace(fullName))
            {
                Toast.ShowWarning("Вкажіть ваше ім'я / ПІБ.", "Увага");
                return;
            }

            // Set before the await so the render at the first yield disables the inputs and shows
            // the spinner. This blocks a second submit while the first is pending.
            isSavingProfile = true;
            try
            {
                await Auth.UpdateProfileAsync(fullName, companyName);
                Toast.ShowSuccess("Дані профілю успішно оновлено!", "Успішно");
            }
            catch (Exception ex)
            {
                // On failure the entered values stay in the fields, and the exception message is
                // added to the error toast.
                Toast.ShowError("Помилка оновлення: " + ex.Message, "Помилка");
            }
            finally
            {
                isSavingProfile = false;
            }
        }

        /// <summary>
        /// Validates in order: current and new password both present, new password at least 6
        /// characters (counted as string length), then new password equals the confirmation. The
        /// first check that fails shows a warning and returns without calling the service. For
        /// example, new "abc12" fails at the length check, and new "abcdef" with confirmation
        /// "abcdeg" fails at the match check.
        /// </summary>
        private async Task ChangePasswordAsync()
        {
            if (string.IsNullOrWhiteSpace(currentPassword) || string.IsNullOrWhiteSpace(newPassword))
            {
                Toast.ShowWarning("Заповніть усі поля для зміни пароля.", "Увага");
                return;
            }

            if (newPassword.Length < 6)
            {
                Toast.ShowWarning("Новий пароль повинен містити щонайменше 6 символів.", "Увага");
                return;
            }

            // An empty confirmation is not checked separately; it fails here because it differs
            // from the non-empty new password.
            if (newPassword != confirmPassword)
            {
                Toast.ShowWarning("Новий пароль та підтвердження не збігаються.", "Увага");
                return;
            }

            // Set only after all checks pass, so a rejected form never shows the spinner.
            isChangingPassword = true;
            try
            {
                await Auth.ChangePasswordAsync(currentPassword, newPassword);
                Toast.ShowSuccess("Ваш пароль успішно змінено!", "Успішно");
                // The fields are cleared only after the service call succeeds, so their bound
                // inputs render empty on the next render.
                currentPassword = "";
                newPassword = "";
                confirmPassword = "";
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка зміни пароля: " + ex.Message, "Помилка");
            }
            finally
            {
                isChangingPassword = false;
            }
        }

        /// <summary>
        /// Checks the confirmation word again on its own, separate from the button's disabled
        /// state, so deletion starts only when the text matches exactly.
        /// </summary>
        private async Task ConfirmDeleteAccount()
        {
            if (deleteConfirmText != "ВИДАЛИТИ") return;

            isDeleting = true;
            try
            {
                // Only a successful return leads to the success toast and navigation. Any
                // exception goes to the error toast, and the user stays on the tab.
                await Auth.DeleteAccountAsync();
                Toast.ShowSuccess("Організацію переведено в режим видалення. У вас є 60 днів на відновлення.", "Успішно");
                // forceLoad true reloads the app at the root path through the browser, not through
                // client-side routing, so the app's in-memory state is dropped.
                NavManager.NavigateTo("/", true);
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка: " + ex.Message, "Помилка");
            }
            finally
            {
                // Runs after success and failure alike: the busy flag is cleared and the modal is
                // closed. On failure, deleteConfirmText keeps the typed word for the next time the
                // modal opens.
                isDeleting = false;
                showDeleteModal = false;
            }
        }
    }
}
