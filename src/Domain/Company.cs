/*
 * Models a company, either a Fop or a legal entity, with tax settings, bank accounts and contacts,
 * and derives display names and contacts from CompanyType. For a Fop, names and contacts come from
 * the linked Person when it has them, and LegalForm is ignored. For other types, Name, LegalForm
 * or CustomLegalForm and the company's own fields are used. The derived properties are NotMapped
 * and are computed on each read.
 */
using ElbeDor.Domain.Enums;
using ElbeDor.Helpers;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ElbeDor.Domain
{
    public class Company
    {
        public int Id { get; set; }
        public string? CustomLegalForm { get; set; }
        public int? PersonId { get; set; }
        public Person? Person { get; set; }
        public CompanyType CompanyType { get; set; } = CompanyType.Fop;
        public LegalEntityForm LegalForm { get; set; } = LegalEntityForm.Tov;

        [Required]
        public string Name { get; set; } = string.Empty;

        [Required]
        public string TaxId { get; set; } = string.Empty;

        public DateTime? RegistrationDate { get; set; } = DateTime.Today;
        public TaxSystemType TaxSystem { get; set; } = TaxSystemType.SingleTaxGroup2;

        public List<BankAccount> BankAccounts { get; set; } = new List<BankAccount>();

        public string? DirectorPosition { get; set; }
        public string? DocumentPrefix { get; set; }
        public string? Address { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? TaxOffice { get; set; }
        public bool HasVat { get; set; } = false;
        public CashRoundingType CashRounding { get; set; } = CashRoundingType.RoundTo1Hryvnia;
        public DateTime? PeriodLockDate { get; set; }
        public bool IsArchived { get; set; } = false;
        public DateTime? ArchivedAt { get; set; }

        [NotMapped]
        public string DisplayTitle
        {
            get
            {
                // A Fop takes the Person's FullName only if Person is loaded and the name is not
                // blank. Otherwise, and for every other type, Name is used.
                if (CompanyType == CompanyType.Fop && Person != null && !string.IsNullOrWhiteSpace(Person.FullName))
                    return Person.FullName;

                return Name;
            }
        }

        [NotMapped]
        public string FullName => DisplayTitle;

        [NotMapped]
        public string ShortPrefix
        {
            get
            {
                if (CompanyType == CompanyType.Fop)
                    return EnumDisplayExtensions.ToShortPrefix(CompanyType.Fop);

                // CustomLegalForm applies only with LegalForm Other and a non-blank value. It is
                // trimmed and uppercased here, but FullPrefix keeps its own case.
                if (LegalForm == LegalEntityForm.Other && !string.IsNullOrWhiteSpace(CustomLegalForm))
                    return CustomLegalForm.Trim().ToUpperInvariant();

                return EnumDisplayExtensions.ToShortPrefix(LegalForm);
            }
        }

        [NotMapped]
        public string FullPrefix
        {
            get
            {
                if (CompanyType == CompanyType.Fop)
                    return EnumDisplayExtensions.ToFullLegalPrefix(CompanyType.Fop);

                if (LegalForm == LegalEntityForm.Other && !string.IsNullOrWhiteSpace(CustomLegalForm))
                    return CustomLegalForm.Trim();

                return EnumDisplayExtensions.ToFullLegalPrefix(LegalForm);
            }
        }
        [NotMapped]
        public string ShortLegalName
        {
            get
            {
                // Trim removes the stray space when the prefix is empty. Example: LegalForm Other,
                // CustomLegalForm " pp " and Name "Alfa" give "PP «Alfa»".
                if (CompanyType == CompanyType.Fop)
                    return $"{ShortPrefix} {DisplayTitle}".Trim();

                return $"{ShortPrefix} «{Name}»".Trim();
            }
        }

        [NotMapped]
        public string FullLegalName
        {
            get
            {
                if (CompanyType == CompanyType.Fop)
                    return $"{FullPrefix} {DisplayTitle}".Trim();

                return $"{FullPrefix} «{Name}»".Trim();
            }
        }

        /// <summary>
        /// The ?? operator falls back only on null, so a Fop whose Person has an empty Address
        /// shows that empty value rather than the company's Address. The phone and email properties
        /// behave the same way.
        /// </summary>
        [NotMapped]
        public string DisplayAddress => CompanyType == CompanyType.Fop
            ? (Person?.Address ?? Address ?? string.Empty)
            : (Address ?? string.Empty);

        [NotMapped]
        public string DisplayPhone => CompanyType == CompanyType.Fop
            ? (Person?.Phone ?? Phone ?? string.Empty)
            : (Phone ?? string.Empty);

        [NotMapped]
        public string DisplayEmail => CompanyType == CompanyType.Fop
            ? (Person?.Email ?? Email ?? string.Empty)
            : (Email ?? string.Empty);

        /// <summary>
        /// Not stored, so it stays 0 unless code sets it on the loaded object.
        /// </summary>
        [NotMapped]
        public int ActiveEmployeesCount { get; set; } = 0;
    }
}
