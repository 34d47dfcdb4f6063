/*
 * Picks the income book Excel generator by the company's tax system. The general system uses the
 * general book, both group 3 rates use the daily book, and groups 1 and 2 and any other value use
 * the single tax book. GenerateExcelFileAsync returns the produced file's path, while
 * GenerateAndOpenExcelAsync delegates the generate-and-open step using the same routing.
 */
using System.Threading.Tasks;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums; // Для TaxSystemType

namespace ElbeDor.Services.PdfTemplates
{
    public static class IncomeBookExcelService
    {
        public static async Task<string> GenerateExcelFileAsync(Company company, int year, IncomeBookResultDto data)
        {
            // The company must be non-null, because TaxSystem is read directly and a null would
            // throw.
            return company.TaxSystem switch
            {
                TaxSystemType.General => await GeneralTaxBookExcelService.GenerateFileAsync(company, year, data),
                TaxSystemType.SingleTaxGroup3_5Pct or TaxSystemType.SingleTaxGroup3_3Pct => await SingleTaxDailyBookExcelService.GenerateFileAsync(company, year, data),
                TaxSystemType.SingleTaxGroup1 or TaxSystemType.SingleTaxGroup2 => await SingleTaxBookExcelService.GenerateFileAsync(company, year, data),
                _ => await SingleTaxBookExcelService.GenerateFileAsync(company, year, data)
            };
        }

        public static async Task GenerateAndOpenExcelAsync(Company company, int year, IncomeBookResultDto data)
        {
            switch (company.TaxSystem)
            {
                case TaxSystemType.General:
                    await GeneralTaxBookExcelService.GenerateAndOpenAsync(company, year, data);
                    break;
                case TaxSystemType.SingleTaxGroup3_5Pct:
                case TaxSystemType.SingleTaxGroup3_3Pct:
                    await SingleTaxDailyBookExcelService.GenerateAndOpenAsync(company, year, data);
                    break;
                // Groups 1 and 2 share the default branch, so new tax system values also land
                // here.
                case TaxSystemType.SingleTaxGroup1:
                case TaxSystemType.SingleTaxGroup2:
                default:
                    await SingleTaxBookExcelService.GenerateAndOpenAsync(company, year, data);
                    break;
            }
        }
    }
}
