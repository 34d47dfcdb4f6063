/*
 * Holds a static list of menu entries, each tying a route to a title, icon class, category and
 * page component, and resolves a route to its title or component. Both lookups normalize the
 * requested URL and each stored URL the same way, so letter case, surrounding spaces, a missing
 * leading slash or a trailing slash make no difference. Unknown routes fall back to the home title
 * and HomePage.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Linq;
using ElbeDor.Components.Pages;

namespace ElbeDor.Services;

/// <summary>
/// Category groups entries under a heading; ComponentType is the page shown for the route.
/// </summary>
public record MenuItemInfo(string Url, string Title, string Icon, string Category, Type ComponentType);

public static class NavMenuRegistry
{
    public static string NormalizeUrl(string url)
    {
        // Null, empty or whitespace input maps to the root route.
        if (string.IsNullOrWhiteSpace(url)) return "/";
        var normalized = url.Trim().ToLowerInvariant();
        if (!normalized.StartsWith("/"))
            normalized = "/" + normalized;
        // For example, " Companies/ " becomes "/companies". The root "/" becomes empty here and is
        // turned back into "/" on return.
        normalized = normalized.TrimEnd('/');
        return string.IsNullOrEmpty(normalized) ? "/" : normalized;
    }

    public static string GetTitle(string url)
    {
        var targetUrl = NormalizeUrl(url);
        // Linear scan in which the first match wins, so with duplicate URLs the earlier entry is
        // used.
        var item = Items.FirstOrDefault(i => NormalizeUrl(i.Url) == targetUrl);
        return item?.Title ?? "Головна";
    }

    public static Type GetComponentType(string url)
    {
        var targetUrl = NormalizeUrl(url);
        var item = Items.FirstOrDefault(i => NormalizeUrl(i.Url) == targetUrl);
        // Uses the same fallback as GetTitle, so an unknown route renders the home page.
        return item?.ComponentType ?? typeof(HomePage);
    }

    /// <summary>
    /// Entries are listed category by category. The URLs are already in normalized form, but they
    /// are still normalized on every lookup.
    /// </summary>
    public static readonly List<MenuItemInfo> Items = new List<MenuItemInfo>
    {
        new("/", "Головна", "bi-house-door-fill", "Основне", typeof(HomePage)),

        new("/companies", "Підприємства", "bi-building", "Довідники", typeof(CompaniesPage)),
        new("/counterparties", "Контрагенти", "bi-person-lines-fill", "Довідники", typeof(CounterpartiesPage)),
        new("/nomenclature", "Номенклатура", "bi-box-seam", "Довідники", typeof(NomenclaturePage)),

        new("/documents", "Первинні документи", "bi-file-earmark-text", "Облік", typeof(DocumentsPage)),
        new("/warehouse", "Склад та залишки", "bi-boxes", "Облік", typeof(WarehousePage)),
        new("/bank-statements", "Банківські виписки", "bi-bank", "Облік", typeof(BankStatementsPage)),
        new("/z-reports", "Каса та ПРРО", "bi-calculator", "Облік", typeof(ZReportsPage)),

        new("/employees", "Працівники", "bi-people", "Кадри", typeof(EmployeesPage)),
        new("/hr-documents", "Кадрові документи", "bi-file-earmark-text", "Кадри", typeof(HrDocumentsPage)),
        new("/vacations-sickleaves", "Відпустки та лікарняні", "bi-calendar2-week", "Кадри", typeof(VacationsSickLeavesPage)),
        new("/payroll", "Зарплата", "bi-cash-stack", "Кадри", typeof(PayrollPage)),

        new("/income-book", "Книга доходів і витрат", "bi-journal-bookmark", "Звітність", typeof(IncomeBookPage)),
        new("/unified-tax-report", "Об'єднаний звіт", "bi-file-earmark-spreadsheet-fill", "Звітність", typeof(UnifiedTaxReportPage)),
        new("/hr-xml-reports", "Кадрова звітність ДПС", "bi-file-earmark-code", "Звітність", typeof(HrReportsPage)),
        new("/period-closing", "Закриття періоду", "bi-shield-lock-fill", "Звітність", typeof(PeriodClosingPage)),

        new("/settings", "Налаштування", "bi-gear", "Налаштування", typeof(SettingsPage))
    };
}
