using ElbeDor.Domain;
using System.Threading.Tasks;

namespace ElbeDor.Services.PdfTemplates;

/// <summary>
/// Генерація рахунку на оплату (та інших первинних документів без власного шаблону) у форматі
/// Excel (.xlsx) з шаблону Templates/InvoiceTemplate.xlsx; теги ті самі, що й у видатковій накладній.
/// </summary>
public static class InvoiceExcelService
{
    public static Task<string> GenerateAsync(PrimaryDocument doc) => WaybillExcelService.GenerateAsync(doc, "InvoiceTemplate.xlsx", "Рахунок");
}
