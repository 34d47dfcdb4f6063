using System.Globalization;
using System.Xml.Linq;
using ElbeDor.Domain;

namespace ElbeDor.Services.XmlTemplates;

/// <summary>
/// Звіт П-10 за місяць у XML: шапка DECLARHEAD, як у файлах ДПС, потім кількість працівників,
/// фонд оплати праці з податками та рядок на кожен запис відомості. The rows and totals carry the
/// same figures and codes as the P-10 workbook in ReportingService.
/// </summary>
public static class ZvitP10XmlTemplate
{
    public static string GenerateXml(Company company, List<MonthlyPayroll> payrolls, int month, int year)
    {
        static string Money(decimal v) => v.ToString("F2", CultureInfo.InvariantCulture);

        var body = new XElement("DECLARBODY",
            new XElement("HNAME", company.FullName),
            new XElement("HTIN", company.TaxId),
            new XElement("R01G1", payrolls.Select(p => p.EmployeeId).Distinct().Count()),
            new XElement("R02G1", Money(payrolls.Sum(p => p.GrossSalary))),
            new XElement("R03G1", Money(payrolls.Sum(p => p.Pdfo))),
            new XElement("R04G1", Money(payrolls.Sum(p => p.Vz))),
            new XElement("R05G1", Money(payrolls.Sum(p => p.Esv + p.EsvDiff))));

        int rowNo = 1;
        foreach (var p in payrolls)
        {
            body.Add(new XElement("T1RXXXXG1", rowNo++),
                new XElement("T1RXXXXG2", p.Employee?.Person?.TaxId ?? ""),
                new XElement("T1RXXXXG3", p.Employee?.FullName ?? ""),
                new XElement("T1RXXXXG4", "101"),
                new XElement("T1RXXXXG5", "2110"),
                new XElement("T1RXXXXG6", Money(p.GrossSalary)),
                new XElement("T1RXXXXG7", Money(p.Pdfo)),
                new XElement("T1RXXXXG8", Money(p.Vz)),
                new XElement("T1RXXXXG9", Money(p.Esv + p.EsvDiff)));
        }

        var root = new XElement("DECLAR",
            new XElement("DECLARHEAD",
                new XElement("TIN", company.TaxId),
                new XElement("C_DOC", "P10"),
                new XElement("C_DOC_SUB", "001"),
                new XElement("PERIOD_MONTH", month),
                new XElement("PERIOD_TYPE", "1"),
                new XElement("PERIOD_YEAR", year),
                new XElement("D_FILL", DateTime.Today.ToString("ddMMyyyy"))),
            body);

        // The caller writes the text as UTF-8, so the declaration says so.
        return new XDeclaration("1.0", "utf-8", null) + Environment.NewLine + root;
    }
}
