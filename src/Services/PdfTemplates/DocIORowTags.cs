using Syncfusion.DocIO.DLS;

namespace ElbeDor.Services.PdfTemplates;

/// <summary>
/// Finds and fills the {{...}} tags of one table row: the month rows the certificates clone.
/// </summary>
internal static class DocIORowTags
{
    internal static bool RowContainsTag(WTableRow row, string tag)
    {
        foreach (WTableCell cell in row.Cells)
            foreach (WParagraph paragraph in cell.Paragraphs)
                if (paragraph.Text.Contains(tag)) return true;
        return false;
    }

    internal static void ReplaceTagInRow(WTableRow row, string tag, string value)
    {
        foreach (WTableCell cell in row.Cells)
            foreach (WParagraph paragraph in cell.Paragraphs)
                paragraph.Replace(tag, value, false, false);
    }
}
