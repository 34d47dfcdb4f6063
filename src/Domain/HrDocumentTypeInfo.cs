namespace ElbeDor.Domain
{
    /// <summary>
    /// Метаінформація про тип кадрового документа для UI-каталогу.
    /// </summary>
    public class HrDocumentTypeInfo
    {
        public DocumentType Type { get; set; }

        /// <summary>
        /// Коротка назва для таблиці/списку (наприклад, "Призначення на роботу").
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Категорія каталогу.
        /// </summary>
        public string CategoryName { get; set; } = "Накази";

        /// <summary>
        /// Numeric key paired with CategoryName; both default to the orders group.
        /// </summary>
        public int CategoryId { get; set; } = 1;

        /// <summary>
        /// Суфікс у нумерації документа.
        /// </summary>
        public string NumberSuffix { get; set; } = "-К";

        /// <summary>
        /// Bootstrap CSS-клас для значка в таблиці (наприклад, "bg-primary text-white").
        /// </summary>
        public string BadgeClass { get; set; } = "bg-primary text-white";

        /// <summary>
        /// Bootstrap Icons клас для маленької іконки поряд з типом (наприклад, "bi-file-earmark-plus").
        /// </summary>
        public string IconClass { get; set; } = "bi-file-earmark-text";

        /// <summary>
        /// Ім'я файлу шаблону Word.
        /// </summary>
        public string TemplateFileName { get; set; } = string.Empty;

        /// <summary>
        /// Delegate для підказки дефолтного значення поля Reason (наприклад, підтягнути текст з DismissalReasons.All для звільнення).
        /// </summary>
        public Func<Employee, string, VacationSchedule?, DismissalReason?, string> DefaultReasonBuilder { get; set; } = (_, _, _, _) => string.Empty;
    }
}
