using System;
using System.Collections.Generic;

namespace ElbeDor.Domain
{
    /// <summary>
    /// Агрегований об'єкт Уніфікованого звіту (об'єднує Форми 1-ДФ та 4-ДФ)
    /// </summary>
    public class UnifiedReportDto
    {
        /// <summary>
        /// One quarterly report per company; the three annex lists hold per-employee, per-month
        /// rows.
        /// </summary>
        public int CompanyId { get; set; }
        public string CompanyName { get; set; } = string.Empty;
        public string TaxId { get; set; } = string.Empty; // ЄДРПОУ або ІПН
        
        public int Year { get; set; }
        public int Quarter { get; set; }
        
        /// <summary>
        /// Quarter 1..4 maps to its first month, for example Quarter 3 gives 7, 8 and 9. A Quarter
        /// outside 1..4 gives months outside 1..12.
        /// </summary>
        public int Month1Number => (Quarter - 1) * 3 + 1;
        public int Month2Number => (Quarter - 1) * 3 + 2;
        public int Month3Number => (Quarter - 1) * 3 + 3;

        public bool IsFop { get; set; } = true; // За замовчуванням ФОП-спрощенець
        /// <summary>
        /// Default office code used when no other value is set.
        /// </summary>
        public string TaxOfficeCode { get; set; } = "2659"; // Код ДПІ Києво-Святошинського р-ну

        // --- 1. Головний лист Форми 1-ДФ (Matrix Section) ---
        public UnifiedMainFormSummary MainForm { get; set; } = new UnifiedMainFormSummary();

        // --- 2. Додаток 1 до Форми 1-ДФ (Вмісні податки покриваються у Додатку 4-ДФ), проте рядки 16.1-16.6 ---
        public List<UnifiedAnnex1Record> Annex1Records { get; set; } = new List<UnifiedAnnex1Record>();

        // --- 3. Додаток 4-ДФ (Застраховані особи та вмісні податкові зобов'язання фізосіб по рядках 101-108) ---
        public List<UnifiedAnnex4DfRecord> Annex4DfRecords { get; set; } = new List<UnifiedAnnex4DfRecord>();

        // --- 4. Додаток 5 до Форми 1-ДФ (Подавати ви прийомі на роботу або виїзді) ---
        public List<UnifiedAnnex5Record> Annex5Records { get; set; } = new List<UnifiedAnnex5Record>();
    }

    /// <summary>
    /// Рядки головного листа Форми 1-ДФ по блоках (рядки 1-27)
    /// </summary>
    public class UnifiedMainFormSummary
    {
        public int AverageStaffCount { get; set; }
        public int TotalStaffCount { get; set; }
        public int FemaleCount { get; set; }
        public int DisabledCount { get; set; }

        public decimal TotalGrossIncome { get; set; }
        public decimal TotalEsvBase { get; set; }
        public decimal TotalEsvAccrued { get; set; }
        public decimal TotalEsvDiff { get; set; }
        /// <summary>
        /// The amount to pay is the accrued contribution plus the minimum-base difference, for
        /// example 1500.00 + 402.34 = 1902.34.
        /// </summary>
        public decimal TotalEsvToPay => TotalEsvAccrued + TotalEsvDiff;

        public decimal TotalPitAccrued { get; set; }
        public decimal TotalMilitaryTaxAccrued { get; set; }

    }

    /// <summary>
    /// Розгорнутий запис таблиці Додатка 1 до Форми 1-ДФ (рядки 16.1-16.6)
    /// </summary>
    public class UnifiedAnnex1Record
    {
        /// <summary>
        /// MonthInQuarter is the position within the quarter, and CalendarMonth equals the matching
        /// Month1Number..Month3Number of the report.
        /// </summary>
        public int MonthInQuarter { get; set; } // 1, 2 або 3
        public int CalendarMonth { get; set; }  // Реальний місяць календаря (1..12)
        public int Year { get; set; }           // Рік

