/*
 * Links a company to one Kved entry. IsPrimary marks the primary link and defaults to false.
 */
namespace ElbeDor.Domain;

public class CompanyKved
{
    public int Id { get; set; }

    public int CompanyId { get; set; }
    public Company Company { get; set; } = null!;

    public int KvedId { get; set; }
    public Kved Kved { get; set; } = null!;

    public bool IsPrimary { get; set; } = false;
}
