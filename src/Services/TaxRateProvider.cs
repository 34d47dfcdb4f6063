/*
 * Supplies per-year tax parameters, keyed by the year as a string, from three sources in order of
 * preference: a JSON document downloaded by InitializeAsync, a JSON copy cached on local disk, and
 * hard-coded fallback constants. The constructor reads the disk cache synchronously, so lookups
 * work before InitializeAsync runs. A successful download replaces the in-memory map and rewrites
 * the cache file. Within a year's entry, the minimum and living wage figures can be overridden for
 * individual months.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ElbeDor.Domain;

namespace ElbeDor.Services;

public class TaxRateProvider
{
    private readonly HttpClient _http;
    private const string TaxRatesUrl = "https://tax-data.example/ua-tax-data/main/tax-rates.json";
    private readonly string _cacheFilePath;

    /// <summary>
    /// Stays null until a cache file or a download succeeds; GetYearConfig treats null the same as
    /// a missing year.
    /// </summary>
    private Dictionary<string, YearTaxConfig> _cachedConfigs;

    public TaxRateProvider(IHttpClientFactory httpClientFactory)
    {
        _http = httpClientFactory.CreateClient();

        _cacheFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NextOblik", "tax-rates-cache.json");
        LoadFromLocalDisk();
    }

    public async Task InitializeAsync()
    {
        try
        {
            // Спроба завантажити актуальний файл
            var onlineConfigs = await _http.GetFromJsonAsync<Dictionary<string, YearTaxConfig>>(TaxRatesUrl);
            // A null or empty response keeps whatever was loaded from disk, and exceptions are
            // swallowed below, so a failed download leaves earlier data in place.
            if (onlineConfigs != null && onlineConfigs.Count > 0)
            {
                _cachedConfigs = onlineConfigs;
                SaveToLocalDisk(onlineConfigs);
            }
        }
        catch
        {
            // Якщо немає інтернету, ми автоматично працюємо на основі _cachedConfigs (з диска або фолбек)
        }
    }

    public YearTaxConfig GetYearConfig(int year)
    {
        // Lookup is by year.ToString(), so the JSON keys must be plain year numbers such as
        // "2025"; any miss returns the fallback constants.
        if (_cachedConfigs != null && _cachedConfigs.TryGetValue(year.ToString(), out var config))
        {
            return config;
        }

        // Вестимо (фолбек) на мінімальні базові значення
        return GetFallbackConstants();
    }

    public decimal GetMinWage(int year, int month)
    {
        var config = GetYearConfig(year);
        // Month keys are the month number as a string, so month 3 looks up "3"; without such an
        // entry the yearly MinWage applies.
        if (config.MinWageOverrides != null && config.MinWageOverrides.TryGetValue(month.ToString(), out var overrideVal))
        {
            return overrideVal;
        }
        return config.MinWage;
    }

    public decimal GetLivingWage(int year, int month)
    {
        var config = GetYearConfig(year);
        if (config.LivingWageOverrides != null && config.LivingWageOverrides.TryGetValue(month.ToString(), out var overrideVal))
        {
            return overrideVal;
        }
        return config.LivingWage;
    }

    private static YearTaxConfig GetFallbackConstants()
    {
        return new YearTaxConfig
        {
            MinWage = TaxConstants.MinWage,
            LivingWage = TaxConstants.LivingWage,
            PdfoRate = TaxConstants.PdfoRate,
            MilitaryTaxRate = TaxConstants.MilitaryTaxRate,
            EsvRate = TaxConstants.EsvRate,
            EsvDisabledRate = TaxConstants.EsvDisabledRate,
            FopLimitGroup1 = 1444049.00m,
            FopLimitGroup2 = 7211598.00m,
            FopLimitGroup3 = 10091049.00m,
            VatMandatoryLimit = 1000000.00m
        };
    }

    private void LoadFromLocalDisk()
    {
        try
        {
            if (File.Exists(_cacheFilePath))
            {
                var json = File.ReadAllText(_cacheFilePath);
                // A corrupt or unreadable file lands in the catch and leaves the map null, which
                // routes every lookup to the fallback.
                _cachedConfigs = JsonSerializer.Deserialize<Dictionary<string, YearTaxConfig>>(json);
            }
        }
        catch { _cachedConfigs = null; }
    }

    private void SaveToLocalDisk(Dictionary<string, YearTaxConfig> data)
    {
        try
        {
            var dir = Path.GetDirectoryName(_cacheFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_cacheFilePath, json);
        }
        catch { }
    }
}
