/*
 * Two tabs, vacations and sick leaves, indexed from zero.
 */
namespace ElbeDor.Domain.Enums;
public enum VacationsSickLeavesTab
{
    Vacations = 0,
    SickLeaves = 1
}
