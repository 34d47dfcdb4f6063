/*
 * Carries one company's total income over a start-to-end window, along with whether it already
 * pays VAT.
 */
using System.ComponentModel.DataAnnotations;
using ElbeDor.Domain;

namespace ElbeDor.Services;

public class Rolling12MonthsVatDto
{
    public int CompanyId { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public decimal TotalIncome { get; set; }
    public bool IsAlreadyVatPayer { get; set; }
}
