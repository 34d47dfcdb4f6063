namespace ElbeDor.Domain
{
    /// <summary>
    /// An activity class of the KVED classifier (ДК 009), e.g. "62.01".
    /// </summary>
    public class Kved
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
