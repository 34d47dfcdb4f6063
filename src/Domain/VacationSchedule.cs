/*
 * Entity for one absence period of an employee. It holds the leave type, dates, day count, year,
 * status and pay amounts, plus optional links to the application and order documents.
 */
using ElbeDor.Domain.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace ElbeDor.Domain
{
    /// <summary>
    /// A vacation (or another absence kept with vacations), linked to its application and order.
    /// </summary>
    public class VacationSchedule
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public int EmployeeId { get; set; }
        public Employee? Employee { get; set; }
        public LeaveType LeaveType { get; set; } = LeaveType.AnnualPaid;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int DaysCount { get; set; }
        public int Year { get; set; }

        public int? ApplicationDocumentId { get; set; }
        public GeneratedDocument? ApplicationDocument { get; set; }
        public int? OrderDocumentId { get; set; }
        public GeneratedDocument? OrderDocument { get; set; }
        public string? OrderNumber { get; set; }
        public DateTime? OrderDate { get; set; }

        /// <summary>
        /// A new record starts as Draft, and LeaveType above defaults to AnnualPaid.
        /// </summary>
        public VacationStatus Status { get; set; } = VacationStatus.Draft;
        public string? ReasonNote { get; set; }
        public decimal AverageDailySalary { get; set; }
        public decimal TotalAmount { get; set; }

        /// <summary>
        /// Computed and not stored: it is true only for UnpaidAgreement and UnpaidMandatory.
        /// </summary>
        [NotMapped]
        public bool IsUnpaid => LeaveType is LeaveType.UnpaidAgreement or LeaveType.UnpaidMandatory;
    }
}
