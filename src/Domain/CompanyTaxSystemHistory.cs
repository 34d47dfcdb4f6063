/*
 * Records a tax system and VAT flag for a company from StartDate onward. EndDate is nullable, so a
 * record may have no end. ReasonNote is capped at 500 characters, and both timestamps default to
 * UTC now.
 */
using ElbeDor.Domain.Enums;
using System.ComponentModel.DataAnnotations;

namespace ElbeDor.Domain;

public class CompanyTaxSystemHistory
{
    public int Id { get; set; }
    public int CompanyId { get; set; }
    public Company Company { get; set; } = null!;
    public TaxSystemType TaxSystem { get; set; } = TaxSystemType.SingleTaxGroup2;
    public bool HasVat { get; set; }
    public DateTime StartDate { get; set; } = DateTime.UtcNow;
    public DateTime? EndDate { get; set; }
    [MaxLength(500)]
    public string? ReasonNote { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
