/*
 * Settings screen tab indices, eight in all, Profile 0 to AuditLogs 7.
 */
namespace ElbeDor.Domain.Enums;
public enum SettingsTab
{
    Profile = 0,
    Team = 1,
    Subscription = 2,
    Balances = 3,
    Taxes = 4,
    Units = 5,
    Updates = 6,
    AuditLogs = 7
}
