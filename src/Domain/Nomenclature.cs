/*
 * Defines a product or service item in the catalogue. It has an optional company and folder, a
 * unit, a base price, a VAT flag and an archive flag.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Domain
{
    public class Nomenclature
    {
        public int Id { get; set; }

        public int? CompanyId { get; set; }
        public Company? Company { get; set; }

        public int? CategoryId { get; set; }
        public NomenclatureCategory? Category { get; set; }


        public string Name { get; set; } = string.Empty;
        public NomenclatureType Type { get; set; } = NomenclatureType.Product;
        public string Unit { get; set; } = "шт";
        

        /// <summary>
        /// A decimal(18,2) column keeps two decimal places, so prices are stored to the kopiyka.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal BasePrice { get; set; } = 0.00M;

        /// <summary>
        /// The default is the server's local time at the moment the object is constructed.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public bool HasVat { get; set; } = false;


        public string? ClassifierCode { get; set; }
        public string? Article { get; set; }
        public bool IsArchived { get; set; } = false;
    }
}
