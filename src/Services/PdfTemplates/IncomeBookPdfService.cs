using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using System.IO;
using System.Threading.Tasks;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.Export; // Наш SyncfusionDocumentConverterService

namespace ElbeDor.Services.PdfTemplates
{
    /// <summary>
    /// Builds the income book as Excel, converts it to PDF beside it and opens it in the system
    /// viewer.
    /// </summary>
    public static class IncomeBookPdfService
    {
        public static async Task GenerateAndOpenPdfAsync(Company company, int year, IncomeBookResultDto data)
        {
            // 1. Генеруємо Excel-файл (він збережеться у тимчасову папку)
            string excelFile = await IncomeBookExcelService.GenerateExcelFileAsync(company, year, data);

            // Перевіряємо, чи файл реально існує, перш ніж конвертувати
            if (!File.Exists(excelFile))
            {
                // Fails early rather than letting the converter report a missing source.
                throw new FileNotFoundException($"Файл Excel для конвертації не знайдено: {excelFile}");
            }

            // The PDF reuses the Excel path with a new extension, so an earlier PDF of the same
            // name is overwritten.
            string pdfFile = Path.ChangeExtension(excelFile, ".pdf");

            // 2. Конвертуємо однаково для ВСІХ систем (ОСНО, 3 та 2)
            var pdfService = new SyncfusionDocumentConverterService();
            pdfService.ConvertXlsxToPdf(excelFile, pdfFile);

            // 3. Визначаємо заголовок вікна попереднього перегляду
            string title = company.TaxSystem switch
            {
                TaxSystemType.General => $"Книга обліку доходів і витрат ФОП ({year})",
                TaxSystemType.SingleTaxGroup3_5Pct or TaxSystemType.SingleTaxGroup3_3Pct => $"Книга обліку доходів ФОП 3 група ({year})",
                _ => $"Книга обліку доходів ФОП ({year})"
            };

            // 4. Відкриваємо готовий PDF-документ системним переглядачем
            await Launcher.Default.OpenAsync(new OpenFileRequest
            {
                Title = title,
                File = new ReadOnlyFile(pdfFile)
            });
        }
    }
}
