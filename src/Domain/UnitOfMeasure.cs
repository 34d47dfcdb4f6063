using ElbeDor.Domain.Enums;

namespace ElbeDor.Domain
{
    /// <summary>
    /// A unit from the classifier of units of measure; shared by all companies.
    /// </summary>
    public class UnitOfMeasure
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Symbol { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public UnitAppliesTo AppliesTo { get; set; } = UnitAppliesTo.All;
        public bool IsActive { get; set; } = true;
        public int SortOrder { get; set; }
    }
}