        // Реквізити працівника
        public string TaxId { get; set; } = string.Empty;      // РНОКПП
        public string FullName { get; set; } = string.Empty;   // ПІБ
        public int EmployeeId { get; set; } // Внутрішній ідентифікатор працівника
        public int CategoryCode { get; set; } = 1; // 1 - Застрахований працюючий

        // Період призначення (рядки 16.2, 16.3)
        public int? AccrualTypeCode { get; set; } // null - місяць роботи, 101-124 - код дохідка
        public int AccrualMonth { get; set; }     // Місяць, за який призначено
        public int AccrualYear { get; set; }      // Рік, за який призначено
        public bool HasLaborBook { get; set; } = true; // Наявність трудової книжки (авто: true)

        // Строки зайнятості у календарних днях (авто розраховуються за днями)
        public int CalendarDaysInEmployment { get; set; }
        /// <summary>
        /// These day counts are expected to fit within the days of the month.
        /// </summary>
        public int CalendarDaysUnpaidLeave { get; set; }
        public int CalendarDaysSickOrVacation { get; set; }

        // Доходи до рядків 16.4, 16.5, 16.6
        public decimal GrossIncome { get; set; }
        public decimal EsvBaseAmount { get; set; }
        public decimal EsvAmount { get; set; }
        public bool IsSpecialWorkRegime { get; set; }
    }

    /// <summary>
    /// Розгорнутий запис таблиці Додатка 4-ДФ (рядки 101-108)
    /// </summary>
    public class UnifiedAnnex4DfRecord
    {
        public int MonthInQuarter { get; set; } // 1, 2 або 3
        public int CalendarMonth { get; set; }  // Календарний місяць (1..12)
        public int Year { get; set; }           // Рік

        // Реквізити працівника
        public string TaxId { get; set; } = string.Empty;      // РНОКПП
        public string FullName { get; set; } = string.Empty;   // ПІБ
        public int EmployeeId { get; set; } // Внутрішній ідентифікатор працівника
        /// <summary>
        /// Kept as a string to match the code printed on the form; "101" is the default.
        /// </summary>
        public string IncomeCode { get; set; } = "101"; // Рядок 105 коду нарахованого доходу

        // Валові фінанси: Нараховано та Виплачено
        public decimal IncomeAccrued { get; set; }
        public decimal IncomePaid { get; set; }
        
        public decimal PitAccrued { get; set; }
        public decimal PitPaid { get; set; }
        
        public decimal MilitaryTaxAccrued { get; set; }
        public decimal MilitaryTaxPaid { get; set; }

        // Дані для довідкового блоку про пільги (рядки 109-111)
        public DateTime? HireDateInMonth { get; set; }
        public DateTime? DismissalDateInMonth { get; set; }
        public string? SocialTaxReliefCode { get; set; }
    }

    /// <summary>
    /// Розгорнутий запис таблиці Додатка 5 (Факти прийому працівників / зміни в прийомі)
    /// </summary>
    public class UnifiedAnnex5Record
    {
        public string TaxId { get; set; } = string.Empty;      // РНОКПП
        public string FullName { get; set; } = string.Empty;   // ПІБ
        public int EmployeeId { get; set; } // Внутрішній ідентифікатор працівника
        public int CategoryCode { get; set; } = 1; // 1 - Застрахований працюючий
        public string Position { get; set; } = string.Empty; // Професія / Посада
        public string ProfessionCode { get; set; } = string.Empty; // Код ДК 023:2010
        public string OrderNumber { get; set; } = string.Empty;   // Реквізити наказу (номер)
        public DateTime? OrderDate { get; set; }  // Реквізити наказу (дата)
        
        public DateTime? HireDate { get; set; }         // Фактична дата прийому на роботу
        public DateTime? DismissalDate { get; set; }    // Фактична дата вибуття
        public string? DismissalReasonText { get; set; }    // Обґрунтування змін у прийомі
    }
}
