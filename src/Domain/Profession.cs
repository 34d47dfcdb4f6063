namespace ElbeDor.Domain
{
    /// <summary>
    /// An entry of the classifier of professions (ДК 003).
    /// </summary>
    public class Profession
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
