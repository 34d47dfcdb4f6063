/*
 * Builds a hire-notification declaration as XML text from a company, its employees and a fill
 * date, then asks the user for a path through the native Windows save dialog and writes the text
 * there as Windows-1251 bytes. The office code parsed from TaxOffice feeds the header's region and
 * district fields and the suggested file name. The company type picks the document code prefix and
 * whether the signer comes from the company's linked person. Each employee becomes one table row
 * keyed by a 1-based ROWNUM. Returns the chosen path, or null when the dialog is cancelled or the
 * OS is not Windows, and nothing is written then.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Services.XmlTemplates;

/// <summary>
/// Генератор XML-повідомлення (нотифікації) про прийняття на роботу
/// для Електронного кабінету ДПС України (код документа F3001005 / J3001005)
/// у кодуванні Windows-1251.
/// </summary>
public class DpsNotificationXmlService
{
    // Нативний Win32 API для вікна збереження файлу
    [DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool GetSaveFileName([In, Out] OpenFileName ofn);

    /// <summary>
    /// Fields mirror the Win32 OPENFILENAME structure in order and must keep that order, because
    /// the dialog reads them by position. It is a class, so it is passed by reference, and the [In,
    /// Out] on the parameter brings the chosen path back into file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private class OpenFileName
    {
        public int structSize = 0;
        public IntPtr dlgOwner = IntPtr.Zero;
        public IntPtr instance = IntPtr.Zero;
        public string filter = string.Empty;
        public string customFilter = string.Empty;
        public int maxCustomFilter = 0;
        public int filterIndex = 0;
        public string file = string.Empty;
        public int maxFile = 0;
        public string fileTitle = string.Empty;
        public int maxFileTitle = 0;
        public string initialDir = string.Empty;
        public string title = string.Empty;
        public int flags = 0;
        public short fileOffset = 0;
        public short fileExtension = 0;
        public string defExt = string.Empty;
        public IntPtr custData = IntPtr.Zero;
        public IntPtr hook = IntPtr.Zero;
        public string templateName = string.Empty;
        public IntPtr reservedPtr = IntPtr.Zero;
        public int reservedInt = 0;
        public int flagsEx = 0;
    }

    /// <summary>
    /// Генерує повний XML-документ заяви (нотифікації).
    /// </summary>
    public string? GenerateNotificationXml(Company company, List<Employee> employees, DateTime fillDate)
    {
        // Реєструємо кодові сторінки для коректної роботи кирилиці через Encoding.GetEncoding("windows-1251")
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var encoding1251 = Encoding.GetEncoding("windows-1251");

        // Decides the F/J code prefix and whether the signer is taken from company.Person.
        bool isFop = company.CompanyType == CompanyType.Fop;

        // 1. Коди документа
        string schemaName = isFop ? "F3001005" : "J3001005";
        string cDoc = isFop ? "F30" : "J30";
        string cDocSub = "010"; // Код підпорядкованості документа (нотифікація - 010)
        string cDocVer = "5";   // Версія форми
        string cStiOrig = "2659"; // Код ГУ ДПС (за замовчуванням)

        // Парсимо код ДПІ з поля TaxOffice (наприклад, "2659" або "2659 ДПІ м. Чернівці")
        if (!string.IsNullOrWhiteSpace(company.TaxOffice))
        {
            // Takes the first standalone four-digit group: "ДПІ 1234" gives "1234", but "26591"
            // has no match because five digits in a row leave no word boundary.
            var match = Regex.Match(company.TaxOffice, @"\b(\d{4})\b");
            if (match.Success)
            {
                cStiOrig = match.Groups[1].Value;
            }
            else if (company.TaxOffice.Length >= 4 && char.IsDigit(company.TaxOffice[0]))
            {
                // Fallback for text that starts with a digit but has no standalone group: "26591"
                // gives "2659".
                cStiOrig = company.TaxOffice.Substring(0, 4);
            }
        }

        // Every path above leaves exactly four characters, so the split is safe: "2659" gives
        // C_REG "26" and C_RAJ "59".
        string cReg = cStiOrig.Substring(0, 2);
        string cRaj = cStiOrig.Substring(2, 2);

        // Податковий номер
        string companyTin = (company.TaxId ?? string.Empty).Trim();

        // The upper-cased name goes into HNAME and, for a FOP or a company without a person, into
        // the signer field too.
        string companyShortName = (company.FullName ?? company.Name ?? string.Empty).Trim().ToUpper();

        string headerBosTin = companyTin;
        string headerBosName = companyShortName;
        // For a legal entity with a linked person, that person signs; a blank personal TaxId falls
        // back to the company TIN.
        if (!isFop && company.Person != null)
        {
            headerBosTin = !string.IsNullOrWhiteSpace(company.Person.TaxId) ? company.Person.TaxId.Trim() : companyTin;
            headerBosName = company.Person.FullName.ToUpper();
        }

        var sb = new StringBuilder();
        // Обов'язкова декларація кодування (1251)
        sb.Append("<?xml version=\"1.0\" encoding=\"windows-1251\"?>");
        // The xsi namespace declared here is required by the xsi:nil attributes written later.
        sb.Append($"<DECLAR xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"{schemaName}.xsd\">\n");

        // ===================== БЛОК DECLARHEAD =====================
        sb.Append("    <DECLARHEAD>\n");
        sb.Append($"        <TIN>{companyTin}</TIN>\n");
        
        sb.Append($"        <C_DOC>{cDoc}</C_DOC>\n");
        sb.Append($"        <C_DOC_SUB>{cDocSub}</C_DOC_SUB>\n");
        sb.Append($"        <C_DOC_VER>{cDocVer}</C_DOC_VER>\n");
        sb.Append($"        <C_DOC_TYPE>0</C_DOC_TYPE>\n");
        sb.Append($"        <C_DOC_CNT>1</C_DOC_CNT>\n");
        sb.Append($"        <C_REG>{cReg}</C_REG>\n");
        sb.Append($"        <C_RAJ>{cRaj}</C_RAJ>\n");
        sb.Append($"        <PERIOD_MONTH>{fillDate.Month}</PERIOD_MONTH>\n");
        sb.Append($"        <PERIOD_TYPE>1</PERIOD_TYPE>\n");
        sb.Append($"        <PERIOD_YEAR>{fillDate.Year}</PERIOD_YEAR>\n");
        sb.Append($"        <C_STI_ORIG>{cStiOrig}</C_STI_ORIG>\n");
        sb.Append($"        <C_DOC_STAN>1</C_DOC_STAN>\n");
        sb.Append($"        <LINKED_DOCS xsi:nil=\"true\"/>\n");
        sb.Append($"        <D_FILL>{fillDate:ddMMyyyy}</D_FILL>\n");
        sb.Append($"        <SOFTWARE>CABINET 0.5.0</SOFTWARE>\n");
        sb.Append("    </DECLARHEAD>\n");


        // ===================== БЛОК DECLARBODY =====================
        sb.Append("    <DECLARBODY>\n");

        sb.Append($"        <HPAGES>1</HPAGES>\n");
        sb.Append($"        <H01>1</H01>\n");
        sb.Append($"        <HTIN>{companyTin}</HTIN>\n");
        sb.Append($"        <HNAME>{EscapeXml(companyShortName)}</HNAME>\n");

        // ---------------- ТАБЛИЦЯ ПРАЦІВНИКІВ (T1RXXXXG5-G12D) ----------------
        int empCounter = 1;
        // With an empty list the body still carries the header and signer fields, just no table
        // rows.
        foreach (var emp in employees)
        {
            var person = emp.Person;
            string empTin = (person?.TaxId ?? string.Empty).Trim();
            // Without a linked person the name parts are split from FullName; a two-word name
            // leaves the patronymic empty.
            string empLastN = (person?.LastName ?? ExtractPart(emp.FullName, 0)).Trim();
            string empFirstN = (person?.FirstName ?? ExtractPart(emp.FullName, 1)).Trim();
            string empMidN = (person?.Patronymic ?? ExtractPart(emp.FullName, 2)).Trim();

            string isSigned = emp.IsMainJob ? "1" : "2"; // 1 - Основне місце роботи, 2 - сумісництво
            // A saved employee's Id serves as the order number; unsaved ones get the running row
            // counter instead.
            string empOrderNum = emp.Id > 0 ? emp.Id.ToString() : empCounter.ToString();
            
            // The order date falls back to the hire date and then to the fill date, while the
            // actual start date falls back straight to the fill date.
            string orderStartDate = (emp.OrderDate?.ToString("ddMMyyyy") 
                                     ?? emp.HireDate?.ToString("ddMMyyyy") 
                                     ?? fillDate.ToString("ddMMyyyy"));
            string actualStartDate = (emp.HireDate?.ToString("ddMMyyyy") ?? fillDate.ToString("ddMMyyyy"));

            // Обов'язково: префікс G5 для кожного рядка працівника
            sb.Append($"        <T1RXXXXG5 ROWNUM=\"{empCounter}\">{empCounter}</T1RXXXXG5>\n");
            
            // Виклик поля G6S (рядок) для РНОКПП або G7S (рядок) для паспорта — ОДИН з них порожній (з атрибутом xsi:nil="true")
            if (!string.IsNullOrWhiteSpace(empTin) && empTin != "0000000000")
            {
                // A TIN is used unless it is blank or ten zeros; otherwise the passport goes in
                // G7S, which becomes an empty element when the passport is also missing.
                sb.Append($"        <T1RXXXXG6S ROWNUM=\"{empCounter}\">{empTin}</T1RXXXXG6S>\n");
                sb.Append($"        <T1RXXXXG7S ROWNUM=\"{empCounter}\" xsi:nil=\"true\"/>\n");
            }
            else
            {
                string empPassport = (person?.PassportSeriesNumber ?? string.Empty).Trim();
                sb.Append($"        <T1RXXXXG6S ROWNUM=\"{empCounter}\" xsi:nil=\"true\"/>\n");
                sb.Append($"        <T1RXXXXG7S ROWNUM=\"{empCounter}\">{EscapeXml(empPassport)}</T1RXXXXG7S>\n");
            }

            // Прізвище, ім'я, по батькові
            sb.Append($"        <T1RXXXXG81S ROWNUM=\"{empCounter}\">{EscapeXml(empLastN)}</T1RXXXXG81S>\n");
            sb.Append($"        <T1RXXXXG82S ROWNUM=\"{empCounter}\">{EscapeXml(empFirstN)}</T1RXXXXG82S>\n");
            sb.Append($"        <T1RXXXXG83S ROWNUM=\"{empCounter}\">{EscapeXml(empMidN)}</T1RXXXXG83S>\n");
            
            sb.Append($"        <T1RXXXXG9 ROWNUM=\"{empCounter}\">{isSigned}</T1RXXXXG9>\n");
            sb.Append($"        <T1RXXXXG10S ROWNUM=\"{empCounter}\">{EscapeXml(empOrderNum)}</T1RXXXXG10S>\n");
            sb.Append($"        <T1RXXXXG11D ROWNUM=\"{empCounter}\">{orderStartDate}</T1RXXXXG11D>\n");
            sb.Append($"        <T1RXXXXG12D ROWNUM=\"{empCounter}\">{actualStartDate}</T1RXXXXG12D>\n");

            // ROWNUM runs 1..n without gaps, whatever the employee Ids are.
            empCounter++;
        }

        // ---------------- РЕКВІЗИТИ ДЕКЛАРАНТА ТА ПІДПИСУ ----------------
        sb.Append($"        <HFILL>{fillDate:ddMMyyyy}</HFILL>\n");
        sb.Append($"        <HKBOS>{headerBosTin}</HKBOS>\n");
        sb.Append($"        <HBOS>{EscapeXml(headerBosName)}</HBOS>\n");

        // Секція ТелІнф (контактна інформація) повністю відсутня для нотифікацій!

        sb.Append("    </DECLARBODY>\n");
        // The document is complete before the dialog opens, so a cancel only skips the write.
        sb.Append("</DECLAR>\n");

        // ===================== ОФОРМЛЕННЯ ФАЙЛУ У WINDOWS =====================
        
        string safeTinForFile = companyTin.PadLeft(10, '0');
        // TIN "12345678" is padded to "0012345678", and version "5" becomes "05"; the month is two
        // digits and the year four.
        string suggestedXmlName = $"{cStiOrig}{safeTinForFile}{cDoc}{cDocSub}{cDocVer.PadLeft(2, '0')}10000000011{fillDate.Month:D2}{fillDate.Year}{cStiOrig}.XML";
        
        string? selectedPath = SaveFileDialogWin32(suggestedXmlName);
        if (string.IsNullOrEmpty(selectedPath))
            return null;

        // Записуємо у файловій системі у коректному кодуванні 1251
        byte[] bytes1251 = encoding1251.GetBytes(sb.ToString());
        // Overwrites any existing file; the overwrite-prompt flag makes the dialog ask first.
        System.IO.File.WriteAllBytes(selectedPath, bytes1251);

        return selectedPath;
    }

    /// <summary>
    /// Splitting drops empty entries, so repeated spaces do not shift the parts; an index past the
    /// end gives an empty string.
    /// </summary>
    private static string ExtractPart(string fullName, int partIndex)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return string.Empty;
        var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > partIndex ? parts[partIndex] : string.Empty;
    }

    /// <summary>
    /// Replaces &amp;, &lt;, &gt;, " and ' with entities; null or empty input gives an empty
    /// string, so callers never insert null.
    /// </summary>
    private static string EscapeXml(string input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;
        return System.Security.SecurityElement.Escape(input);
    }

    /// <summary>
    /// Нативне вікно збереження файлу Windows через P/Invoke (Win32 API comdlg32).
    /// </summary>
    private static string? SaveFileDialogWin32(string defaultFileName)
    {
        // Returning null here looks the same to the caller as a cancelled dialog.
        if (!OperatingSystem.IsWindows()) return null;

        var ofn = new OpenFileName();
        // The API checks structSize against the marshaled size of the structure, not the managed
        // one.
        ofn.structSize = Marshal.SizeOf(ofn);
        // Each description and its pattern are separated by NUL, and the extra NUL at the end
        // closes the list.
        ofn.filter = "XML файли звітності ДПС (*.xml)\0*.xml\0Усі файли (*.*)\0*.*\0";
        
        // Copying at most 259 characters keeps at least one trailing NUL in the 260-character
        // buffer, and maxFile tells the dialog that capacity.
        char[] fileBuffer = new char[260];
        if (!string.IsNullOrEmpty(defaultFileName))
        {
            defaultFileName.CopyTo(0, fileBuffer, 0, Math.Min(defaultFileName.Length, 259));
        }
        ofn.file = new string(fileBuffer);
        ofn.maxFile = ofn.file.Length;
        ofn.fileTitle = new string(new char[64]);
        ofn.maxFileTitle = ofn.fileTitle.Length;
        
        ofn.title = "Збереження звіту для Електронного кабінету ДПС";
        ofn.defExt = "xml";
        
        // 2(OFN_OVERWRITEPROMPT) + 8(OFN_NOCHANGEDIR) = 10
        ofn.flags = 10;

        // Returns false both on cancel and on error, and both lead to null.
        if (GetSaveFileName(ofn))
        {
            // The returned buffer keeps its trailing NUL padding, so the path is cut at the first
            // NUL.
            int nullIdx = ofn.file.IndexOf('\0');
            return nullIdx >= 0 ? ofn.file.Substring(0, nullIdx) : ofn.file;
        }
        
        return null;
    }
}
