/*
 * Sums the cash, card and overall amounts of the bound Z-reports; each total is recomputed on
 * every read, and an empty list yields zero.
 */
using ElbeDor.Domain;
using Microsoft.AspNetCore.Components;

namespace ElbeDor.Components.Features.ZReports;

public partial class ZReportSummaryCards : ComponentBase
{
    /// <summary>
    /// Список фіскальних Z-звітів для агрегації сум.
    /// </summary>
    [Parameter] public List<ZReport> Reports { get; set; } = new();

    private decimal TotalCash => Reports.Sum(r => r.CashAmount);
    private decimal TotalCard => Reports.Sum(r => r.CardAmount);
    /// <summary>
    /// Sums each report's own TotalAmount rather than adding TotalCash and TotalCard.
    /// </summary>
    private decimal GrandTotal => Reports.Sum(r => r.TotalAmount);
}
