namespace ElbeDor.Domain
{
    /// <summary>
    /// A company's warehouse; the default one is created when first needed.
    /// </summary>
    public class Warehouse
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
