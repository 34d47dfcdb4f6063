namespace ElbeDor.Domain.Enums;
public enum CounterpartyRole
{
    /// <summary>
    /// Universal covers both Customer and Supplier. Filters by role need to include it.
    /// </summary>
    Universal = 1, // Покупець + Постачальник
    Customer = 2, // Покупець
    Supplier = 3, // Постачальник
    Internal = 4 // Внутрішній
}
