/*
 * Bank transaction direction, matching the AppConstants text values except All.
 */
namespace ElbeDor.Domain.Enums;


public enum TransactionDirection
{
    Income = 1, // Прихід
    Expense = 2 // Розхід
}
