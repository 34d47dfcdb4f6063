/*
 * Describes a job for a company, with optional links to a Profession and its code. The text is
 * held both in sections and as one Content string.
 */
namespace ElbeDor.Domain
{
    public class JobDescription
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public Company? Company { get; set; }
        /// <summary>
        /// CompanyId is required, but ProfessionId may be null, so a description can exist without
        /// a linked profession.
        /// </summary>
        public int? ProfessionId { get; set; }
        public Profession? Profession { get; set; }

        public string? Position { get; set; }
        public string? ProfessionCode { get; set; }
        public string Title { get; set; } = string.Empty;
        public string GeneralTerms { get; set; } = string.Empty;
        public string Duties { get; set; } = string.Empty;
        public string Rights { get; set; } = string.Empty;
        public string Responsibilities { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
    }
}
