/*
 * Data carriers for bank synchronisation. ExternalAccountDto and ExternalTransactionDto hold what
 * a provider returns, and BankTransactionPreviewDto holds one transaction for selection, with the
 * ids it is matched to and its import status.
 */
using System;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Services.BankSync.Dtos
{
    public class BankTransactionPreviewDto
    {
        public string? ExternalTransactionId { get; set; }
        public int? BankAccountId { get; set; }
        public DateTime TransactionDate { get; set; }
        public TransactionDirection Direction { get; set; } = TransactionDirection.Income;
        
        public decimal Amount { get; set; }
        public decimal FeeAmount { get; set; } = 0.00m;
        
        /// <summary>
        /// For income the fee is added back, so Amount 980 with FeeAmount 20 gives 1000; for
        /// expense GrossAmount equals Amount and the fee is ignored.
        /// </summary>
        public decimal GrossAmount => Direction == TransactionDirection.Income 
            ? Amount + FeeAmount 
            : Amount;

        public string? Purpose { get; set; }
        public string? CounterpartyName { get; set; }
        public string? CounterpartyTaxId { get; set; }
        public string? CounterpartyIban { get; set; }

        public int? CounterpartyId { get; set; }
        public int? CashFlowCategoryId { get; set; }

        public bool IsDuplicate { get; set; }
        /// <summary>
        /// A new preview starts selected and ReadyToImport; setting IsDuplicate does not change
        /// either of these by itself.
        /// </summary>
        public bool IsSelected { get; set; } = true;
        public BankTransactionStatus Status { get; set; } = BankTransactionStatus.ReadyToImport;
    }

    public class ExternalAccountDto
    {
        public string Id { get; set; } = string.Empty;
        public string Iban { get; set; } = string.Empty;
        public string Currency { get; set; } = "UAH";
        public decimal Balance { get; set; }
        public string Description { get; set; } = string.Empty;
    }

    public class ExternalTransactionDto
    {
        public string Id { get; set; } = string.Empty;
        public DateTime Time { get; set; }
        public TransactionDirection Direction { get; set; } = TransactionDirection.Income;
        public decimal Amount { get; set; }
        public string Description { get; set; } = string.Empty;
        public string CounterpartyName { get; set; } = string.Empty;
        public string CounterpartyTaxId { get; set; } = string.Empty;
        public string CounterpartyIban { get; set; } = string.Empty;
    }
}
