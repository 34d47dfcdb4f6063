/*
 * Ties a CashFlowCategory to matching criteria: a keyword, a counterparty link, or a counterparty
 * tax id or name. RuleType, ByKeyword by default, names the kind of rule, and CategoryId is always
 * required.
 */
namespace ElbeDor.Domain;

public class CategoryRule
{
    public int Id { get; set; }
    public int? CompanyId { get; set; }

    public int? CounterpartyId { get; set; }
    public Counterparty? Counterparty { get; set; }

    public string? CounterpartyTaxId { get; set; }
    public string? CounterpartyName { get; set; }
    public CategoryRuleType RuleType { get; set; } = CategoryRuleType.ByKeyword;
    public string Keyword { get; set; } = string.Empty;

    public int CategoryId { get; set; }
    public CashFlowCategory Category { get; set; } = null!;
}
