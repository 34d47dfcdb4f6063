/*
 * Loads a job classification list from a JSON file once per process into a static cache and
 * answers substring searches against it. Search only reads the cached list and never loads it, so
 * EnsureLoadedAsync must finish first. A single-slot semaphore serialises loading, with a check
 * before and after taking it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.IO;
using ElbeDor.Domain;
using Microsoft.Maui.Storage;

namespace ElbeDor.Services;

public class ProfessionService
{
    /// <summary>
    /// Shared by all instances; a load replaces it with a new list rather than editing this one.
    /// </summary>
    private static List<Profession> _cachedProfessions = new();
    private static readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
    private static volatile bool _isLoaded = false;

    public async Task EnsureLoadedAsync(CancellationToken cancellationToken = default)
    {
        if (_isLoaded && _cachedProfessions.Count > 0) return;

        // Waits at most five seconds for the lock; on timeout it returns without loading and
        // leaves the cache as it was.
        if (!await _lock.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken)) return;
        try
        {
            // Rechecks after taking the lock because another caller may have finished loading
            // while this one waited.
            if (_isLoaded && _cachedProfessions.Count > 0) return;

            var jsonString = string.Empty;
            
            try
            {
                using var stream = await FileSystem.OpenAppPackageFileAsync("ProfessionClassifier.json");
                using var reader = new StreamReader(stream);
                jsonString = await reader.ReadToEndAsync(cancellationToken);
            }
            catch
            {
                // Used only when opening the packaged asset throws; if neither source yields text,
                // nothing is parsed.
                var filePath = Path.Combine(AppContext.BaseDirectory, "ProfessionClassifier.json");

                if (File.Exists(filePath)) 
                {
                    jsonString = await File.ReadAllTextAsync(filePath, cancellationToken);
                }
            }

            if (!string.IsNullOrWhiteSpace(jsonString))
            {
                using var doc = JsonDocument.Parse(jsonString);
                var professionsList = new List<Profession>();

                foreach (var element in doc.RootElement.EnumerateArray())
                {
                    string code = string.Empty;
                    string name = string.Empty;

                    foreach (var prop in element.EnumerateObject())
                    {
                        var propName = prop.Name.Trim();
                        
                        // Property names are trimmed and matched case-insensitively against two
                        // accepted spellings per field.
                        if (propName.Equals("КОД КП", StringComparison.OrdinalIgnoreCase) || 
                            propName.Equals("Code", StringComparison.OrdinalIgnoreCase))
                        {
                            code = prop.Value.GetString()?.Trim() ?? string.Empty;
                        }
                        else if (propName.Equals("ПРОФЕСІЙНА НАЗВА РОБОТИ", StringComparison.OrdinalIgnoreCase) || 
                                 propName.Equals("Name", StringComparison.OrdinalIgnoreCase))
                        {
                            name = prop.Value.GetString()?.Trim() ?? string.Empty;
                        }
                    }

                    // Entries with a blank name are dropped, but an empty code is kept.
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        professionsList.Add(new Profession { Code = code, Name = name });
                    }
                }

                // Removes duplicate code-and-name pairs, keeping the first one in file order.
                _cachedProfessions = professionsList
                    .GroupBy(x => new { x.Code, x.Name })
                    .Select(g => g.First())
                    .ToList();

                _isLoaded = true; 
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            _lock.Release();
        }
    }

    public List<Profession> Search(string query, int maxResults = 30)
    {
        // A query shorter than two characters after trimming, such as " a ", returns an empty
        // list.
        if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 2)
        {
            return new List<Profession>();
        }

        var cleanQuery = query.Trim();

        // Matches the trimmed query as a substring of the name or code, so "12" finds code "5123",
        // capped at maxResults in cache order.
        return _cachedProfessions
            .Where(p => p.Name.Contains(cleanQuery, StringComparison.OrdinalIgnoreCase) ||
                        p.Code.Contains(cleanQuery, StringComparison.OrdinalIgnoreCase))
            .Take(maxResults)
            .ToList();
    }
}
