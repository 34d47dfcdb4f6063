/*
 * One parsed nomenclature row shown for review before import. It defaults to selected, typed as a
 * product, with unit "шт" and zero price. ExistingId and OldPrice stay null until a stored match
 * supplies them.
 */
using ElbeDor.Domain.Enums;

namespace ElbeDor.Services.NomenclatureParsers;

public class NomenclaturePreviewItemDto {
    public bool IsSelected { get; set; } = true;
    public string Name { get; set; } = string.Empty;
    public NomenclatureType Type { get; set; } = NomenclatureType.Product;
    public string Unit { get; set; } = "шт";
    public decimal Price { get; set; } = 0.00m;
    public string? Category { get; set; }
    public string? Article { get; set; }
    public string? ClassifierCode { get; set; }

    // Флаги стану перевірки з базою
    public bool ExistsInDb { get; set; }
    public int? ExistingId { get; set; }
    public decimal? OldPrice { get; set; }
}
