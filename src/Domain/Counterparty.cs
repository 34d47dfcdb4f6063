/*
 * Describes a counterparty, Fop by default, with tax, bank and contact details, optionally linked
 * to a Person. The display contacts of a LegalEntity use only its own fields. For every other type
 * they prefer the Person's value and fall back to the counterparty's own.
 */
using ElbeDor.Domain.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace ElbeDor.Domain
{
    public class Counterparty
    {
        public int Id { get; set; }
        public int? PersonId { get; set; }
        public Person? Person { get; set; }

        public CounterpartyType Type { get; set; } = CounterpartyType.Fop;
        public string Name { get; set; } = string.Empty;
        public string TaxId { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, yet a new counterparty starts with SingleTaxGroup3_5Pct until it is set to
        /// another value or null.
        /// </summary>
        public TaxSystemType? TaxSystem { get; set; } = TaxSystemType.SingleTaxGroup3_5Pct;
        public CounterpartyRole Role { get; set; } = CounterpartyRole.Universal;
        /// <summary>
        /// CreatedAt uses local time, unlike ImportedAt on BankTransaction, which uses UTC.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public string? Address { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public bool HasVat { get; set; } = false;
        public string? Iban { get; set; }
        public string? BankName { get; set; }
        public string? BankMfo { get; set; }
        public bool IsArchived { get; set; } = false;

        /// <summary>
        /// Example: a Fop whose Person is null or has a null Address shows Address, and "" if that
        /// is null too.
        /// </summary>
        [NotMapped]
        public string DisplayAddress => Type == CounterpartyType.LegalEntity ? Address ?? "" : Person?.Address ?? Address ?? "";

        [NotMapped]
        public string DisplayPhone => Type == CounterpartyType.LegalEntity ? Phone ?? "" : Person?.Phone ?? Phone ?? "";

        [NotMapped]
        public string DisplayEmail => Type == CounterpartyType.LegalEntity ? Email ?? "" : Person?.Email ?? Email ?? "";
    }
}
