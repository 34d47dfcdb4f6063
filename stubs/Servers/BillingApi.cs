// Stand-in for the program's cloud API, billing part (api/billing/*) and its payment page. It answers unpaid: no plan,
// not lifetime, one company, not read-only. An invoice is recorded but cannot be paid here; simulate-payment marks it
// paid only when the process was started with Billing:AllowTestPayments=true (tests do).
using System.Net;

namespace Servers;

public static class BillingApi
{
    public sealed record Plan(string Id, string Name, string Description, decimal MonthlyPrice, decimal YearlyPrice, int MaxCompanies, int MaxEmployees);
    public record InvoiceRequest(string? PlanId, int PeriodType);
    public record PaymentRequest(string? InvoiceId);

    public static readonly Plan[] Plans =
    {
        new("start", "Старт", "Одне підприємство: облік, документи, кадри та зарплата.", 250m, 2500m, 1, 10),
        new("business", "Бізнес", "До 5 підприємств, склад і банківська синхронізація.", 590m, 5900m, 5, 50),
        new("pro", "Професійний", "До 20 підприємств для бухгалтерських компаній.", 1290m, 12900m, 20, 200),
    };

    public static Plan? ActivePlan(Tenant t) =>
        t.PlanId != null && t.PaidUntil > DateTime.UtcNow ? Plans.FirstOrDefault(p => p.Id == t.PlanId) : null;

    public static void MapBillingApi(this WebApplication app)
    {
        var testPayments = app.Configuration.GetValue("Billing:AllowTestPayments", false);

        app.MapGet("/api/billing/plans", () => Results.Json(Plans.Select((p, i) => new
        {
            id = p.Id, name = p.Name, description = p.Description, monthlyPrice = p.MonthlyPrice, yearlyPrice = p.YearlyPrice,
            maxCompanies = p.MaxCompanies, maxEmployees = p.MaxEmployees, isActive = true, sortOrder = i + 1
        })));

        app.MapGet("/api/billing/status", (HttpContext ctx, CloudStore s) => CloudApi.Authed(ctx, s, (u, t, m) =>
        {
            var plan = ActivePlan(t);
            return Results.Json(new
            {
                planId = plan?.Id, planName = plan?.Name, monthlyPrice = plan?.MonthlyPrice ?? 0m, yearlyPrice = plan?.YearlyPrice ?? 0m,
                maxCompanies = plan?.MaxCompanies ?? 1, isLifetime = false, expiresAt = plan == null ? null : t.PaidUntil,
                daysLeft = plan == null ? 0 : (int)Math.Ceiling((t.PaidUntil!.Value - DateTime.UtcNow).TotalDays),
                isActive = plan != null, isReadOnly = false, isTestMode = false
            });
        }));

        app.MapPost("/api/billing/create-invoice", (InvoiceRequest r, HttpContext ctx, CloudStore s) => CloudApi.Authed(ctx, s, (u, t, m) =>
        {
            var plan = Plans.FirstOrDefault(p => p.Id == r.PlanId);
            if (plan == null || r.PeriodType is not (1 or 2)) return CloudApi.Error(400, "Невідомий тарифний план або період.");
            var invoice = new Invoice
            {
                Id = Guid.NewGuid().ToString("N"), TenantId = t.Id, PlanId = plan.Id, PeriodType = r.PeriodType,
                Amount = r.PeriodType == 2 ? plan.YearlyPrice : plan.MonthlyPrice, CreatedAt = DateTime.UtcNow
            };
            s.Data.Invoices.Add(invoice);
            s.Save();
            var pageUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}/pay/{invoice.Id}";
            return Results.Json(new { invoiceId = invoice.Id, pageUrl, isTestMode = false, amount = invoice.Amount });
        }));

        app.MapPost("/api/billing/simulate-payment", (PaymentRequest r, HttpContext ctx, CloudStore s) => CloudApi.Authed(ctx, s, (u, t, m) =>
        {
            if (!testPayments) return CloudApi.Error(403, "Тестові платежі в цьому середовищі вимкнено.");
            var invoice = s.Data.Invoices.FirstOrDefault(i => i.Id == r.InvoiceId && i.TenantId == t.Id);
            if (invoice == null) return CloudApi.Error(404, "Рахунок не знайдено.");
            if (invoice.PaidAt != null) return CloudApi.Error(409, "Рахунок уже оплачено.");
            invoice.PaidAt = DateTime.UtcNow;
            // A payment for the same plan extends it; another plan starts from today.
            var from = t.PlanId == invoice.PlanId && t.PaidUntil > DateTime.UtcNow ? t.PaidUntil.Value : DateTime.UtcNow;
            t.PlanId = invoice.PlanId;
            t.PaidUntil = invoice.PeriodType == 2 ? from.AddYears(1) : from.AddMonths(1);
            s.Save();
            return Results.Json(new { message = "Оплату зараховано." });
        }));

        app.MapGet("/pay/{invoiceId}", (string invoiceId, CloudStore s) =>
        {
            Invoice? invoice;
            lock (s.Gate) invoice = s.Data.Invoices.FirstOrDefault(i => i.Id == invoiceId);
            if (invoice == null) return Results.NotFound();
            var plan = Plans.First(p => p.Id == invoice.PlanId);
            return Results.Content($"""
                <!doctype html><html lang="uk"><head><meta charset="utf-8"><title>Рахунок {invoice.Id}</title></head>
                <body><h1>Рахунок на оплату</h1>
                <p>План «{WebUtility.HtmlEncode(plan.Name)}», {(invoice.PeriodType == 2 ? "рік" : "місяць")}: {invoice.Amount:0.00} грн.</p>
                <p>Оплата в цьому середовищі недоступна.</p></body></html>
                """, "text/html; charset=utf-8");
        });
    }
}
