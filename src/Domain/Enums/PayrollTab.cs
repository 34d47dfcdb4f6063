/*
 * Payroll screen tabs, indexed from zero, Dashboard first and Statement last.
 */
namespace ElbeDor.Domain.Enums;
public enum PayrollTab
{
    Dashboard = 0,
    Timesheet = 1,
    Salary = 2,
    Payslip = 3,
    Statement = 4
}
