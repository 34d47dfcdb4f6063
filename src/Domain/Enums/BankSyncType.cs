/*
 * Chooses a bank sync provider, with None = 0 as the default.
 */
namespace ElbeDor.Domain.Enums
{
    public enum BankSyncType
    {
        None = 0,
        Monobank = 1,
        PrivatBank = 2
    }
}
