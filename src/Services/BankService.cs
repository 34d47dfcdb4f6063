/*
 * Loads a bank list from a packaged JSON file once, caches it, and finds banks by the code inside
 * an IBAN. GetBanksAsync keeps active records with a six-character code, merges records that share
 * a code into one BankDto, and sorts them by name. All calls share the cache and a one-slot
 * semaphore, so concurrent first calls load only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace ElbeDor.Services
{
    public class BankService
    {
        /// <summary>
        /// Only one loader runs at a time; a caller that waits five seconds gets the current cache
        /// or an empty list.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);
        /// <summary>
        /// Null until a load succeeds; an empty list counts as no cache, so later calls try loading
        /// again.
        /// </summary>
        private List<BankDto>? _banksCache;

        public async Task<List<BankDto>> GetBanksAsync(
            CancellationToken cancellationToken = default
        )
        {
            // 1. Fast Path (No lock)
            if (_banksCache != null && _banksCache.Count > 0)
                return _banksCache;

            // 2. Lock Path
            if (!await _lock.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken))
                return _banksCache ?? new List<BankDto>();

            try
            {
                // Double-check inside lock
                if (_banksCache != null && _banksCache.Count > 0)
                    return _banksCache;

                var json = string.Empty;
                // Any failure reading from the app package falls back to a file beside the
                // executable.
                try
                {
                    using var stream = await FileSystem.OpenAppPackageFileAsync("banks.json");
                    using var reader = new StreamReader(stream);
                    json = await reader.ReadToEndAsync(cancellationToken);
                }
                catch
                {
                    var path = Path.Combine(AppContext.BaseDirectory, "banks.json");
                    if (File.Exists(path))
                        json = await File.ReadAllTextAsync(path, cancellationToken);
                }

                if (!string.IsNullOrWhiteSpace(json))
                {
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var nbuData =
                        JsonSerializer.Deserialize<List<NbuBranchRaw>>(json, options)
                        ?? new List<NbuBranchRaw>();

                    // Keeps records whose status code is 1 or whose status text matches
                    // case-insensitively. PadLeft never shortens, so the length check only drops
                    // codes longer than six, and a record with no code becomes "000000" and
                    // passes.
                    _banksCache = nbuData
                        .Where(b =>
                            (
                                b.Kstan.GetValueOrDefault() == 1
                                || string.Equals(
                                    b.Nstan,
                                    "Нормальний",
                                    StringComparison.OrdinalIgnoreCase
                                )
                            ) && b.GetMfoString().Length == 6
                        )
                        .GroupBy(b => b.GetMfoString())
                        .Select(g =>
                        {
                            var first = g.First();
                            // The name comes from the group's first record: short name, else
                            // N_GOL, else full name.
                            var name = !string.IsNullOrWhiteSpace(first.ShortName)
                                ? first.ShortName
                                : !string.IsNullOrWhiteSpace(first.NGol)
                                    ? first.NGol
                                    : first.FullName;

                            return new BankDto
                            {
                                Mfo = g.Key,
                                Name = (name ?? string.Empty).Trim(),
                                Edrpou = first.KodEdrpou ?? string.Empty,
                            };
                        })
                        .OrderBy(b => b.Name)
                        .ToList();
                }
            }
            catch (Exception)
            {
                // Silent
            }
            finally
            {
                // Released in finally so a parse failure does not make later callers wait out the
                // timeout.
                _lock.Release();
            }

            // Exceptions above are swallowed, so this returns the earlier cache or an empty list.
            return _banksCache ?? new List<BankDto>();
        }

        private class NbuBranchRaw
        {
            /// <summary>
            /// Typed as object so the code can arrive as a JSON number or string.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("MFO")]
            public object? RawMfo { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("GLMFO")]
            public object? RawGlMfo { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("SHORTNAME")]
            public string? ShortName { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("FULLNAME")]
            public string? FullName { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("N_GOL")]
            public string? NGol { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("KOD_EDRPOU")]
            public string? KodEdrpou { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("KSTAN")]
            public int? Kstan { get; set; } // 1: Діючий

            [System.Text.Json.Serialization.JsonPropertyName("N_STAN")]
            public string? Nstan { get; set; } // Назва статусу

            public string GetMfoString()
            {
                // MFO takes precedence over GLMFO; a numeric 5 becomes "5", padded to "000005".
                var raw = RawMfo?.ToString() ?? RawGlMfo?.ToString() ?? string.Empty;
                return raw.Trim().PadLeft(6, '0');
            }
        }

        public async Task<BankDto?> FindBankByIbanAsync(
            string iban,
            CancellationToken cancellationToken = default
        )
        {
            if (string.IsNullOrWhiteSpace(iban))
                return null;
            var clean = iban.Trim().Replace(" ", "").ToUpperInvariant();

            // A length of at least 10 guarantees six characters after the country code and check
            // digits; "UA12345678" yields "345678".
            if (clean.StartsWith("UA") && clean.Length >= 10)
            {
                var mfo = clean.Substring(4, 6);
                var banks = await GetBanksAsync(cancellationToken);
                // Null when no cached bank has that code.
                return banks.FirstOrDefault(b => b.Mfo == mfo);
            }

            return null;
        }
    }
}
