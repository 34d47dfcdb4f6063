/*
 * Entity that ties one generated HR document to its company and, where there is one, an employee.
 * It stores the document's type, number, dates, status and cancellation flag.
 */
using ElbeDor.Domain.Enums;

namespace ElbeDor.Domain
{
    /// <summary>
    /// An HR document in the register; the Snapshot fields keep the employee and company data as
    /// they were when the document was made.
    /// </summary>
    public class GeneratedDocument
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public Company? Company { get; set; }
        /// <summary>
        /// Nullable, so a document does not have to concern an employee.
        /// </summary>
        public int? EmployeeId { get; set; }
        public Employee? Employee { get; set; }

        public DocumentType Type { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public string DocumentName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the UTC moment the object is constructed, not to local time.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? EffectiveDate { get; set; }
        public int? DurationDays { get; set; }
        public string? Notes { get; set; }
        public string? DismissalReasonText { get; set; }
        /// <summary>
        /// A new document starts as Created; cancellation is kept in IsCancelled, apart from
        /// Status.
        /// </summary>
        public HrDocumentStatus Status { get; set; } = HrDocumentStatus.Created;
        public bool IsCancelled { get; set; }

        public string? SnapshotLastName { get; set; }
        public string? SnapshotFirstName { get; set; }
        public string? SnapshotPatronymic { get; set; }
        public string? SnapshotFullName { get; set; }
        public string? SnapshotGender { get; set; }
        public string? SnapshotAddress { get; set; }
        public string? SnapshotPassportInfo { get; set; }
        public string? SnapshotTaxId { get; set; }
        public string? SnapshotPosition { get; set; }
        public string? SnapshotProfessionCode { get; set; }
        /// <summary>
        /// Salary and work rate are nullable, so a missing value stays distinct from zero.
        /// </summary>
        public decimal? SnapshotSalary { get; set; }
        public decimal? SnapshotWorkRate { get; set; }
        public string? SnapshotCompanyName { get; set; }
        public string? SnapshotCompanyTaxId { get; set; }
        public string? SnapshotDirectorName { get; set; }
        public string? SnapshotDirectorPosition { get; set; }
    }
}
