using ElbeDor.Components.Features.Settings;
using ElbeDor.Components.Shared;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;

namespace ElbeDor.Tests;

[Collection("App")]
public class TaxIndicatorTests(AppFixture app)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task Tax_indicators_show_the_year_config_and_keep_manual_indexes_through_a_sync()
    {
        await app.SignUpAsync();
        await using var ctx = app.Render();
        var toasts = ctx.Render<ToastContainer>();
        var tab = ctx.Render<TaxIndicatorsTab>();
        tab.WaitForAssertion(() => Assert.Contains("Синхронізувати", tab.Markup), Wait);

        // 2024 from the tax-data host: the minimum wage changes in April, so the card lists both periods.
        await tab.InvokeAsync(() => tab.Find("input[type=number]").ChangeAsync(new ChangeEventArgs { Value = "2024" }));
        Assert.Contains("Кві – Гру", tab.Markup);
        Assert.Contains("Січ – Бер", tab.Markup);
        Assert.Contains(7100m.ToString("N2"), tab.Markup);

        // Signing up synced the indexes already; a manual January survives the next sync, the rest stay the host's.
        await tab.InvokeAsync(() => tab.FindAll(".month-rate-input-box input")[0].Change("101,35"));
        await tab.InvokeAsync(() => tab.FindAll("button").First(b => b.TextContent.Contains("Зберегти зміни")).Click());
        toasts.WaitForAssertion(() => Assert.Contains("успішно збережено", toasts.Markup), Wait);
        await tab.InvokeAsync(() => tab.FindAll("button").First(b => b.TextContent.Contains("Синхронізувати")).Click());
        toasts.WaitForAssertion(() => Assert.Contains("Оновлено показників інфляції: 0", toasts.Markup), Wait);
        var indexes = await app.Get<InflationSyncService>().GetIndexesForYearAsync(2024);
        Assert.Equal((101.35m, true), (indexes[0].Value, indexes[0].IsManual));
        Assert.Equal((100.3m, false), (indexes[1].Value, indexes[1].IsManual));
        Assert.Equal(12, indexes.Count);

        // A year the host does not have is reported back, not hidden.
        Assert.Equal((0, "Дані за 2031 рік ще не опубліковані або відсутні"), await app.Get<InflationSyncService>().SyncYearFromNbuAsync(2031));
    }
}
