/*
 * Stores one bank statement line for a company: its date, direction, amount and bank fee, the
 * counterparty details as read, and optional links to a counterparty, a primary document and a
 * cash-flow category. It is soft-deletable through IsDeleted and DeletedAt.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Domain
{
    public class BankTransaction : ISoftDeletable
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public Company Company { get; set; } = null!;
        public int? BankAccountId { get; set; }
        public BankAccount? BankAccount { get; set; }

        /// <summary>
        /// Nullable, so a line can be saved without an identifier from its source.
        /// </summary>
        public string? ExternalTransactionId { get; set; }

        /// <summary>
        /// Валовий оборот по рядку виписки: для надходжень — сума разом із комісією банку.
        /// </summary>
                [NotMapped]
        public decimal GrossAmount => Direction == TransactionDirection.Income
            ? Amount + FeeAmount
            : Amount;
        public DateTime TransactionDate { get; set; } = DateTime.Today;
        /// <summary>
        /// Defaults to Income, so a new transaction counts its fee in GrossAmount unless Direction
        /// is changed.
        /// </summary>
        public TransactionDirection Direction { get; set; } = TransactionDirection.Income;

        [Column(TypeName = "decimal(18,2)")]
        public decimal Amount { get; set; } = 0.00m;

        /// <summary>
        /// FeeAmount enters GrossAmount only for Income: Amount 1000 with FeeAmount 15 gives 1015.
        /// For an Expense, GrossAmount stays at Amount and the fee is ignored.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal FeeAmount { get; set; } = 0.00m;

        public string CounterpartyName { get; set; } = string.Empty;
        public string CounterpartyTaxId { get; set; } = string.Empty;
        public string CounterpartyIban { get; set; } = string.Empty;
        public string Purpose { get; set; } = string.Empty;

        public int? CounterpartyId { get; set; }
        public Counterparty? Counterparty { get; set; }

        public int? PrimaryDocumentId { get; set; }
        public PrimaryDocument? PrimaryDocument { get; set; }

        public int? CashFlowCategoryId { get; set; }
        public CashFlowCategory? CashFlowCategory { get; set; }
        public BankTransactionStatus Status { get; set; } = BankTransactionStatus.New;
        /// <summary>
        /// ImportedAt is in UTC, while TransactionDate defaults to the local date.
        /// </summary>
        public DateTime ImportedAt { get; set; } = DateTime.UtcNow;

        public bool IsDeleted { get; set; } = false;
        public DateTime? DeletedAt { get; set; } = null;
    }
}
