/*
 * Fills the DOCX timesheet template for form P-5 with one table row per employee for a given
 * month, then saves it and can hand the result to a PDF converter. Company details go in as a
 * context first, then each employee's comma-separated daily status string from the matching
 * payroll becomes per-day hours and codes plus per-row counts. The row callback also adds into
 * running totals captured by the closure, and the totals callback reads them. The method returns
 * the path of the saved file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.DocTemplates;
using ElbeDor.Services.Export;

namespace ElbeDor.Services.PdfTemplates
{
    /// <summary>
    /// Генератор табелю обліку використання робочого часу (Форма П-5) на основі DOCX-шаблонів.
    /// </summary>
    public static class TimeSheetDocxService
    {
        /// <summary>
        /// Returns the DOCX path, or the converter's result when openAsPdf is set and a converter
        /// is given. An employee with no payroll in the list is treated as working 8 hours on every
        /// day.
        /// </summary>
        public static string Generate(Company company, List<MonthlyPayroll> payrolls, List<Employee> employees, int month, int year, bool openAsPdf = false, IDocumentConverterService converter = null)
        {
            // Looks for the template under the application base directory first and then under the
            // current working directory; the exception reports the second path tried.
            string templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "TimeSheetP5Template.docx");
            if (!File.Exists(templatePath))
            {
                templatePath = Path.Combine(Directory.GetCurrentDirectory(), "Templates", "TimeSheetP5Template.docx");
            }

            if (!File.Exists(templatePath))
            {
                throw new FileNotFoundException("Шаблон табеля форми П-5 не знайдено: " + templatePath);
            }

            // DateTime.DaysInMonth throws ArgumentOutOfRangeException for a month outside 1–12, so
            // bad input fails here before any file is created.
            int daysInMonth = DateTime.DaysInMonth(year, month);
            DateTime firstDayOfMonth = new DateTime(year, month, 1);
            DateTime lastDayOfMonth = new DateTime(year, month, daysInMonth);

            var context = DocTemplateContext.Create(company, lastDayOfMonth, firstDayOfMonth, lastDayOfMonth, null, null);
            
            // Додаємо специфічні поля для табеля
            string edrpou = company.TaxId ?? "";
            // The same tax ID is stored under several keys so that any of these placeholder
            // spellings in the template resolves; a null TaxId becomes an empty string.
            context.Set("edrpou", edrpou);
            context.Set("tax_id", edrpou);
            context.Set("tin", edrpou);
            context.Set("comp_tax_id", edrpou);
            context.Set("код_єдрпоу", edrpou);
            context.Set("код", edrpou);
            
            // Uses the full legal name when present, otherwise the short name, otherwise empty.
            context.Set("comp_name", company.FullLegalName ?? company.Name ?? "");
            context.Set("comp", company.FullLegalName ?? company.Name ?? "");

            // These sums are shared by the row and total callbacks below.
            decimal totalSalary = 0;
            int grandTotalWorkedDays = 0;
            decimal grandTotalWorkedHours = 0;
            int grandTotalAbsenceDays = 0;
            int grandTotalVacationDays = 0;
            int grandTotalSickDays = 0;
            int grandTotalOtherDays = 0;

            // The engine is disposed when the method returns, after saving and any conversion.
            using var engine = new DocxTemplateEngine(templatePath, $"Табель_П5_{month:D2}_{year}");
            engine.ApplyContext(context);

            // The row callback runs per employee; the totals callback reads the running sums, so
            // its figures are complete only after every row has been processed.
            engine.ProcessTableBlock("{{emp}}", 4, employees, (row, emp, idx) =>
            {
                var person = emp.Person;
                // Only the first payroll with a matching EmployeeId is used.
                var payroll = payrolls.FirstOrDefault(pr => pr.EmployeeId == emp.Id);
                
                List<string> dStatuses = new List<string>();
                if (payroll != null && !string.IsNullOrWhiteSpace(payroll.DailyStatuses))
                {
                    dStatuses = payroll.DailyStatuses.Split(',').ToList();
                }
                // Missing days are padded with "8". A missing or blank status string therefore
                // gives a full 8-hour day on every calendar day, weekends included, and extra
                // entries beyond daysInMonth are ignored.
                while (dStatuses.Count < daysInMonth)
                {
                    dStatuses.Add("8");
                }

                int workedDaysCount = 0;
                decimal workedHoursSum = 0;
                int vacationCount = 0;
                int sickCount = 0;
                int otherCount = 0;

                // Both arrays always hold 31 cells because the template has columns for days
                // 01–31.
                string[] hoursArr = new string[31];
                string[] codesArr = new string[31];

                for (int day = 1; day <= 31; day++)
                {
                    int i = day - 1;
                    if (day <= daysInMonth)
                    {
                        // Trimmed and upper-cased so " р " and "Р" match the same branch.
                        var stat = dStatuses[i].Trim().ToUpperInvariant();
                        // Any positive number is a worked day with those hours: "7.5" gives cell
                        // "7.5", code "Р", one worked day and 7.5 hours. Zero or negative numbers
                        // fall through to the code checks.
                        if (decimal.TryParse(stat.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal hours) && hours > 0)
                        {
                            // Whole hours print without decimals. Fractions print with one
                            // decimal, but the full value still goes into workedHoursSum.
                            string hoursStr = hours % 1 == 0 ? ((int)hours).ToString() : hours.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                            hoursArr[i] = hoursStr;
                            codesArr[i] = "Р";
                            workedDaysCount++;
                            workedHoursSum += hours;
                        }
                        else if (stat == "8" || stat == "Р")
                        {
                            // "Р" without a number counts as a standard 8-hour worked day.
                            hoursArr[i] = "8";
                            codesArr[i] = "Р";
                            workedDaysCount++;
                            workedHoursSum += 8;
                        }
                        else if (stat == "В" || stat == "ВХ")
                        {
                            // Days off show dashes and are not counted in any absence column.
                            hoursArr[i] = "-";
                            codesArr[i] = "-";
                        }
                        else if (stat == "ВЧ" || stat == "ВВ")
                        {
                            hoursArr[i] = "-";
                            // "ВВ" is written out as "ВЧ", and both count as vacation.
                            codesArr[i] = "ВЧ";
                            vacationCount++;
                        }
                        else if (stat == "ВД")
                        {
                            hoursArr[i] = "-";
                            codesArr[i] = "ВД";
                            vacationCount++;
                        }
                        else if (stat == "ТН")
                        {
                            // Only "ТН" feeds the sick-day count.
                            hoursArr[i] = "-";
                            codesArr[i] = "ТН";
                            sickCount++;
                        }
                        else if (stat == "НА")
                        {
                            hoursArr[i] = "-";
                            codesArr[i] = "НА";
                            // "НА", "ДБ", "ІН" and "ПП" each keep their own code but are all
                            // counted in the other-absence column.
                            otherCount++;
                        }
                        else if (stat == "ДБ")
                        {
                            hoursArr[i] = "-";
                            codesArr[i] = "ДБ";
                            otherCount++;
                        }
                        else if (stat == "ІН")
                        {
                            hoursArr[i] = "-";
                            codesArr[i] = "ІН";
                            otherCount++;
                        }
                        else if (stat == "ПП")
                        {
                            hoursArr[i] = "-";
                            codesArr[i] = "ПП";
                            otherCount++;
                        }
                        else
                        {
                            // Anything unrecognised, including empty entries and non-positive
                            // numbers, shows dashes. Only "НЗ" and "0" from this branch add to the
                            // other-absence count.
                            hoursArr[i] = "-";
                            codesArr[i] = "-";
                            if (stat == "НЗ" || stat == "ІН" || stat == "0" || stat == "0") otherCount++;
                        }
                    }
                    else
                    {
                        // Зайві дні календаря (наприклад 29, 30, 31 лютого)
                        hoursArr[i] = "X";
                        // Columns past the month's end are marked "X"; for example, February of a
                        // non-leap year gets X in columns 29–31.
                        codesArr[i] = "X";
                    }
                }

                // The absence total is vacation plus sick plus other, so days off are excluded.
                int totalAbsenceCount = vacationCount + sickCount + otherCount;

                // The salary total adds BaseSalary for each employee in the list, whether or not a
                // payroll was found.
                totalSalary += emp.BaseSalary;
                grandTotalWorkedDays += workedDaysCount;
                grandTotalWorkedHours += workedHoursSum;
                grandTotalAbsenceDays += totalAbsenceCount;
                grandTotalVacationDays += vacationCount;
                grandTotalSickDays += sickCount;
                grandTotalOtherDays += otherCount;

                row["n"] = idx.ToString();
                row["tab"] = emp.Id.ToString();
                // A missing person or any gender other than Female is shown as "ч".
                row["sex"] = person?.Gender == Gender.Female ? "ж" : "ч";
                // A null person still yields ",\n" followed by the position.
                row["emp"] = person?.FullName + ",\n" + emp.Position; // Always multiline layout
                row["wd"] = workedDaysCount > 0 ? workedDaysCount.ToString() : "0";
                // Hours keep up to two decimals here, so 7.5 + 6.25 = 13.75 prints as "13.75".
                row["wh"] = workedHoursSum > 0 
                    ? (workedHoursSum % 1 == 0 ? ((int)workedHoursSum).ToString() : workedHoursSum.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))
                    : "0";
                // Zero counts leave these cells blank, whereas worked days and hours print "0".
                row["abs"] = totalAbsenceCount > 0 ? totalAbsenceCount.ToString() : "";
                row["vac"] = vacationCount > 0 ? vacationCount.ToString() : "";
                row["sick"] = sickCount > 0 ? sickCount.ToString() : "";
                row["oth"] = otherCount > 0 ? otherCount.ToString() : "";
                // "N2" formats with the current culture's group and decimal separators.
                row["sal"] = emp.BaseSalary.ToString("N2");

                for (int day = 1; day <= 31; day++)
                {
                    // Day 5 fills keys "h05" and "c05".
                    string dKey = day.ToString("D2");
                    row["h" + dKey] = hoursArr[day - 1];
                    row["c" + dKey] = codesArr[day - 1];
                }
            }, total =>
            {
                total["total_sal"] = totalSalary.ToString("N2");
                total["total_wd"] = grandTotalWorkedDays.ToString();
                // Total hours are always printed, even when zero, unlike the blank-when-zero
                // absence totals below.
                total["total_wh"] = grandTotalWorkedHours % 1 == 0 ? ((int)grandTotalWorkedHours).ToString() : grandTotalWorkedHours.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                total["total_abs"] = grandTotalAbsenceDays > 0 ? grandTotalAbsenceDays.ToString() : "";
                total["total_vac"] = grandTotalVacationDays > 0 ? grandTotalVacationDays.ToString() : "";
                total["total_sick"] = grandTotalSickDays > 0 ? grandTotalSickDays.ToString() : "";
                total["total_oth"] = grandTotalOtherDays > 0 ? grandTotalOtherDays.ToString() : "";
            });

            string outPath = engine.SaveAndGetPath();

            // Conversion needs both the flag and a converter; otherwise the DOCX path is returned
            // even when openAsPdf is true.
            if (openAsPdf && converter != null)
            {
                return converter.ConvertDocxToPdf(outPath, null);
            }

            return outPath;
        }
    }
}
