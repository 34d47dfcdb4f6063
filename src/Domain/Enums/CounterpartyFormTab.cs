/*
 * Tab indices of the counterparty form, from zero: Main, Tax, Bank.
 */
namespace ElbeDor.Domain.Enums;
public enum CounterpartyFormTab
{
    Main = 0,
    Tax = 1,
    Bank = 2
}
