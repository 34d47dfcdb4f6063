/*
 * Builds an inventory act as an .xlsx workbook from a primary document and saves it in the temp
 * folder, returning the path. A titled header block comes first, then a bordered item table, then
 * a bold total row. The code runs synchronously and its result is wrapped in a completed task.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ElbeDor.Domain;
using ClosedXML.Excel; // ClosedXML для роботи з Excel

namespace ElbeDor.Services.PdfTemplates
{
    public static class InventoryActExcelService
    {
        /// <summary>
        /// Nothing is awaited, so the whole workbook is built and saved on the calling thread
        /// before the completed task is returned.
        /// </summary>
        public static async Task<string> GenerateAsync(PrimaryDocument doc)
        {
            using var workbook = new XLWorkbook();

            var ws = workbook.Worksheets.Add("Інвентаризація");

            // Заголовок
            ws.Cell("A1").Value = "Акт інвентаризації (Переоблік) № " + doc.DocNumber;
            ws.Cell("A1").Style.Font.Bold = true;
            ws.Cell("A1").Style.Font.FontSize = 14;
            ws.Range("A1:F1").Merge();

            ws.Cell("A2").Value = $"від {doc.DocDate:dd.MM.yyyy} р.";
            ws.Range("A2:F2").Merge();

            ws.Cell("A4").Value = "Підприємство:";
            // A null company or null notes falls back to fixed default text instead of leaving the
            // cell empty.
            ws.Cell("B4").Value = doc.Company?.Name ?? "Внутрішній облік";
            ws.Cell("B4").Style.Font.Bold = true;

            ws.Cell("A5").Value = "Підстава/Коментар:";
            ws.Cell("B5").Value = doc.Notes ?? "Планова інвентаризація складу";

            // Шапка таблиці
            ws.Cell("A7").Value = "№";
            ws.Cell("B7").Value = "Найменування товару";
            ws.Cell("C7").Value = "Од. вим.";
            ws.Cell("D7").Value = "Фактична к-ть";
            ws.Cell("E7").Value = "Облікова ціна (грн)";
            ws.Cell("F7").Value = "Фактична сума (грн)";

            var headerRange = ws.Range("A7:F7");
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#E9ECEF");
            headerRange.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
            headerRange.Style.Border.SetInsideBorder(XLBorderStyleValues.Thin);

            // Item rows start on row 8, directly under the header on row 7. The counter numbers
            // the items from 1.
            int row = 8;
            int index = 1;
            foreach (var item in doc.Items)
            {
                ws.Cell(row, 1).Value = index++;
                ws.Cell(row, 2).Value = item.Name;
                ws.Cell(row, 3).Value = item.Unit;
                ws.Cell(row, 4).Value = item.Quantity;
                ws.Cell(row, 4).Style.NumberFormat.Format = "0.000";
                ws.Cell(row, 5).Value = item.Price;
                ws.Cell(row, 5).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 6).Value = item.LineTotal;
                ws.Cell(row, 6).Style.NumberFormat.Format = "#,##0.00";
                row++;
            }

            // Рамки для даних
            var dataRange = ws.Range(7, 1, row - 1, 6);
            dataRange.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
            dataRange.Style.Border.SetInsideBorder(XLBorderStyleValues.Thin);

            // Підсумок
            ws.Cell(row + 1, 5).Value = "Всього за актом:";
            ws.Cell(row + 1, 5).Style.Font.Bold = true;
            // The total is the document's stored amount, not a sum of the line totals written
            // above.
            ws.Cell(row + 1, 6).Value = doc.TotalAmount;
            ws.Cell(row + 1, 6).Style.Font.Bold = true;
            ws.Cell(row + 1, 6).Style.NumberFormat.Format = "#,##0.00";

            ws.Column(1).Width = 5;
            ws.Column(2).Width = 45;
            ws.Column(3).Width = 10;
            ws.Column(4).Width = 15;
            ws.Column(5).Width = 20;
            ws.Column(6).Width = 20;

            // Slashes and spaces in the number become underscores to give a valid file name. The
            // same number therefore always maps to the same path.
            string outPath = Path.Combine(Path.GetTempPath(), $"InventoryAct_{doc.DocNumber.Replace("/", "_").Replace(" ", "_")}.xlsx");
            workbook.SaveAs(outPath);

            return await Task.FromResult(outPath);
        }
    }
}
