/*
 * Holds the result of a bank import: a new-company flag, a detected Company or suggested company
 * details, and previews of the transactions.
 */
using System.Collections.Generic;
using ElbeDor.Domain;
using ElbeDor.Services.BankSync.Dtos;

namespace ElbeDor.Services;

public class BankImportResultDto
{
    public bool IsNewCompanyDetected { get; set; }
    public Company? DetectedCompany { get; set; }
    public string SuggestedTaxId { get; set; } = "";
    public string SuggestedName { get; set; } = "";
    public string SuggestedIban { get; set; } = "";
    public string SuggestedBankName { get; set; } = "";
    public string SuggestedMfo { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so it needs no null check unless a caller assigns null.
    /// </summary>
    public List<BankTransactionPreviewDto> Transactions { get; set; } = new();
}
