/*
 * Defines a company's bank account entity with its sync settings, and a form model that carries
 * the same editable fields.
 */
using ElbeDor.Domain.Enums;
using System.ComponentModel.DataAnnotations;

namespace ElbeDor.Domain;

public class BankAccount
{
    public int Id { get; set; }
    public int CompanyId { get; set; }
    public Company Company { get; set; } = null!;

    [Required]
    public string Iban { get; set; } = string.Empty;
    public string BankName { get; set; } = string.Empty;
    public string Mfo { get; set; } = string.Empty;
    /// <summary>
    /// Currency defaults to "UAH" in both classes when no value is set.
    /// </summary>
    public string Currency { get; set; } = "UAH";
    public bool IsPrimary { get; set; }

    public BankSyncType BankSyncType { get; set; }
    public string? ApiToken { get; set; }
    public string? ExternalAccountId { get; set; }
    public DateTime? LastSyncAt { get; set; }
}

/// <summary>
/// This model has no Id, CompanyId, Company or LastSyncAt, so those values exist only on the
/// BankAccount entity.
/// </summary>
public class BankAccountModel
{
    public string Iban { get; set; } = string.Empty;
    public string BankName { get; set; } = string.Empty;
    public string Mfo { get; set; } = string.Empty;
    public string Currency { get; set; } = "UAH";
    public bool IsPrimary { get; set; }
    public BankSyncType BankSyncType { get; set; }
    public string? ApiToken { get; set; }
    public string? ExternalAccountId { get; set; }
}
