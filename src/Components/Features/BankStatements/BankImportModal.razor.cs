/*
 * Runs a three-step bank statement import dialog: the user uploads a file, maps its columns if
 * needed, then reviews the parsed operations before the selected ones go to the parent. The file
 * bytes are read into a raw table. The chosen or detected bank key then decides whether a known
 * parser runs or the user is sent to the mapping step. Both routes end in ProcessParsedStatement,
 * which fills previewItems and the suggested company and account details. Preview data passed in
 * by the parent skips straight to review. The review step and three quick-create child modals all
 * change the same previewItems, and every close path clears state through ResetState.
 */
using ElbeDor.Domain;
using ElbeDor.Helpers;
using ElbeDor.Services;
using ElbeDor.Services.BankParsers;
using ElbeDor.Services.BankSync.Dtos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElbeDor.Components.Features.BankStatements;

/// <summary>
/// The markup is built by hand in BuildRenderTree, and the current step decides which child
/// component fills the body.
/// </summary>
public class BankImportModal : ComponentBase
{
    // ========================================================================
    // СЕРВІСИ
    // ========================================================================
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private BankStatementService StatementService { get; set; } = default!;
    /// <summary>
    /// Handles format detection, parsing, mapping-profile storage and applying rules to preview
    /// items for this dialog.
    /// </summary>
    [Inject] private BankImportService ImportService { get; set; } = default!;
    [Inject] private CompanyService CompanyService { get; set; } = default!;

