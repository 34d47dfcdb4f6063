/*
 * Tab indices of the company form, from zero: Main through Kved.
 */
namespace ElbeDor.Domain.Enums;
public enum CompanyFormTab
{
    Main = 0,
    Tax = 1,
    Bank = 2,
    Kved = 3
}
