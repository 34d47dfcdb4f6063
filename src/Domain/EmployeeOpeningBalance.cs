namespace ElbeDor.Domain
{
    /// <summary>
    /// Vacation days an employee used before the program was used.
    /// </summary>
    public class EmployeeOpeningBalance
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public int EmployeeId { get; set; }
        public int PriorUsedVacationDays { get; set; }
    }
}
