// Stand-in for the tax-data host (ua-tax-data/main/tax-rates.json and inflation.json): serves the files in data/
// beside this process (Ukrainian minimum wage, living wage, rates and FOP limits; monthly consumer price indexes).
namespace Servers;

public static class TaxData
{
    public static void MapTaxData(this WebApplication app)
    {
        app.MapGet("/ua-tax-data/main/{file}", (string file) =>
            file is "tax-rates.json" or "inflation.json"
                ? Results.File(Path.Combine(AppContext.BaseDirectory, "data", file), "application/json")
                : Results.NotFound());
    }
}
