/*
 * Entity for a cash register's daily Z-report totals as imported: total, cash, card and return
 * amounts, with soft-delete fields.
 */
namespace ElbeDor.Domain
{
    /// <summary>
    /// Daily fiscal Z-report of a cash register. Soft-deletable like BankTransaction.
    /// </summary>
    public class ZReport : ISoftDeletable
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public Company? Company { get; set; }
        public string FiscalNumber { get; set; } = string.Empty;
        public DateTime ReportDate { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal CashAmount { get; set; }
        public decimal CardAmount { get; set; }
        public decimal ReturnAmount { get; set; }
        public DateTime ImportedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Both soft-delete fields start cleared, so a new report is not marked as deleted.
        /// </summary>
        public bool IsDeleted { get; set; } = false;
        public DateTime? DeletedAt { get; set; } = null;
    }
}
