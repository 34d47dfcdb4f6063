/*
 * Holds one person's employment at a company: position, salary, hiring and dismissal dates,
 * paperwork flags and alimony settings. The status text, badge class and IsActive are computed
 * from the flags and dates on each read and are not stored.
 */
using ElbeDor.Domain.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace ElbeDor.Domain
{
    public class Employee
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public Company Company { get; set; } = null!;

        public int PersonId { get; set; }
        public Person Person { get; set; } = null!;

        public string Position { get; set; } = string.Empty;
        public string? ProfessionCode { get; set; }
        public DateTime? HireDate { get; set; }
        public DateTime? DismissalDate { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal BaseSalary { get; set; } = 0m;

        /// <summary>
        /// Two decimal places are kept, so a rate such as 0.5 is stored exactly. It defaults to
        /// 1.0.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal WorkRate { get; set; } = 1.0m;

        public bool IsMainJob { get; set; } = true;
        public SalaryPaymentType PaymentType { get; set; } = SalaryPaymentType.Cash;
        public bool IsDisabled { get; set; } = false;
        public DateTime? SalaryLastIncreasedDate { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal FixedIndexationAmount { get; set; } = 0m;

        public bool HasStatement { get; set; } = false;
        public DateTime? StatementDate { get; set; }

        public bool HasOrder { get; set; } = false;
        public DateTime? OrderDate { get; set; }

        public bool HasContract { get; set; } = false;
        public DateTime? ContractDate { get; set; }

        public bool HasNotification { get; set; } = false;
        public string? DismissalReason { get; set; }
        public bool HasDismissalStatement { get; set; } = false;
        public bool HasDismissalOrder { get; set; } = false;
        [NotMapped]
        public string StatusText
        {
            get
            {
                // The flags are checked in this order, so HasDismissalOrder wins: with both flags
                // true, the first text is returned. StatusBadgeClass follows the same order.
                if (HasDismissalOrder) return "Звільнений";
                if (HasOrder) return "Працює";
                return "Не оформлений";
            }
        }

        [NotMapped]
        public string StatusBadgeClass
        {
            get
            {
                if (HasDismissalOrder) return "bg-danger";
                if (HasOrder) return "bg-success";
                return "bg-secondary";
            }
        }

        /// <summary>
        /// This differs from StatusText. HasOrder true with a null HireDate returns the second
        /// status text but gives IsActive false, and HasDismissalOrder is not consulted here.
        /// </summary>
        [NotMapped]
        public bool IsActive => HireDate != null && DismissalDate == null && HasOrder;

        public bool HasAlimony { get; set; } = false;
        public string? AlimonyDocNumber { get; set; }
        public DateTime? AlimonyStartDate { get; set; }
        public DateTime? AlimonyEndDate { get; set; }
        /// <summary>
        /// Alimony defaults to Percentage at 25 percent, with a fixed amount of 0.
        /// </summary>
        public AlimonyCalculationType AlimonyType { get; set; } = AlimonyCalculationType.Percentage;

        [Column(TypeName = "decimal(18,2)")]
        public decimal AlimonyPercent { get; set; } = 25m;

        [Column(TypeName = "decimal(18,2)")]
        public decimal AlimonyFixedAmount { get; set; } = 0m;

        public string? AlimonyRecipientName { get; set; }
        public string? AlimonyRecipientTaxId { get; set; }
        public string? AlimonyRecipientIban { get; set; }

        /// <summary>
        /// Returns an empty string when Person is not loaded.
        /// </summary>
        [NotMapped]
        public string FullName => Person?.FullName ?? "";

        /// <summary>
        /// Uses SalaryLastIncreasedDate, then HireDate, and a fixed date in the code only when both
        /// are null.
        /// </summary>
        [NotMapped]
        public DateTime BaseIndexationMonth => SalaryLastIncreasedDate ?? HireDate ?? new DateTime(2024, 1, 1);
    }
}
