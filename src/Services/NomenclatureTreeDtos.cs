namespace ElbeDor.Services
{
    /// <summary>
    /// A category in the nomenclature tree with its item counts (TotalItemsCount includes the
    /// subcategories).
    /// </summary>
    public class CategoryTreeNodeDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int? ParentId { get; set; }
        public int DirectItemsCount { get; set; }
        public int TotalItemsCount { get; set; }
        public int Level { get; set; }
        public bool IsExpanded { get; set; }
        public List<CategoryTreeNodeDto> Children { get; set; } = new();
    }

    /// <summary>
    /// A category as a row of a flat list, with its path from the root.
    /// </summary>
    public class CategoryFlatItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public int Level { get; set; }
        public int? ParentId { get; set; }
    }

    /// <summary>
    /// A step of the category path; a null Id is the root.
    /// </summary>
    public class BreadcrumbDto
    {
        public int? Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
