namespace ElbeDor.Domain
{
    /// <summary>
    /// Gross salary of a month before the program was used, for average-pay calculations.
    /// </summary>
    public class EmployeeSalaryHistory
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public int EmployeeId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public int CalendarDays { get; set; }
        public decimal GrossSalary { get; set; }
    }
}
