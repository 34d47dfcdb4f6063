/*
 * Describes how to read one bank statement layout: which row holds the headers, where data rows
 * begin, which column holds each value, and an optional date format.
 */
using System.ComponentModel.DataAnnotations;

namespace ElbeDor.Domain
{
    public class BankMappingProfile
    {
        public int Id { get; set; }
        public int? CompanyId { get; set; }
        public Company? Company { get; set; }

        [Required]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// By default the header is row 0 and data starts on the next row, 1.
        /// </summary>
        public int HeaderRowIndex { get; set; } = 0;
        public int DataStartRowIndex { get; set; } = 1;

        /// <summary>
        /// Every column index starts at -1 until it is set. Income and expense amounts have columns
        /// of their own besides ColAmount.
        /// </summary>
        public int ColDate { get; set; } = -1;
        public int ColAmount { get; set; } = -1;
        public int ColIncomeAmount { get; set; } = -1;
        public int ColExpenseAmount { get; set; } = -1;
        public int ColOperationType { get; set; } = -1;

        public int ColCpName { get; set; } = -1;
        public int ColCpTaxId { get; set; } = -1;
        public int ColCpIban { get; set; } = -1;
        public int ColPurpose { get; set; } = -1;
        public string? DateFormat { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
