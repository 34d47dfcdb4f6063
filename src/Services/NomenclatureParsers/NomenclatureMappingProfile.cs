/*
 * Holds row and column positions for reading a nomenclature table. The header defaults to row 0,
 * with data from row 1, and every column position starts at -1 until it is assigned.
 */
namespace ElbeDor.Services.NomenclatureParsers;

public class NomenclatureMappingProfile {
    public int HeaderRowIndex { get; set; }
    public int DataStartRowIndex { get; set; } = 1;
    public int ColName { get; set; } = -1;
    public int ColPrice { get; set; } = -1;
    public int ColUnit { get; set; } = -1;
    public int ColCategory { get; set; } = -1;
    public int ColArticle { get; set; } = -1;
    public int ColClassifierCode { get; set; } = -1;
    public int ColType { get; set; } = -1;
}
