/*
 * Entity holding a natural person's name parts, tax number, birth date, gender, contacts and
 * identity document details.
 */
using ElbeDor.Domain.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace ElbeDor.Domain
{
    /// <summary>
    /// A natural person: the owner of a FOP, an employee or a counterparty.
    /// </summary>
    public class Person
    {
        public int Id { get; set; }
        public string LastName { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string? Patronymic { get; set; }

        /// <summary>
        /// Computed and not stored. Trim removes the trailing space when Patronymic is null, so
        /// "Шевченко Тарас " becomes "Шевченко Тарас".
        /// </summary>
        [NotMapped]
        public string FullName => $"{LastName} {FirstName} {Patronymic}".Trim();

        public string TaxId { get; set; } = string.Empty;
        public DateTime? BirthDate { get; set; }
        /// <summary>
        /// A new record defaults to Male, and PassportType below defaults to IdCard.
        /// </summary>
        public Gender Gender { get; set; } = Gender.Male;
        public string? Citizenship { get; set; }
        public string? Address { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public PassportType PassportType { get; set; } = PassportType.IdCard;
        public string? PassportSeriesNumber { get; set; }
        public string? PassportIssuedBy { get; set; }
        public DateTime? PassportIssueDate { get; set; }
        public string? Unzr { get; set; }
    }
}
