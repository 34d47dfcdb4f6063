namespace ElbeDor.Domain

{
    /// <summary>
    /// Numeric values are likely stored, so existing numbers must not be reassigned. New members
    /// take unused numbers.
    /// </summary>
    public enum DocumentType
    {
        /// <summary>
        /// 0 is the default of an unset field, and here it also means "no filter".
        /// </summary>
        None = 0,          // Для порожнього вибору (напр. "Всі документи")
        Order = 1,         // Наказ
        Contract = 2,      // Договір
        Act = 3,           // Акт
        Certificate = 4,   // Довідка
        JobDescription = 5, // Посадова інструкція

        // Кадровий облік
        HireApplication = 6,          // Заява про прийняття на роботу
        HireOrder = 7,                // Наказ про прийняття на роботу
        EmploymentContract = 8,       // Трудовий договір
        DpsNotification = 9,          // Повідомлення до ДПС
        SalaryCertificate = 10,		  // Довідка зарплатна

        DismissalApplication = 11,    // Заява про звільнення
        DismissalOrder = 12,          // Наказ про звільнення

        VacationApplication = 13,     // Заява на відпустку
        VacationOrder = 14,           // Наказ на відпустку

        AlimonyOrder = 15,            // Наказ про стягнення аліментів

        IncomeCertificateSubsidy = 16,// Довідка про зарплату для субсидії
        InsuranceCertificate = 17,    // Довідка про страхування для посольств
        SalaryIncreaseOrder = 18,     // Наказ про підвищення ставки
        TransferOrder = 19,           // Наказ про переведення
        AlimonyStopOrder = 20,        // Наказ про припинення аліментів
        VacationCancelOrder = 21,     // Наказ про скасування відпустки
        UnpaidVacationApplication = 22, // Заява на відпустку без збереження
        UnpaidVacationOrder = 23,       // Наказ на відпустку без збереження
        MobilizationOrder = 24,          // Наказ про призов по мобілізації
        SuspensionContractOrder = 25,    // Наказ про перебування в період дій в особливий період
        /// <summary>
        /// 99 leaves room for new types below it. Keep new values under 99.
        /// </summary>
        Other = 99         // Інше (фолбек)
    }
}
