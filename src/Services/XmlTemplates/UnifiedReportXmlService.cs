/*
 * Builds a quarterly report package as a ZIP archive of XML documents from one UnifiedReportDto.
 * ExportFullReportPackageZipAsync creates the archive and calls a generator for the main form, for
 * each month's Annex 1 and 4-DF records, and for Annex 5 records when there are any. Every
 * generator starts from the shared CreateDeclarRoot header and appends its own DECLARBODY.
 * AddXmlEntryToZip then writes each document into its own archive entry in windows-1251. All form
 * codes take an F or J prefix from IsFop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using ElbeDor.Domain;

namespace ElbeDor.Services.XmlTemplates
{
    /// <summary>
    /// Holds no instance state, so concurrent exports share only the static namespace below.
    /// </summary>
    public class UnifiedReportXmlService
    {
        /// <summary>
        /// Used to qualify the noNamespaceSchemaLocation attribute; the root also declares
        /// xmlns:xsi, so the attribute is written with the xsi prefix.
        /// </summary>
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// Builds the whole archive synchronously and returns its full path; the archive is
        /// finalised when zip is disposed at the end of the method.
        /// </summary>
        public async Task<string> ExportFullReportPackageZipAsync(UnifiedReportDto report, string exportDirectory)
        {
            // The windows-1251 code page used by AddXmlEntryToZip is only available through
            // Encoding.GetEncoding after this provider is registered on .NET Core and later.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            string docType = GetDocPrefix(report.IsFop);
            string zipFileName = $"Податковий_розрахунок_ПДФО_ЄСВ_{report.TaxId}_Q{report.Quarter}_{report.Year}.zip";
            string zipPath = Path.Combine(exportDirectory, zipFileName);

            // ZipArchiveMode.Create opens the file as new and fails if it already exists, so an
            // earlier package for the same tax id, quarter and year is removed and replaced.
            if (File.Exists(zipPath))
                File.Delete(zipPath);

            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);

            // 1. Генеруємо та пакуємо Головну форму (F0500109 або J0500109)
            XDocument mainDoc = GenerateMainFormXml(report);
            AddXmlEntryToZip(zip, $"{docType}0500109_Головна.xml", mainDoc);

            // 2. Динамічна розбивка Додатків №1 та №4-ДФ по місяцях кварталу
            for (int month = 1; month <= 3; month++)
            {
                // Only months 1 to 3 are scanned, so records with any other MonthInQuarter never
                // reach the archive, and a month without records produces no entry.
                var records = report.Annex1Records.Where(r => r.MonthInQuarter == month).ToList();
                if (records.Any())
                {
                    var annex1Doc = GenerateAnnex1Xml(report, month, records);
                    AddXmlEntryToZip(zip, $"{docType}0510109_Д1_Місяць_{month}.xml", annex1Doc);
                }
            }

            // Runs over 4-DF records in a separate pass, so all Annex 1 entries come before all
            // 4-DF entries in the archive.
            for (int month = 1; month <= 3; month++)
            {
                var dfRecords = report.Annex4DfRecords.Where(r => r.MonthInQuarter == month).ToList();
                if (dfRecords.Any())
                {
                    var annex4dfDoc = GenerateAnnex4DfXml(report, month, dfRecords);
                    AddXmlEntryToZip(zip, $"{docType}0510409_4ДФ_Місяць_{month}.xml", annex4dfDoc);
                }
            }

            // 3. Додаток №5-ОВ (Рухи кадрів)
            if (report.Annex5Records.Any())
            {
                // Annex 5 is not split by month: all its records go into one document.
                var annex5Doc = GenerateAnnex5Xml(report, report.Annex5Records);
                AddXmlEntryToZip(zip, $"{docType}0510509_Д5_Кадри.xml", annex5Doc);
            }

            // The task is already complete, so awaiting it returns the path as soon as the archive
            // is written.
            return await Task.FromResult(zipPath);
        }

        private static string GetDocPrefix(bool isFop) => isFop ? "F" : "J";

        // ─── Генератор Головної форми ───
        private static XDocument GenerateMainFormXml(UnifiedReportDto report)
        {
            // The main form passes a fixed document count of 1 to the header.
            var declarRoot = CreateDeclarRoot($"{GetDocPrefix(report.IsFop)}0500109", report.TaxOfficeCode, report.TaxId, report.Quarter, report.Year, 1);
            
            // HJ and HF are always opposite flags: a FOP report gives HJ 0 and HF 1, any other
            // report gives HJ 1 and HF 0.
            var body = new XElement("DECLARBODY",
                new XElement("HNAME", report.CompanyName),
                new XElement("HTIN", report.TaxId),
                new XElement("HJ", report.IsFop ? "0" : "1"),
                new XElement("HF", report.IsFop ? "1" : "0"),
                new XElement("R01G1", report.MainForm.TotalGrossIncome.ToString("F2", CultureInfo.InvariantCulture)),
                new XElement("R02G1", report.MainForm.TotalEsvBase.ToString("F2", CultureInfo.InvariantCulture)),
                new XElement("R03G1", report.MainForm.TotalEsvToPay.ToString("F2", CultureInfo.InvariantCulture)),
                new XElement("R04G1", report.MainForm.TotalPitAccrued.ToString("F2", CultureInfo.InvariantCulture)),
                new XElement("R05G1", report.MainForm.TotalMilitaryTaxAccrued.ToString("F2", CultureInfo.InvariantCulture))
            );

            declarRoot.Add(body);
            return new XDocument(new XDeclaration("1.0", "windows-1251", "yes"), declarRoot);
        }

        // ─── Генератор Додатка №1 (ЄСВ) ───
        private static XDocument GenerateAnnex1Xml(UnifiedReportDto report, int monthInQuarter, List<UnifiedAnnex1Record> records)
        {
            // The month within the quarter is used both as the header's C_DOC_CNT and as HNUM in
            // the body.
            var declarRoot = CreateDeclarRoot($"{GetDocPrefix(report.IsFop)}0510109", report.TaxOfficeCode, report.TaxId, report.Quarter, report.Year, monthInQuarter);

            var body = new XElement("DECLARBODY",
                new XElement("HNAME", report.CompanyName),
                new XElement("HTIN", report.TaxId),
                new XElement("HNUM", monthInQuarter)
            );

            // Rows are numbered from 1 in list order, and each record's cells are added one after
            // another under the same element names, so each row is made up of G1 through G14 in
            // sequence.
            int rowNo = 1;
            foreach (var rec in records)
            {
                body.Add(new XElement("T1RXXXXG1", rowNo));
                body.Add(new XElement("T1RXXXXG2", rec.CategoryCode));
                // When AccrualTypeCode is null, G3 is left out of that row instead of being
                // written empty.
                if (rec.AccrualTypeCode.HasValue)
                    body.Add(new XElement("T1RXXXXG3", rec.AccrualTypeCode.Value));
                body.Add(new XElement("T1RXXXXG4", rec.TaxId));
                body.Add(new XElement("T1RXXXXG5", rec.FullName));
                body.Add(new XElement("T1RXXXXG6", rec.AccrualMonth));
                body.Add(new XElement("T1RXXXXG7", rec.AccrualYear));
                body.Add(new XElement("T1RXXXXG8", rec.CalendarDaysInEmployment));
                body.Add(new XElement("T1RXXXXG9", rec.CalendarDaysUnpaidLeave));
                body.Add(new XElement("T1RXXXXG10", rec.CalendarDaysSickOrVacation));
                body.Add(new XElement("T1RXXXXG11", rec.GrossIncome.ToString("F2", CultureInfo.InvariantCulture)));
                body.Add(new XElement("T1RXXXXG12", rec.EsvBaseAmount.ToString("F2", CultureInfo.InvariantCulture)));
                body.Add(new XElement("T1RXXXXG13", rec.EsvAmount.ToString("F2", CultureInfo.InvariantCulture)));
                // The labour book flag is written as 1 or 0 rather than as true or false.
                body.Add(new XElement("T1RXXXXG14", (rec.HasLaborBook ? "1" : "0")));
                
                rowNo++;
            }

            declarRoot.Add(body);
            return new XDocument(new XDeclaration("1.0", "windows-1251", "yes"), declarRoot);
        }

        // ─── Генератор Додатка №4-ДФ ───
        private static XDocument GenerateAnnex4DfXml(UnifiedReportDto report, int monthInQuarter, List<UnifiedAnnex4DfRecord> records)
        {
            var declarRoot = CreateDeclarRoot($"{GetDocPrefix(report.IsFop)}0510409", report.TaxOfficeCode, report.TaxId, report.Quarter, report.Year, monthInQuarter);

            var body = new XElement("DECLARBODY",
                new XElement("HNAME", report.CompanyName),
                new XElement("HTIN", report.TaxId),
                new XElement("HNUM", monthInQuarter)
            );

            int rowNo = 1;
            foreach (var rec in records)
            {
                body.Add(new XElement("T1RXXXXG1", rowNo));
                body.Add(new XElement("T1RXXXXG2", rec.TaxId));
                // Each amount appears in an A-suffixed element that holds the accrued value and a
                // plain element that holds the paid value.
                body.Add(new XElement("T1RXXXXG3A", rec.IncomeAccrued.ToString("F2", CultureInfo.InvariantCulture)));
                body.Add(new XElement("T1RXXXXG3", rec.IncomePaid.ToString("F2", CultureInfo.InvariantCulture)));
                body.Add(new XElement("T1RXXXXG4A", rec.PitAccrued.ToString("F2", CultureInfo.InvariantCulture)));
                body.Add(new XElement("T1RXXXXG4", rec.PitPaid.ToString("F2", CultureInfo.InvariantCulture)));
                body.Add(new XElement("T1RXXXXG5A", rec.MilitaryTaxAccrued.ToString("F2", CultureInfo.InvariantCulture)));
                body.Add(new XElement("T1RXXXXG5", rec.MilitaryTaxPaid.ToString("F2", CultureInfo.InvariantCulture)));
                body.Add(new XElement("T1RXXXXG6", rec.IncomeCode));
                
                // Hire and dismissal dates are optional; an empty one leaves its element out, and
                // a present one is written as ddMMyyyy, for example 05032024.
                if (rec.HireDateInMonth.HasValue)
                    body.Add(new XElement("T1RXXXXG7", rec.HireDateInMonth.Value.ToString("ddMMyyyy")));
                if (rec.DismissalDateInMonth.HasValue)
                    body.Add(new XElement("T1RXXXXG8", rec.DismissalDateInMonth.Value.ToString("ddMMyyyy")));

                rowNo++;
            }

            declarRoot.Add(body);
            return new XDocument(new XDeclaration("1.0", "windows-1251", "yes"), declarRoot);
        }

        // ─── Генератор Додатка №5-ОВ (Рухи кадрів) ───
        private static XDocument GenerateAnnex5Xml(UnifiedReportDto report, List<UnifiedAnnex5Record> records)
        {
            // Annex 5 has no HNUM, and its header count is fixed at 1, the same as the main form.
            var declarRoot = CreateDeclarRoot($"{GetDocPrefix(report.IsFop)}0510509", report.TaxOfficeCode, report.TaxId, report.Quarter, report.Year, 1);

            var body = new XElement("DECLARBODY",
                new XElement("HNAME", report.CompanyName),
                new XElement("HTIN", report.TaxId)
            );

            int rowNo = 1;
            foreach (var rec in records)
            {
                body.Add(new XElement("T1RXXXXG1", rowNo));
                body.Add(new XElement("T1RXXXXG2", rec.CategoryCode));
                body.Add(new XElement("T1RXXXXG3", rec.TaxId));
                body.Add(new XElement("T1RXXXXG4", rec.FullName));
                
                // Each optional date or text is added only when present, so rows can differ in
                // which elements they contain.
                if (rec.HireDate.HasValue)
                    body.Add(new XElement("T1RXXXXG5", rec.HireDate.Value.ToString("ddMMyyyy")));
                if (rec.DismissalDate.HasValue)
                    body.Add(new XElement("T1RXXXXG6", rec.DismissalDate.Value.ToString("ddMMyyyy")));

                body.Add(new XElement("T1RXXXXG7", rec.Position));
                body.Add(new XElement("T1RXXXXG8", rec.ProfessionCode));
                body.Add(new XElement("T1RXXXXG9", rec.OrderNumber));
                
                if (rec.OrderDate.HasValue)
                    body.Add(new XElement("T1RXXXXG10", rec.OrderDate.Value.ToString("ddMMyyyy")));
                
                // Whitespace-only reasons are treated as missing and produce no G11.
                if (!string.IsNullOrWhiteSpace(rec.DismissalReasonText))
                    body.Add(new XElement("T1RXXXXG11", rec.DismissalReasonText));

                rowNo++;
            }

            declarRoot.Add(body);
            return new XDocument(new XDeclaration("1.0", "windows-1251", "yes"), declarRoot);
        }

        // ─── Генератор шапки XML ───
        private static XElement CreateDeclarRoot(string docCode, string taxOfficeCode, string tin, int quarter, int year, int docCount)
        {
            // These defaults are kept unless both the first and the second pair of digits of
            // taxOfficeCode parse; a code shorter than four characters or with a non-numeric pair
            // keeps both defaults. A null taxOfficeCode throws at the Length check.
            int regCode = 26;
            int rajCode = 59;
            // For example, a taxOfficeCode of 1234 gives regCode 12 and rajCode 34.
            if (taxOfficeCode.Length >= 4 && int.TryParse(taxOfficeCode.Substring(0, 2), out int r) && int.TryParse(taxOfficeCode.Substring(2, 2), out int d))
            {
                regCode = r;
                rajCode = d;
            }

            // docCode must be at least six characters long for the Substring calls below.
            return new XElement("DECLAR",
                new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
                new XAttribute(Xsi + "noNamespaceSchemaLocation", $"{docCode}.xsd"),
                new XElement("DECLARHEAD",
                    new XElement("TIN", tin),
                    new XElement("C_DOC", docCode.Substring(0, 3)),
                    new XElement("C_DOC_SUB", docCode.Substring(3, 3)),
                    new XElement("C_DOC_VER", "9"),
                    new XElement("C_DOC_STAN", "1"),
                    new XElement("C_DOC_TYPE", "0"),
                    new XElement("C_DOC_CNT", docCount),
                    new XElement("C_REG", regCode),
                    new XElement("C_RAJ", rajCode),
                    // A quarter is declared by its last month (3, 6, 9 or 12).
                    new XElement("PERIOD_MONTH", quarter * 3),
                    new XElement("PERIOD_TYPE", "2"),
                    new XElement("PERIOD_YEAR", year),
                    new XElement("C_STI_ORIG", taxOfficeCode),
                    new XElement("D_FILL", DateTime.Today.ToString("ddMMyyyy"))
                )
            );
        }

        private static void AddXmlEntryToZip(ZipArchive zip, string entryName, XDocument doc)
        {
            // In Create mode only one entry may be open at a time, so this stream has to be closed
            // before the next entry is created, which happens when the method returns.
            using var entryStream = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open();
            // The writer is disposed before the entry stream, which flushes its buffered text into
            // the entry. Its windows-1251 encoding matches the encoding given in each document's
            // XDeclaration.
            using var writer = new StreamWriter(entryStream, Encoding.GetEncoding("windows-1251"));
            doc.Save(writer);
        }
    }
}
