/*
 * Stores one sick-leave certificate with its dates, the split of days between employer and PFU,
 * the average daily salary and the amount for each payer.
 */
namespace ElbeDor.Domain
{
    /// <summary>
    /// A sick-leave certificate: the first days are paid by the employer, the rest by the PFU.
    /// </summary>
    public class SickLeave
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public int EmployeeId { get; set; }
        public Employee? Employee { get; set; }
        public string? CertificateNumber { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// Defaults to 100, so the percentage is held as a whole number rather than as a fraction
        /// such as 1.0.
        /// </summary>
        public decimal SeniorityPercent { get; set; } = 100m;
        public bool HasSeniorityLessThan6Months { get; set; }
        public int TotalDays { get; set; }
        public int EmployerDays { get; set; }
        public int PfuDays { get; set; }
        public decimal AverageDailySalary { get; set; }
        public decimal EmployerAmount { get; set; }
        public decimal PfuAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public string? Description { get; set; }
    }
}
