/*
 * Keeps a fixed catalogue of HR document kinds: applications, orders, contracts and certificates.
 * Each entry gives a display name, category, number suffix, Bootstrap badge and icon classes, a
 * .docx template name and a lambda that builds the default reason text. Callers get an entry with
 * Get, which searches All by DocumentType and falls back to a generic entry. Each reason lambda
 * takes four arguments in a fixed order: the employee, the date, vacation data and a dismissal
 * reason. Each lambda uses only the ones it needs and copes with null for those it reads.
 */
using ElbeDor.Domain.Enums;

namespace ElbeDor.Domain
{
    /// <summary>
    /// The class has no instance state; all data lives in the static All list. Callers can still
    /// add, remove or replace its items, because readonly only fixes the list reference, and such
    /// changes alter what Get returns.
    /// </summary>
    public static class HrDocumentTypes
    {
 
        /// <summary>
        /// Returns the first entry in All whose Type matches, so when two entries share a type the
        /// earlier one wins. The lookup is a linear scan, which is cheap for a list this small.
        /// </summary>
        public static HrDocumentTypeInfo Get(DocumentType type)
        {
            // A type with no entry gets a new object on every call, with Type set to the requested
            // value and CategoryId 4. TemplateFileName and DefaultReasonBuilder are not assigned
            // here, so they keep whatever defaults HrDocumentTypeInfo gives them.
            return All.FirstOrDefault(d => d.Type == type) ?? new HrDocumentTypeInfo
            {
                Type = type,
                DisplayName = "Кадровий документ",
                CategoryName = "Інше",
                CategoryId = 4,
                NumberSuffix = "-К",
                BadgeClass = "bg-secondary text-white",
                IconClass = "bi-file-earmark"
            };
        }

     
        /// <summary>
        /// Builds short initials for the reason texts from the first name and patronymic. For
        /// example, "Іван" and "Петрович" give "І. П.". A null first name gives "П.", because the
        /// leading space is trimmed. Two blank inputs give an empty string.
        /// </summary>
        private static string GetInitials(string? first, string? patronymic)
        {
            // Takes the first character exactly as stored, without trimming, so a value with a
            // leading space yields a space before the dot.
            var f = !string.IsNullOrWhiteSpace(first) ? first[0] + "." : "";
            var p = !string.IsNullOrWhiteSpace(patronymic) ? patronymic[0] + "." : "";
            // Trim removes the space that is left dangling when only one part is present.
            return (f + " " + p).Trim();
        }
        /// <summary>
        /// The categories map to CategoryId as follows: "Накази" is 1, "Заяви" is 2, "Договори" is
        /// 3 and "Довідки" is 4. Several entries share a suffix or a template. Both vacation
        /// applications use VacationStatementTemplate.docx, and both vacation orders use
        /// VacationOrderTemplate.docx, so they are told apart only by Type. The two income
        /// certificates read DateTime.Today.Year when the lambda runs, not the date argument. A
        /// call in 2024 therefore names the period 01.01.2024 to 31.12.2024.
        /// </summary>
        public static readonly List<HrDocumentTypeInfo> All = new()
        {

            new HrDocumentTypeInfo {
                // The reason lambdas fall back to fixed text when data is missing. If the
                // employee's Person is null, orders say "працівника" instead of the surname and
                // initials. The alimony order uses "б/н" when there is no document number, and
                // uses the date argument when AlimonyStartDate is null. A null Position in the
                // employment-contract lambda becomes an empty string in the interpolation. The
                // hire order, for example, yields "Заява Шевченко Т. Г. від " followed by the
                // date.
                Type = DocumentType.HireApplication, DisplayName = "Заява про прийняття на роботу",
                CategoryName = "Заяви", CategoryId = 2, NumberSuffix = "-З",
                BadgeClass = "bg-info text-dark", IconClass = "bi-file-earmark-person",
                TemplateFileName = "HireStatementTemplate.docx",
                DefaultReasonBuilder = (emp, date, _, _) => $"Прийняття на посаду {emp?.Position ?? "працівника"} з {date}"
            },
            new HrDocumentTypeInfo {
                Type = DocumentType.VacationApplication, DisplayName = "Заява про надання щорічної відпустки",
                CategoryName = "Заяви", CategoryId = 2, NumberSuffix = "-ЗВ",
                BadgeClass = "bg-info text-dark", IconClass = "bi-calendar-check",
                TemplateFileName = "VacationStatementTemplate.docx",
                DefaultReasonBuilder = (_, _, _, _) => "Графік відпусток"
            },

            new HrDocumentTypeInfo {
                Type = DocumentType.UnpaidVacationApplication, DisplayName = "Заява про відпустку без збереження ЗП",
                CategoryName = "Заяви", CategoryId = 2, NumberSuffix = "-ЗВ",
                BadgeClass = "bg-warning-subtle text-warning border border-warning-subtle", IconClass = "bi-calendar-minus",
                TemplateFileName = "VacationStatementTemplate.docx", 
                DefaultReasonBuilder = (_, _, vac, _) => string.IsNullOrWhiteSpace(vac?.ReasonNote) ? "ст. 26 КЗпП України (воєнний стан)" : vac.ReasonNote
            },
            new HrDocumentTypeInfo {
                Type = DocumentType.DismissalApplication, DisplayName = "Заява про звільнення",
                CategoryName = "Заяви", CategoryId = 2, NumberSuffix = "-З",
                BadgeClass = "bg-warning text-dark", IconClass = "bi-file-earmark-x",
                TemplateFileName = "DismissalStatementTemplate.docx",
                DefaultReasonBuilder = (emp, _, _, reason) => reason?.ReasonText ?? "за власним бажанням (ст. 38 КЗпП України)"
            },

            new HrDocumentTypeInfo {
                Type = DocumentType.HireOrder, DisplayName = "Наказ про прийняття на роботу",
                CategoryName = "Накази", CategoryId = 1, NumberSuffix = "-К",
                BadgeClass = "bg-success text-white", IconClass = "bi-person-check",
                TemplateFileName = "HireOrderDocxService.docx", 
                DefaultReasonBuilder = (emp, date, _, _) => "Заява " + (emp?.Person != null ? emp.Person.LastName + " " + GetInitials(emp.Person.FirstName, emp.Person.Patronymic) : "працівника") + " від " + date
            },
            new HrDocumentTypeInfo {
                Type = DocumentType.SalaryIncreaseOrder, DisplayName = "Наказ про встановлення / зміну окладу",
                CategoryName = "Накази", CategoryId = 1, NumberSuffix = "-К",
                BadgeClass = "bg-success-subtle text-success border border-success-subtle", IconClass = "bi-graph-up-arrow",
                TemplateFileName = "SalaryIncreaseOrderTemplate.docx",
                DefaultReasonBuilder = (emp, date, _, _) => $"Зміна штатного розпису або умов оплати праці з {date}"
            },
            new HrDocumentTypeInfo {
                Type = DocumentType.TransferOrder, DisplayName = "Наказ про переведення на іншу посаду",
                CategoryName = "Накази", CategoryId = 1, NumberSuffix = "-К",
                BadgeClass = "bg-primary-subtle text-primary border border-primary-subtle", IconClass = "bi-arrow-left-right",
                TemplateFileName = "TransferOrderTemplate.docx",
                DefaultReasonBuilder = (emp, date, _, _) => $"Службова записка / заява працівника про переведення з {date}"
            },
            new HrDocumentTypeInfo {
                Type = DocumentType.VacationOrder, DisplayName = "Наказ про надання щорічної відпустки",
                CategoryName = "Накази", CategoryId = 1, NumberSuffix = "-В",
                BadgeClass = "bg-primary text-white", IconClass = "bi-sun",
                TemplateFileName = "VacationOrderTemplate.docx",
                DefaultReasonBuilder = (emp, date, vac, _) => $"Заява {(emp?.Person != null ? emp.Person.LastName + " " + GetInitials(emp.Person.FirstName, emp.Person.Patronymic) : "працівника")} від {date} р." 
            },
            new HrDocumentTypeInfo {
                Type = DocumentType.UnpaidVacationOrder, DisplayName = "Наказ про відпустку без збереження ЗП",
                CategoryName = "Накази", CategoryId = 1, NumberSuffix = "-В",
                BadgeClass = "bg-warning text-dark", IconClass = "bi-calendar-x",
                TemplateFileName = "VacationOrderTemplate.docx", 
                DefaultReasonBuilder = (emp, date, vac, _) => $"Заява {(emp?.Person != null ? emp.Person.LastName + " " + GetInitials(emp.Person.FirstName, emp.Person.Patronymic) : "працівника")} від {date} р. ({(!string.IsNullOrWhiteSpace(vac?.ReasonNote) ? vac.ReasonNote : "ст. 26 КЗпП України")})"
            },
            new HrDocumentTypeInfo {
                Type = DocumentType.MobilizationOrder, DisplayName = "Наказ про увільнення (мобілізація, ст. 119 КЗпП)",
                CategoryName = "Накази", CategoryId = 1, NumberSuffix = "-К",
                BadgeClass = "bg-primary-subtle text-primary border border-primary-subtle", IconClass = "bi-shield-shaded",
                TemplateFileName = "MobilizationOrderTemplate.docx",
                DefaultReasonBuilder = (emp, date, _, _) => $"Повістка / Довідка ТЦК та СП від {date}"
            },

            new HrDocumentTypeInfo {
                Type = DocumentType.SuspensionContractOrder, DisplayName = "Наказ про призупинення трудового договору (ст. 13 Закону 2136)",
                CategoryName = "Накази", CategoryId = 1, NumberSuffix = "-К",
                BadgeClass = "bg-secondary text-white", IconClass = "bi-pause-circle",
                TemplateFileName = "SuspensionContractOrderTemplate.docx", 
                DefaultReasonBuilder = (_, date, _, _) => $"ст. 13 Закону України № 2136-IX від {date}"
            },
            new HrDocumentTypeInfo {
                Type = DocumentType.DismissalOrder, DisplayName = "Наказ про звільнення",
                CategoryName = "Накази", CategoryId = 1, NumberSuffix = "-К",
                BadgeClass = "bg-danger text-white", IconClass = "bi-person-dash",
                TemplateFileName = "DismissalOrderTemplate.docx",
                DefaultReasonBuilder = (emp, date, _, reason) => 
                    $"Заява {(emp?.Person != null ? emp.Person.LastName + " " + GetInitials(emp.Person.FirstName, emp.Person.Patronymic) : "працівника")} від {date} ({(reason?.DisplayName ?? "Заява працівника")})"
            },
            new HrDocumentTypeInfo {
                Type = DocumentType.AlimonyOrder, DisplayName = "Наказ про утримання аліментів",
                CategoryName = "Накази", CategoryId = 1, NumberSuffix = "-К",
                BadgeClass = "bg-danger-subtle text-danger border border-danger-subtle", IconClass = "bi-cash-coin",
                TemplateFileName = "AlimonyOrderTemplate.docx",
                DefaultReasonBuilder = (emp, date, _, _) => $"Виконавчий лист № {(emp?.AlimonyDocNumber ?? "б/н")} від {(emp?.AlimonyStartDate?.ToString("dd.MM.yyyy") ?? date)}"
            },
            new HrDocumentTypeInfo {
                Type = DocumentType.AlimonyStopOrder, DisplayName = "Наказ про припинення утримання аліментів",
                CategoryName = "Накази", CategoryId = 1, NumberSuffix = "-К",
                BadgeClass = "bg-secondary text-white", IconClass = "bi-cash-stack",
                TemplateFileName = "AlimonyStopOrderTemplate.docx",
                DefaultReasonBuilder = (emp, date, _, _) => $"Повідомлення ДВС / закінчення строку зобов'язань з {date}"
            },

            new HrDocumentTypeInfo {
                Type = DocumentType.EmploymentContract, DisplayName = "Трудовий договір",
                CategoryName = "Договори", CategoryId = 3, NumberSuffix = "-ТД",
                BadgeClass = "bg-dark text-white", IconClass = "bi-file-text",
                TemplateFileName = "HireContractTemplate.docx", DefaultReasonBuilder = (emp, _, _, _) => $"Трудовий договір на посаду {emp?.Position}"
            },
                        new HrDocumentTypeInfo {
                Type = DocumentType.SalaryCertificate, DisplayName = "Довідка про доходи (за місцем вимоги)",
                CategoryName = "Довідки", CategoryId = 4, NumberSuffix = "-Д",
                BadgeClass = "bg-info-subtle text-info border border-info-subtle", IconClass = "bi-cash-stack",
                TemplateFileName = "SalaryCertificateTemplate.docx",
                DefaultReasonBuilder = (_, _, _, _) => "За місцем вимоги"
            },
            new HrDocumentTypeInfo {
                Type = DocumentType.IncomeCertificateSubsidy, DisplayName = "Довідка про доходи (для субсидії)",
                CategoryName = "Довідки", CategoryId = 4, NumberSuffix = "-Д",
                BadgeClass = "bg-primary-subtle text-primary border border-primary-subtle", IconClass = "bi-file-earmark-spreadsheet",
                TemplateFileName = "IncomeCertificateSubsidyTemplate.docx",
                DefaultReasonBuilder = (_, _, _, _) => $"Для оформлення житлової субсидії за період 01.01.{DateTime.Today.Year} — 31.12.{DateTime.Today.Year}"
            },
            new HrDocumentTypeInfo {
                Type = DocumentType.InsuranceCertificate, DisplayName = "Довідка про доходи (для розрахунку виплат соцстраху)",
                CategoryName = "Довідки", CategoryId = 4, NumberSuffix = "-Д",
                BadgeClass = "bg-warning-subtle text-warning border border-warning-subtle", IconClass = "bi-shield-check",
                TemplateFileName = "InsuranceCertificateTemplate.docx",
                DefaultReasonBuilder = (_, _, _, _) => $"Для розрахунку страхових виплат за період 01.01.{DateTime.Today.Year} — 31.12.{DateTime.Today.Year}"
            },
        };
    }
}
