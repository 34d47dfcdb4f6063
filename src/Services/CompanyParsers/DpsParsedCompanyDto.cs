using ElbeDor.Domain;

namespace ElbeDor.Services.CompanyParsers;

/// <summary>
/// Структура результату парсингу картки контрагента з державного реєстру ДПС.
/// </summary>
public class DpsParsedCompanyDto
{
    public Company Company { get; set; } = new();
    public Person Person { get; set; } = new();
    public List<BankAccount> BankAccounts { get; set; } = new();
    public List<string> KvedCodes { get; set; } = new();
    /// <summary>
    /// Holds one code apart from the KvedCodes list, and may be null.
    /// </summary>
    public string? PrimaryKvedCode { get; set; }
}
