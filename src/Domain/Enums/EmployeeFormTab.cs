/*
 * Tab indices of the employee form, from zero: Personal through Alimony.
 */
namespace ElbeDor.Domain.Enums;
public enum EmployeeFormTab
{
    Personal = 0,
    Job = 1,
    Passport = 2,
    Alimony = 3
}
