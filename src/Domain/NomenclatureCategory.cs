/*
 * Models a per-company folder tree for catalogue items, with each folder linking to its parent,
 * its child folders and the items it holds.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ElbeDor.Domain
{
    public class NomenclatureCategory
    {
        public int Id { get; set; }


        public int CompanyId { get; set; }
        public Company? Company { get; set; }

        /// <summary>
        /// A null ParentId means the folder has no parent. Children and Items start as empty lists,
        /// never null.
        /// </summary>
        public int? ParentId { get; set; }
        public NomenclatureCategory? Parent { get; set; }


        [Required(ErrorMessage = "Вкажіть назву папки")]
        public string Name { get; set; } = string.Empty;

        public int SortOrder { get; set; } = 0;


        public List<NomenclatureCategory> Children { get; set; } = new();
        public List<Nomenclature> Items { get; set; } = new();
    }
}
