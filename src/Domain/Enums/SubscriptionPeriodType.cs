/*
 * Subscription billing period; values start at 1, so zero is unnamed.
 */
namespace ElbeDor.Domain.Enums;
public enum SubscriptionPeriodType
{
    Monthly = 1,
    Yearly = 2
}
