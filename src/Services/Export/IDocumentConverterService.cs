namespace ElbeDor.Services.Export;

public interface IDocumentConverterService
{
    /// <summary>
    /// Конвертує DOCX файл у PDF. Повертає шлях до згенерованого PDF.
    /// </summary>
    string ConvertDocxToPdf(string docxPath, string? outputPdfPath = null);

    /// <summary>
    /// Конвертує Excel файл у PDF. Повертає шлях до згенерованого PDF.
    /// </summary>
    string ConvertXlsxToPdf(string xlsxPath, string? outputPdfPath = null);
}