    // ========================================================================
    // ВХІДНІ ТА ВИХІДНІ ПАРАМЕТРИ
    // ========================================================================
    [Parameter] public bool IsOpen { get; set; }
    /// <summary>
    /// A value of zero or less skips loading accounts, and profiles saved in that state get a null
    /// company.
    /// </summary>
    [Parameter] public int CompanyId { get; set; }
    /// <summary>
    /// Passed to the review step and the rule modal, and searched by id in HandleRuleSaved to find
    /// the rule's category.
    /// </summary>
    [Parameter] public List<CashFlowCategory> Categories { get; set; } = new();
    /// <summary>
    /// Handed unchanged to the import service on every parse of the uploaded file.
    /// </summary>
    [Parameter] public List<BankTransaction> ExistingTransactions { get; set; } = new();
    /// <summary>
    /// When non-null the dialog is in API mode: the title changes, and review hides the mapping
    /// edit and file reset. A non-empty list opens review directly.
    /// </summary>
    [Parameter] public List<BankTransactionPreviewDto>? ApiPreviewData { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Receives only the items still marked selected, and the dialog closes itself after the
    /// callback completes.
    /// </summary>
    [Parameter] public EventCallback<List<BankTransactionPreviewDto>> OnImportConfirmed { get; set; }
    /// <summary>
    /// Raised after CreateCompanyOnTheFly has stored a company built from the statement's suggested
    /// details.
    /// </summary>
    [Parameter] public EventCallback OnCompanyCreated { get; set; }

    // ========================================================================
    // СТАН ЕКРАНІВ ТА ЗМІННІ
    // ========================================================================
    private enum ImportStep { Upload, Mapping, Review }
    /// <summary>
    /// BuildRenderTree reads this to pick the body component. OnFileSelected,
    /// ProcessParsedStatement, OnParametersSetAsync, ResetFile and the review step's mapping link
    /// change it.
    /// </summary>
    private ImportStep step = ImportStep.Upload;

    /// <summary>
    /// Set for the length of OnFileSelected. It blocks a second upload while one is running and
    /// disables both close buttons.
    /// </summary>
    private bool isLoading = false;
    /// <summary>
    /// True only while ConfirmImport waits on the parent. It blocks closing, a second confirm and
    /// company creation.
    /// </summary>
    private bool isSavingToDb = false;

    /// <summary>
    /// Holds "Auto", "Custom", a bank key, or "profile_" followed by a saved profile id.
    /// OnFileSelected decides how to parse from this value.
    /// </summary>
    private string selectedBankType = "Auto";
    private string detectedFormatTitle = "";
    private string uploadedFileName = "";
    /// <summary>
    /// Kept after reading so that each later mapping change re-parses the same file without another
    /// upload. Null makes ProcessParsedStatement return at once.
    /// </summary>
    private byte[]? uploadedBytes = null;
    
    /// <summary>
    /// The file's cells before any bank parsing. It feeds detection, auto-guessing and the mapping
    /// grid, and an empty one hides the mapping link in review.
    /// </summary>
    private RawTableMatrix rawMatrix = new();
    /// <summary>
    /// The column mapping passed into every parse, including parses with a built-in bank key.
    /// </summary>
    private BankStatementMappingProfile customProfile = new();
    
    private List<BankMappingProfile> savedProfiles = new();
    private List<BankAccount> companyAccounts = new();
    /// <summary>
    /// Zero means no target account. Loading picks a default only while it is still zero, so a
    /// user's choice survives reloads.
    /// </summary>
    private int selectedAccountId = 0;
    /// <summary>
    /// Id of the saved profile the mapping came from, or null for a guessed or hand-made mapping.
    /// </summary>
    private int? activeProfileId = null;
    
    /// <summary>
    /// Null means nothing has been parsed yet. OnParametersSetAsync also checks this so it copies
    /// API data only once.
    /// </summary>
    private List<BankTransactionPreviewDto>? previewItems = null;

    // ЗМІННІ АВТО-СТВОРЕННЯ КОМПАНІЇ З ВИПИСКИ
    private string suggestedTaxId = "";
    /// <summary>
    /// The suggested values are overwritten by each parse, and ResetFile does not clear them.
    /// </summary>
    private string suggestedName = "";
    private string suggestedIban = "";
    private string suggestedBankName = "";
    private string suggestedMfo = "";
    /// <summary>
    /// While true the import button stays disabled. Only a successful CreateCompanyOnTheFly or a
    /// reset clears it.
    /// </summary>
    private bool isNewCompany = false;
    /// <summary>
    /// Set when the statement's IBAN matches none of the company's accounts. Creating an account
    /// clears it.
    /// </summary>
    private bool isNewAccountDetected = false;

    // ЗМІННІ ШВИДКОГО СТВОРЕННЯ КП ТА ПРАВИЛ
    private bool showCpModal = false;
    /// <summary>
    /// The review item whose counterparty is being created. It fills the modal's initial fields and
    /// must be non-null for HandleCounterpartySaved to update anything.
    /// </summary>
    private BankTransactionPreviewDto? selectedCpItem = null;
    private bool showQuickRuleModal = false;
    /// <summary>
    /// The review item the rule was started from. It is passed to rule application and cleared
    /// after every save attempt.
    /// </summary>
    private BankTransactionPreviewDto? selectedRuleItem = null;

    // ЗМІННІ ШВИДКОГО СТВОРЕННЯ РАХУНКУ
    private bool showQuickAccountModal = false;

    // ========================================================================
    // РОЗМІТКА
    // ========================================================================
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the dialog is closed nothing is rendered, including the three quick modals below.
        if (!IsOpen) return;

        // The mapping grid needs a wider and taller dialog than the other steps.
        var isMappingStep = step == ImportStep.Mapping;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-modal-backdrop");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "app-modal-dialog");
        // For example, on the mapping step this yields max-width 95vw and height 92vh. On upload
        // or review it yields max-width 1140px and height 85vh.
        builder.AddAttribute(4, "style",
            $"max-width: {(isMappingStep ? "95vw" : "1140px")}; width: 95vw; height: {(isMappingStep ? "92vh" : "85vh")}; max-height: 92vh;");

        // Заголовок
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "app-modal-header flex-shrink-0");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "app-modal-title");
        // API mode decides the title before the step does, so API review never shows the upload or
        // mapping heading.
        if (ApiPreviewData != null)
        {
            builder.AddMarkupContent(9, "<div class=\"page-icon-box\" style=\"width: 36px; height: 36px; border-radius: 10px; background-color: var(--warning-subtle); color: var(--warning);\"><i class=\"bi bi-lightning-charge-fill fs-5\"></i></div>");
            builder.AddMarkupContent(10, "<span>Попередній перегляд виписки (API Банку)</span>");
        }
        else if (isMappingStep)
        {
            builder.AddMarkupContent(11, "<div class=\"page-icon-box\" style=\"width: 36px; height: 36px; border-radius: 10px; background-color: var(--primary-subtle); color: var(--primary-accent);\"><i class=\"bi bi-layout-three-columns fs-5\"></i></div>");
            builder.AddMarkupContent(12, "<span>Налаштування стовпчиків виписки (Мапінг даних)</span>");
        }
        else
        {
            builder.AddMarkupContent(13, "<div class=\"page-icon-box\" style=\"width: 36px; height: 36px; border-radius: 10px; background-color: var(--primary-subtle); color: var(--primary-accent);\"><i class=\"bi bi-file-earmark-arrow-up fs-5\"></i></div>");
            builder.AddMarkupContent(14, "<span>Завантаження банківської виписки</span>");
        }
        builder.CloseElement();

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "app-modal-close");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        // Closing runs ResetState, so it is disabled while a file is being read or the import is
        // saving.
        builder.AddAttribute(19, "disabled", isLoading || isSavingToDb);
        builder.AddAttribute(20, "title", "Закрити (Esc)");
        builder.AddMarkupContent(21, "<i class=\"bi bi-x-lg\"></i>");
        builder.CloseElement();

        builder.CloseElement();

        // Тіло
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "app-modal-body p-3 flex-grow-1 d-flex flex-column min-h-0 overflow-hidden");
        builder.AddAttribute(24, "style", "background-color: var(--app-bg); gap: 12px;");

        // Each branch uses its own fixed sequence numbers, so the renderer treats the three step
        // components as separate nodes.
        if (step == ImportStep.Upload)
        {
            builder.OpenComponent<BankImportUploadStep>(25);
            builder.AddComponentParameter(26, "SavedProfiles", savedProfiles);
            builder.AddComponentParameter(27, "IsLoading", isLoading);
            builder.AddComponentParameter(28, "OnFileSelected", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFileSelected));
            builder.AddComponentParameter(29, "SelectedBankType", selectedBankType);
            // Together with the previous parameter this forms a two-way binding, keeping the
            // chosen type here for OnFileSelected to read.
            builder.AddComponentParameter(30, "SelectedBankTypeChanged", EventCallback.Factory.Create<string>(this, value => { selectedBankType = value; }));
            builder.CloseComponent();
        }
        else if (step == ImportStep.Mapping)
        {
            builder.OpenComponent<BankImportMappingStep>(31);
            builder.AddComponentParameter(32, "Matrix", rawMatrix);
            // The mapping step gets the same customProfile object, so any property edits it makes
            // are what ApplyCustomMappingAndPreview checks and parses with.
            builder.AddComponentParameter(33, "Profile", customProfile);
            builder.AddComponentParameter(34, "SavedProfiles", savedProfiles);
            builder.AddComponentParameter(35, "ActiveProfileId", activeProfileId);
            builder.AddComponentParameter(36, "OnApplyMapping", EventCallback.Factory.Create(this, ApplyCustomMappingAndPreview));
            builder.AddComponentParameter(37, "OnResetFile", EventCallback.Factory.Create(this, ResetFile));
            builder.AddComponentParameter(38, "OnSaveProfile", EventCallback.Factory.Create<(string Name, int? ExistingId)>(this, HandleSaveProfile));
            builder.AddComponentParameter(39, "OnLoadProfile", EventCallback.Factory.Create<int>(this, HandleLoadProfile));
            builder.AddComponentParameter(40, "OnDeleteProfile", EventCallback.Factory.Create<int>(this, HandleDeleteProfile));
            builder.CloseComponent();
        }
        else if (step == ImportStep.Review)
        {
            builder.OpenComponent<BankImportReviewStep>(41);
            // An empty list stands in for null so the review step never receives null.
            builder.AddComponentParameter(42, "PreviewItems", previewItems ?? new List<BankTransactionPreviewDto>());
            builder.AddComponentParameter(43, "Categories", Categories);
            builder.AddComponentParameter(44, "Accounts", companyAccounts);
            builder.AddComponentParameter(45, "TargetBankAccountId", selectedAccountId);
            builder.AddComponentParameter(46, "TargetBankAccountIdChanged", EventCallback.Factory.Create<int>(this, HandleTargetAccountChanged));
            builder.AddComponentParameter(47, "OnOpenCreateAccountModal", EventCallback.Factory.Create(this, () => { showQuickAccountModal = true; }));
            builder.AddComponentParameter(48, "IsNewAccountDetected", isNewAccountDetected);
            builder.AddComponentParameter(49, "DetectedNewIban", suggestedIban);
            builder.AddComponentParameter(50, "DetectedNewBankName", suggestedBankName);
            builder.AddComponentParameter(51, "DetectedFormatTitle", detectedFormatTitle);
            builder.AddComponentParameter(52, "IsNewCompany", isNewCompany);
            builder.AddComponentParameter(53, "SuggestedName", suggestedName);
            builder.AddComponentParameter(54, "SuggestedTaxId", suggestedTaxId);
            builder.AddComponentParameter(55, "SuggestedBankName", suggestedBankName);
            // For example, a file import with at least one raw row shows the mapping link. API
            // mode or an empty matrix hides it.
            builder.AddComponentParameter(56, "CanEditMapping", ApiPreviewData == null && rawMatrix.Rows.Any());
            builder.AddComponentParameter(57, "ShowResetFile", ApiPreviewData == null && !isSavingToDb);
            builder.AddComponentParameter(58, "OnCreateCompany", EventCallback.Factory.Create(this, CreateCompanyOnTheFly));
            // Going back to mapping keeps rawMatrix, uploadedBytes and customProfile, so applying
            // again re-parses the same file.
            builder.AddComponentParameter(59, "OnOpenMapping", EventCallback.Factory.Create(this, () => { step = ImportStep.Mapping; }));
            builder.AddComponentParameter(60, "OnResetFile", EventCallback.Factory.Create(this, ResetFile));
            builder.AddComponentParameter(61, "OnOpenCreateCpModal", EventCallback.Factory.Create<BankTransactionPreviewDto>(this, OpenCreateCpModal));
            builder.AddComponentParameter(62, "OnOpenCreateRuleModal", EventCallback.Factory.Create<BankTransactionPreviewDto>(this, OpenCreateRuleModal));
            builder.CloseComponent();
        }

        builder.CloseElement();

        // Підвал
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "app-modal-footer flex-shrink-0");

        builder.OpenElement(65, "button");
        builder.AddAttribute(66, "type", "button");
        builder.AddAttribute(67, "class", "btn btn-secondary px-4");
        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(69, "disabled", isLoading || isSavingToDb);
        builder.AddContent(70, "Скасувати");
        builder.CloseElement();

        // The import button appears only in review and only once at least one operation was
        // parsed.
        if (step == ImportStep.Review && previewItems != null && previewItems.Any())
        {
            var selectedCount = previewItems.Count(i => i.IsSelected);

            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "type", "button");
            builder.AddAttribute(73, "class", "btn btn-primary px-3.5 d-inline-flex align-items-center gap-2");
            // For example, with 5 items of which 0 are selected the button is disabled. It is also
            // disabled while a detected company is unsaved or while saving runs.
            builder.AddAttribute(74, "disabled", selectedCount == 0 || isNewCompany || isSavingToDb);
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmImport));

            if (isSavingToDb)
            {
                builder.AddMarkupContent(76, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span>");
                builder.OpenElement(77, "span");
                builder.AddContent(78, $"Збереження {selectedCount} операцій...");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(79, "<i class=\"bi bi-check2-circle fs-6\"></i>");
                builder.AddMarkupContent(80, "<span>Імпортувати обрані</span>");
                builder.OpenElement(81, "span");
                builder.AddAttribute(82, "class", "badge-custom-pill font-monospace fw-bold");
                builder.AddAttribute(83, "style", "background: rgba(255, 255, 255, 0.22); color: #ffffff; font-size: 0.74rem; padding: 2px 7px !important;");
                builder.AddContent(84, selectedCount);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // These three closes end the footer, the dialog and the backdrop, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Швидке створення контрагента
        builder.OpenComponent<BankQuickCounterpartyModal>(85);
        builder.AddComponentParameter(86, "IsOpen", showCpModal);
        builder.AddComponentParameter(87, "InitialName", selectedCpItem?.CounterpartyName ?? "");
        builder.AddComponentParameter(88, "TaxId", selectedCpItem?.CounterpartyTaxId ?? "");
        builder.AddComponentParameter(89, "Iban", selectedCpItem?.CounterpartyIban ?? "");
        builder.AddComponentParameter(90, "OnClose", EventCallback.Factory.Create(this, () => { showCpModal = false; }));
        builder.AddComponentParameter(91, "OnCounterpartySaved", EventCallback.Factory.Create<Counterparty>(this, HandleCounterpartySaved));
        builder.CloseComponent();

        // Швидке створення правила
        builder.OpenComponent<BankQuickRuleModal>(92);
        builder.AddComponentParameter(93, "IsOpen", showQuickRuleModal);
        builder.AddComponentParameter(94, "FullPurpose", selectedRuleItem?.Purpose ?? "");
        builder.AddComponentParameter(95, "CounterpartyName", selectedRuleItem?.CounterpartyName ?? "");
        builder.AddComponentParameter(96, "CounterpartyTaxId", selectedRuleItem?.CounterpartyTaxId ?? "");
        builder.AddComponentParameter(97, "CounterpartyId", selectedRuleItem?.CounterpartyId);
        // Zero is sent when the item has no category yet.
        builder.AddComponentParameter(98, "InitialCategoryId", selectedRuleItem?.CashFlowCategoryId ?? 0);
        builder.AddComponentParameter(99, "Categories", Categories);
        builder.AddComponentParameter(100, "OnClose", EventCallback.Factory.Create(this, () => { showQuickRuleModal = false; }));
        builder.AddComponentParameter(101, "OnRuleSaved", EventCallback.Factory.Create<CategoryRule>(this, HandleRuleSaved));
        builder.CloseComponent();

        // Швидке створення рахунку
        builder.OpenComponent<BankQuickAccountModal>(102);
        builder.AddComponentParameter(103, "IsOpen", showQuickAccountModal);
        builder.AddComponentParameter(104, "CompanyId", CompanyId);
        // The account modal is prefilled from the last parsed statement's bank details.
        builder.AddComponentParameter(105, "InitialIban", suggestedIban);
        builder.AddComponentParameter(106, "InitialBankName", suggestedBankName);
        builder.AddComponentParameter(107, "InitialMfo", suggestedMfo);
        builder.AddComponentParameter(108, "OnClose", EventCallback.Factory.Create(this, () => { showQuickAccountModal = false; }));
        builder.AddComponentParameter(109, "OnAccountSaved", EventCallback.Factory.Create<BankAccount>(this, HandleAccountCreated));
        builder.CloseComponent();
    }

    // ========================================================================
    // ЖИТТЄВИЙ ЦИКЛ
    // ========================================================================
    protected override async Task OnParametersSetAsync()
    {
        // This runs on every parameter update, so profiles and accounts reload each time the
        // parent re-renders while the dialog is open.
        if (IsOpen)
        {
            await LoadProfilesAndAccountsAsync();
            
            // Якщо передані дані з API – одразу переходимо до огляду!
            if (ApiPreviewData != null && ApiPreviewData.Any() && previewItems == null)
            {
                // The parent's list is used directly and not copied, so changes made in review
                // land on the parent's objects.
                previewItems = ApiPreviewData;
                step = ImportStep.Review;
                detectedFormatTitle = "Синхронізація API";
            }
        }
        else
        {
            // Any parameter update with the dialog closed clears all import state.
            ResetState();
        }
    }

    private async Task LoadProfilesAndAccountsAsync()
    {
        // Profiles are requested whatever CompanyId is. Accounts are requested only for a positive
        // id.
        savedProfiles = await ImportService.GetMappingProfilesAsync(CompanyId);
        
        if (CompanyId > 0)
        {
            companyAccounts = await StatementService.GetCompanyBankAccountsAsync(CompanyId);
            // For example, given accounts with ids 5 (not primary) and 7 (primary), 7 is picked.
            // With no primary account, 5 is picked.
            if (selectedAccountId == 0 && companyAccounts.Any())
            {
                var primaryAccount = companyAccounts.FirstOrDefault(a => a.IsPrimary) ?? companyAccounts.First();
                selectedAccountId = primaryAccount.Id;
            }
        }
    }

    // ========================================================================
    // ОБРОБКА ЗАВАНТАЖЕННЯ ТА ВИЗНАЧЕННЯ ЗБЕРЕЖЕНИХ ШАБЛОНІВ (ПРОФІЛІВ)
    // ========================================================================
    private async Task OnFileSelected(InputFileChangeEventArgs e)
    {
        // A repeat selection while a read is running is ignored.
        if (isLoading) return;
        isLoading = true;
        uploadedFileName = e.File.Name;
        // Renders the loading state before the first await so the spinner shows during the read.
        StateHasChanged();

        try
        {
            // Caps the read at 20 × 1024 × 1024 = 20 MB. A larger file makes the read fail, and
            // the catch below shows the error.
            using var stream = e.File.OpenReadStream(20 * 1024 * 1024);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            uploadedBytes = ms.ToArray();
            var ext = Path.GetExtension(uploadedFileName);

            // The table read runs on a thread-pool thread, off the component's render flow.
            rawMatrix = await Task.Run(() => TabularFileReader.Read(uploadedBytes, ext));

            // Перевірка на вибраний користувачем збережений профіль (prefix "profile_")
            var selectedKey = selectedBankType;
            // For example, "profile_12" parses to id 12. If no saved profile has that id, the key
            // moves on unchanged into the checks below.
            if (selectedKey.StartsWith("profile_") && int.TryParse(selectedKey.Replace("profile_", ""), out var profileId))
            {
                var profile = savedProfiles.FirstOrDefault(p => p.Id == profileId);
                if (profile != null)
                {
                    ApplyProfileToParser(profile);
                    detectedFormatTitle = profile.Name;
                    // The early return still passes through finally, so isLoading is cleared here
                    // too.
                    await ProcessParsedStatement("Custom");
                    return;
                }
            }

            // Якщо обрано Auto – визначаємо тип банку автоматично
            if (selectedKey == "Auto")
            {
                // Detection may return "Custom", which sends the file to the mapping step below.
                selectedKey = ImportService.DetectBankType(rawMatrix);
            }

            if (selectedKey == "Custom")
            {
                // A guessed mapping comes from no saved profile, so the active profile id is
                // cleared.
                customProfile = ImportService.AutoGuessMappingProfile(rawMatrix);
                activeProfileId = null;
                step = ImportStep.Mapping;
                return;
            }

            // Only the "SenseBank" key gets its own title. Every other key reaching this line gets
            // the second title.
            detectedFormatTitle = selectedKey == "SenseBank" ? "Sense Bank" : "ПриватБанк";
            await ProcessParsedStatement(selectedKey);
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка читання файлу: " + ex.Message, "Помилка");
            // A failed read returns the user to the upload step with the error shown.
            step = ImportStep.Upload;
        }
        finally
        {
            isLoading = false;
            // Re-renders after every path through the method, including early returns and errors.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Copies the saved profile into a new mapping object so later edits do not change the entry in
    /// savedProfiles. A null date format becomes an empty string.
    /// </summary>
    private void ApplyProfileToParser(BankMappingProfile profile)
    {
        activeProfileId = profile.Id;
        customProfile = new BankStatementMappingProfile
        {
            Name = profile.Name,
            HeaderRowIndex = profile.HeaderRowIndex,
            DataStartRowIndex = profile.DataStartRowIndex,
            ColDate = profile.ColDate,
            ColAmount = profile.ColAmount,
            ColIncomeAmount = profile.ColIncomeAmount,
            ColExpenseAmount = profile.ColExpenseAmount,
            ColOperationType = profile.ColOperationType,
            ColCpName = profile.ColCpName,
            ColCpTaxId = profile.ColCpTaxId,
            ColCpIban = profile.ColCpIban,
            ColPurpose = profile.ColPurpose,
            DateFormat = profile.DateFormat ?? ""
        };
    }

    /// <summary>
    /// Each call parses the stored bytes again from a fresh stream. That is why
    /// ApplyCustomMappingAndPreview can be run many times on one upload.
    /// </summary>
    private async Task ProcessParsedStatement(string bankKey)
    {
        if (uploadedBytes == null) return;
        using var stream = new MemoryStream(uploadedBytes);
        // The current customProfile goes to the service even for built-in bank keys.
        var result = await ImportService.ProcessBankStatementAsync(stream, bankKey, CompanyId, ExistingTransactions, customProfile, uploadedFileName);
        
        previewItems = result.Transactions;
        
        suggestedTaxId = result.SuggestedTaxId;
        suggestedName = result.SuggestedName;
        suggestedIban = result.SuggestedIban;
        suggestedBankName = result.SuggestedBankName;
        suggestedMfo = result.SuggestedMfo;
        isNewCompany = result.IsNewCompanyDetected;

        // Reset before matching so a flag from an earlier file cannot carry over. An empty IBAN
        // leaves it false and keeps the current target account. The list is reloaded because the
        // import service has just added the statement's account to the detected company.
        isNewAccountDetected = false;
        companyAccounts = await StatementService.GetCompanyBankAccountsAsync(CompanyId);
        if (!string.IsNullOrWhiteSpace(suggestedIban))
        {
            // For example, " ua12 3456 " becomes "UA123456". Account IBANs have only their spaces
            // removed and are upper-cased before the comparison.
            var cleanIban = suggestedIban.Trim().Replace(" ", "").ToUpperInvariant();
            var matchingAccount = companyAccounts.FirstOrDefault(a => a.Iban.Replace(" ", "").ToUpperInvariant() == cleanIban);
            if (matchingAccount != null)
            {
                selectedAccountId = matchingAccount.Id;
                isNewAccountDetected = false;
            }
            else
            {
                isNewAccountDetected = true;
            }
        }

        // Every parsed item gets the target account. With no account selected (zero), items keep
        // whatever account the parse gave them.
        if (selectedAccountId > 0 && previewItems != null)
        {
            foreach (var item in previewItems)
            {
                item.BankAccountId = selectedAccountId;
            }
        }

        // Review opens after every parse, even one with zero operations. The toast then reports 0.
        step = ImportStep.Review;
        Toast.ShowSuccess($"Розпізнано {previewItems?.Count ?? 0} операцій!", "Успішно");
    }

    /// <summary>
    /// The review step's account picker overrides the account on every item, not only the selected
    /// ones.
    /// </summary>
    private void HandleTargetAccountChanged(int accountId)
    {
        selectedAccountId = accountId;
        if (previewItems != null)
        {
            foreach (var item in previewItems)
            {
                item.BankAccountId = accountId;
            }
        }
    }

    /// <summary>
    /// The new account is added to the local list without a reload, becomes the target, and is
    /// stamped on every item.
    /// </summary>
    private void HandleAccountCreated(BankAccount newAccount)
    {
        companyAccounts.Add(newAccount);
        selectedAccountId = newAccount.Id;
        isNewAccountDetected = false;

        if (previewItems != null)
        {
            foreach (var item in previewItems)
            {
                item.BankAccountId = newAccount.Id;
            }
        }

        StateHasChanged();
    }

    /// <summary>
    /// A column index of -1 means "not mapped". A date column and at least one amount column are
    /// required before parsing.
    /// </summary>
    private async Task ApplyCustomMappingAndPreview()
    {
        if (customProfile.ColDate == -1)
        {
            Toast.ShowWarning("Вкажіть колонку 'Дата операції'.", "Увага");
            return;
        }
        // For example, income mapped to 4 with the other amount columns at -1 passes. All three at
        // -1 stops with a warning.
        if (customProfile.ColAmount == -1 && customProfile.ColIncomeAmount == -1 && customProfile.ColExpenseAmount == -1)
        {
            Toast.ShowWarning("Вкажіть хоча б одну колонку суми (Сума або Прихід/Розхід).", "Увага");
            return;
        }

        // Without a profile name the review header shows a generic custom-mapping title.
        detectedFormatTitle = string.IsNullOrWhiteSpace(customProfile.Name) ? "Кастомний мапінг" : customProfile.Name;
        await ProcessParsedStatement("Custom");
    }

    /// <summary>
    /// Loading a profile only replaces the mapping. The file is not parsed until the mapping is
    /// applied.
    /// </summary>
    private void HandleLoadProfile(int profileId)
    {
        var profile = savedProfiles.FirstOrDefault(p => p.Id == profileId);
        if (profile != null)
        {
            ApplyProfileToParser(profile);
            Toast.ShowInfo($"Завантажено шаблон «{profile.Name}»", "Інформація");
        }
    }

    /// <summary>
    /// A blank name is refused before anything is built or sent to the service.
    /// </summary>
    private async Task HandleSaveProfile((string Name, int? ExistingId) args)
    {
        if (string.IsNullOrWhiteSpace(args.Name))
        {
            Toast.ShowWarning("Введіть назву для збереження шаблону.", "Увага");
            return;
        }

        try
        {
            var entity = new BankMappingProfile
            {
                Id = args.ExistingId ?? 0,
                CompanyId = CompanyId > 0 ? CompanyId : null,
                Name = args.Name.Trim(),
                HeaderRowIndex = customProfile.HeaderRowIndex,
                DataStartRowIndex = customProfile.DataStartRowIndex,
                ColDate = customProfile.ColDate,
                ColAmount = customProfile.ColAmount,
                ColIncomeAmount = customProfile.ColIncomeAmount,
                ColExpenseAmount = customProfile.ColExpenseAmount,
                ColOperationType = customProfile.ColOperationType,
                ColCpName = customProfile.ColCpName,
                ColCpTaxId = customProfile.ColCpTaxId,
                ColCpIban = customProfile.ColCpIban,
                ColPurpose = customProfile.ColPurpose,
                DateFormat = customProfile.DateFormat
            };

            var saved = await ImportService.SaveMappingProfileAsync(entity);
            // The returned record sets the active profile and the mapping's name, so later saves
            // can pass this id back.
            activeProfileId = saved.Id;
            customProfile.Name = saved.Name;
            
            // The reload refreshes the profile list shown in both steps, and it reloads accounts
            // too.
            await LoadProfilesAndAccountsAsync();
            Toast.ShowSuccess($"Шаблон «{saved.Name}» успішно збережено!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка збереження шаблону: " + ex.Message, "Помилка");
        }
    }

    private async Task HandleDeleteProfile(int profileId)
    {
        try
        {
            await ImportService.DeleteMappingProfileAsync(profileId);
            // The active profile is cleared whichever profile was deleted.
            activeProfileId = null;
            await LoadProfilesAndAccountsAsync();
            Toast.ShowSuccess("Шаблон видалено.", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка видалення шаблону: " + ex.Message, "Помилка");
        }
    }

    // ========================================================================
    // СТВОРЕННЯ ПІДПРИЄМСТВА З ВИПИСКИ
    // ========================================================================
    private async Task CreateCompanyOnTheFly()
    {
        // Blocked while the import is saving.
        if (isSavingToDb) return;
        try
        {
            var (newCompany, newAccountId) = await CompanyService.CreateCompanyAndAccountFromImportAsync(suggestedTaxId, suggestedName, suggestedIban, suggestedBankName, suggestedMfo);
            // Items are stamped with the new account only when the service returns a positive
            // account id.
            if (newAccountId > 0 && previewItems != null)
            {
                foreach (var item in previewItems)
                {
                    item.BankAccountId = newAccountId;
                }
            }
            // Clearing this flag enables the import button.
            isNewCompany = false;
            Toast.ShowSuccess($"Підприємство «{newCompany.Name}» успішно створено!", "Успішно");
            // The parent is notified only after the company was created and the toast shown.
            // Errors skip this call.
            await OnCompanyCreated.InvokeAsync();
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка створення: " + ex.Message, "Помилка");
        }
    }

    /// <summary>
    /// Clears the file and the parse results but keeps the target account, the suggested values,
    /// customProfile and the file name.
    /// </summary>
    private void ResetFile()
    {
        uploadedBytes = null;
        rawMatrix = new();
        previewItems = null;
        isNewCompany = false;
        isNewAccountDetected = false;
        activeProfileId = null;
        step = ImportStep.Upload;
    }

    /// <summary>
    /// Full reset used on every close. It adds clearing the target account, both busy flags and all
    /// quick-modal state to ResetFile.
    /// </summary>
    private void ResetState()
    {
        ResetFile();
        selectedAccountId = 0;
        isLoading = false;
        isSavingToDb = false;
        showCpModal = false;
        selectedCpItem = null;
        showQuickRuleModal = false;
        selectedRuleItem = null;
        showQuickAccountModal = false;
    }

    // ========================================================================
    // ШВИДКЕ СТВОРЕННЯ КП ТА ПРАВИЛ
    // ========================================================================
    private void OpenCreateCpModal(BankTransactionPreviewDto item)
    {
        selectedCpItem = item;
        showCpModal = true;
    }

    private void HandleCounterpartySaved(Counterparty cp)
    {
        if (previewItems != null && selectedCpItem != null)
        {
            // Every item with the saved counterparty's tax id is updated, not only the one the
            // modal was opened from.
            foreach (var item in previewItems.Where(i => i.CounterpartyTaxId == cp.TaxId))
            {
                item.CounterpartyId = cp.Id;
                item.CounterpartyName = cp.Name;
            }
        }
        selectedCpItem = null;
    }

    private void OpenCreateRuleModal(BankTransactionPreviewDto item)
    {
        selectedRuleItem = item;
        showQuickRuleModal = true;
    }

    /// <summary>
    /// The rule is stored first and only then applied to the items on screen. If saving throws,
    /// nothing on screen changes.
    /// </summary>
    private async Task HandleRuleSaved(CategoryRule rule)
    {
        try
        {
            await StatementService.SaveRuleAsync(rule);
            
            var category = Categories.FirstOrDefault(c => c.Id == rule.CategoryId);
            // A rule whose category is not in Categories is saved but not applied here, and no
            // success toast appears.
            if (previewItems != null && category != null)
            {
                // The item the rule was started from is passed along with the rule. The returned
                // count is reported in the toast.
                var affectedCount = ImportService.ApplyRuleToPreviewItems(rule, previewItems, category, selectedRuleItem);
                // Counterparty rules are described by counterparty name, with a fallback word.
                // Keyword rules are described by their quoted keyword.
                var ruleDesc = rule.RuleType == CategoryRuleType.ByCounterparty ? (rule.CounterpartyName ?? "контрагента") : $"«{rule.Keyword}»";
                Toast.ShowSuccess($"Правило для {ruleDesc} збережено та застосовано до {affectedCount} операцій ({category.Type.ToDisplayName()})!", "Успішно");
            }
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка збереження правила: " + ex.Message, "Помилка");
        }
        finally
        {
            // Cleared whether saving succeeded or failed, so the next rule starts from no item.
            selectedRuleItem = null;
        }
    }

    // ========================================================================
    // ПІДТВЕРДЖЕННЯ І ЗАВЕРШЕННЯ
    // ========================================================================
    private async Task ConfirmImport()
    {
        // Ignores a second confirm while saving, and does nothing before any parse.
        if (isSavingToDb || previewItems == null) return;

        var selected = previewItems.Where(i => i.IsSelected).ToList();
        if (!selected.Any())
        {
            return; // Case: Do nothing, button disabled if none selected
        }

        // A null or non-positive category id counts as missing. For example, 10 selected items,
        // two with id 0, give a warning for 2 and nothing is sent.
        var countWithoutCategory = selected.Count(i => i.CashFlowCategoryId == null || i.CashFlowCategoryId <= 0);
        if (countWithoutCategory > 0)
        {
            Toast.ShowWarning($"У {countWithoutCategory} обраних операціях не призначено статтю.", "Увага");
            return;
        }

        isSavingToDb = true;
        // Renders the spinner label before the await, while the parent is doing the work.
        StateHasChanged();

        try
        {
            // The parent receives the selection and does the saving. If it throws, the dialog
            // stays open, the flag is cleared below and the exception keeps going.
            await OnImportConfirmed.InvokeAsync(selected);
            await ForceCloseAsync();
        }
        finally
        {
            isSavingToDb = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Used by both close buttons and ignored while saving.
    /// </summary>
    private async Task Close()
    {
        if (isSavingToDb) return;
        await ForceCloseAsync();
    }

    /// <summary>
    /// State is cleared before the parent is told, so the dialog is blank if it is opened again.
    /// </summary>
    private async Task ForceCloseAsync()
    {
        ResetState();
        await OnClose.InvokeAsync();
    }
}
