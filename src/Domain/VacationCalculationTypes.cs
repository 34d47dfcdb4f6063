using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDor.Domain
{
    /// <summary>
    /// Розрахунок середнього заробітку для виплати відпускних за останні 12 календарних місяців
    /// Відповідно до ст. 73 Закону України "Про відпустки" та Постанови КМУ №100
    /// </summary>
    public class VacationCalculationMonthDto
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public string MonthName { get; set; } = string.Empty;
        
        // Календарних днів у місяці
        public int CalendarDays { get; set; }
        
        // Днів із цього місяця, що виключаються з розрахунку (ст. 73 Закону України "Про відпустки" + Порядку 100)
        // Наприклад: хвороба, відпустка, звільнене мобілізований робітник, або місяць відпрацьовано не повністю
        public int ExcludedDays { get; set; }
        
        // Розрахункові дні з місяця після вирахування виключених: CalendarDays - ExcludedDays (не менше 0)
        public int CalculatedDays => Math.Max(0, CalendarDays - ExcludedDays);
        
        // Сума нарахованої заробітної плати, доходів та інших прирівняних виплат від Entrepreneur до ЄСВ/доходів
        public decimal Earnings { get; set; }
        
        public string Notes { get; set; } = string.Empty;
    }

    /// <summary>
    /// Результат автокапітан розрахунку середньоденного заробітку для виплати відпускних
    /// </summary>
    public class VacationCalculationDetailDto
    {
        public int EmployeeId { get; set; }
        public string EmployeeName { get; set; } = string.Empty;
        public string Position { get; set; } = string.Empty;
        public string TaxId { get; set; } = string.Empty;
        
        /// <summary>Дата початку відпустки (день, з якого розглядається попередній календарний місяць)</summary>
        public DateTime VacationStartDate { get; set; }
        
        /// <summary>Дата кінця відпустки</summary>
        public DateTime VacationEndDate { get; set; }
        
        /// <summary>Кількість днів чистої щорічної відпустки</summary>
        public int VacationDays { get; set; }
        
        /// <summary>Розбивка по календарних місяцях за 12 попередніх місяців від дати початку відпустки</summary>
        public List<VacationCalculationMonthDto> Months { get; set; } = new List<VacationCalculationMonthDto>();
        
        /// <summary>Загальна кількість календарних днів у розрахунковому періоді (зазвичай 360-365)</summary>
        public int TotalCalendarDays => Months.Sum(m => m.CalendarDays);
        
        /// <summary>Днів, що виключені з розрахунку (хвороба, відпустка та ін.)</summary>
        public int TotalExcludedDays => Months.Sum(m => m.ExcludedDays);
        
        /// <summary>Кількість розрахункових днів, що враховується</summary>
        public int TotalCalculatedDays => Months.Sum(m => m.CalculatedDays);
        
        /// <summary>Загальний заробіток, нарахований протягом попередніх 12 календарних місяців</summary>
        public decimal TotalEarnings => Months.Sum(m => m.Earnings);
        
        /// <summary>
        /// Середньоденний заробіток = Загальний заробіток / Кількість розрахункових днів
        /// </summary>
        public decimal AverageDailySalary => TotalCalculatedDays > 0 ? Math.Round(TotalEarnings / TotalCalculatedDays, 2, MidpointRounding.AwayFromZero) : 0m;
        
        /// <summary>Загальна сума до видачі за відпускні = Середньоденний заробіток * Кількість календарних днів відпустки</summary>
        public decimal TotalVacationPay => Math.Round(AverageDailySalary * VacationDays, 2, MidpointRounding.AwayFromZero);
    }
}
