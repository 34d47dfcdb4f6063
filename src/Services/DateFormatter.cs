/*
 * Extension helpers that format dates with the uk-UA culture. The short date pattern is read from
 * the app's stored preferences, falling back to a default, and month numbers map to Ukrainian
 * month names.
 */
using System.Globalization;

namespace ElbeDor.Services;

public static class DateFormatter
{
    public static readonly CultureInfo UkCulture = new CultureInfo("uk-UA");

    public static string ToShortDate(this DateTime date)
    {
        // The pattern is read from the "date_format" preference on every call, so a changed
        // setting applies immediately.
        var preference = Microsoft.Maui.Storage.Preferences.Default.Get("date_format", "dd.MM.yyyy");
        return date.ToString(preference, UkCulture);
    }

    public static string ToShortDate(this DateTime? date)
    {
        // A null date renders as an em dash.
        return date.HasValue ? date.Value.ToShortDate() : "—";
    }

    public static string ToLongDateUk(this DateTime date)
    {
        // The quoted 'р.' is output as literal text after the year.
        return date.ToString("dd MMMM yyyy 'р.'", UkCulture);
    }

    private static readonly string[] MonthNames = new[]
    {
        "Січень", "Лютий", "Березень", "Квітень", "Травень", "Червень",
        "Липень", "Серпень", "Вересень", "Жовтень", "Листопад", "Грудень"
    };

    /// <summary>
    /// Numbers 1 to 12 map to names, so 3 gives "Березень"; any other value gives an empty string.
    /// </summary>
    public static string GetMonthName(int monthNumber)
    {
        if (monthNumber >= 1 && monthNumber <= 12)
            return MonthNames[monthNumber - 1];
        return string.Empty;
    }
}
