/*
 * Resolves spoken or typed service names to catalog entries and answers price, contents, Spanish
 * name and category questions about them. Services come from settings when they define any,
 * otherwise from the catalog service, and a single-row database lookup is the last resort for
 * names. Spanish text comes from two case-insensitive dictionaries that LoadI18n replaces
 * wholesale and that readers copy under the shared lock. Dependencies come from a service provider
 * on Start, or lazily from App.Services on the first catalog read. Every text comparison goes
 * through Normalize, so case, accents and punctuation are ignored.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.Models;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.SpeechEngine.Data;

public sealed class ServiceI18nEntry
{
    [JsonPropertyName("name_es")]
    public string NameEs { get; set; } = string.Empty;

    [JsonPropertyName("aliases_es")]
    public List<string> AliasesEs { get; set; } = new();

    [JsonPropertyName("includes_es")]
    public string IncludesEs { get; set; } = string.Empty;
}

public sealed class CategoryI18nEntry
{
    [JsonPropertyName("name_es")]
    public string NameEs { get; set; } = string.Empty;

    [JsonPropertyName("types_es")]
    public List<string> TypesEs { get; set; } = new();
}

/// <summary>
/// Conversational / i18n layer over the live salon catalog (settings, SQLite and Spanish i18n data).
/// </summary>
public sealed class ServiceRepository
{
    public static ServiceRepository Instance { get; } = new();

    private ISettingsService? _settings;
    private IDatabaseService? _db;
    private IServiceCatalogService? _catalog;
    /// <summary>
    /// Set once Start has run; EnsureStarted checks it so that App.Services is consulted only until
    /// a start has happened.
    /// </summary>
    private bool _started;

    /// <summary>
    /// Guards the dependency fields and the two i18n dictionary references, which LoadI18n swaps
    /// while lookups may be running.
    /// </summary>
    private readonly object _sync = new();
    private Dictionary<string, ServiceI18nEntry> _i18n = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, CategoryI18nEntry> _categoryI18n = new(StringComparer.OrdinalIgnoreCase);

    private ServiceRepository() { }

    public void Start(IServiceProvider services)
    {
        lock (_sync)
        {
            // The null-coalescing keeps a previously resolved dependency when a later provider
            // does not register that service, so calling Start again never clears one.
            _settings = services.GetService(typeof(ISettingsService)) as ISettingsService ?? _settings;
            _db = services.GetService(typeof(IDatabaseService)) as IDatabaseService ?? _db;
            _catalog = services.GetService(typeof(IServiceCatalogService)) as IServiceCatalogService ?? _catalog;
            _started = true;
        }
    }

    public void LoadI18n(
        Dictionary<string, ServiceI18nEntry> services,
        Dictionary<string, CategoryI18nEntry> categories)
    {
        lock (_sync)
        {
            // The input is copied into a new dictionary with a case-insensitive comparer, so later
            // changes by the caller have no effect; a null argument yields an empty map. Keys that
            // differ only in case make the copy throw.
            _i18n = services != null
                ? new Dictionary<string, ServiceI18nEntry>(services, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, ServiceI18nEntry>(StringComparer.OrdinalIgnoreCase);
            _categoryI18n = categories != null
                ? new Dictionary<string, CategoryI18nEntry>(categories, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, CategoryI18nEntry>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public IReadOnlyList<ServiceItem> GetAllServices()
    {
        EnsureStarted();
        // Settings take priority only when they hold at least one service definition; an empty or
        // missing list falls through to the catalog service.
        if (_settings?.Current.Services is { Count: > 0 } defs)
        {
            var cats = _settings.Current.Categories ?? new List<CategoryDefinition>();
            // Inactive definitions are dropped and the rest are ordered by SortOrder, so the
            // earliest matches in GetServiceByName favour lower sort values.
            return defs
                .Where(s => s.Active)
                .OrderBy(s => s.SortOrder)
                .Select(s =>
                {
                    // A category id with no matching definition leaves CategoryName empty rather
                    // than failing.
                    var cat = cats.FirstOrDefault(c => c.Id == s.CategoryId);
                    return new ServiceItem
                    {
                        SettingsId = s.Id,
                        Name = s.Name,
                        Description = s.Description ?? string.Empty,
                        Price = s.Price,
                        DurationMinutes = s.DurationMinutes,
                        IsActive = s.Active,
                        SortOrder = s.SortOrder,
                        CategoryId = s.CategoryId,
                        CategoryName = cat?.Name ?? string.Empty,
                        IncludedUpsells = s.IncludedUpsells?.ToList() ?? new List<string>(),
                        RecommendedUpsells = s.RecommendedUpsells?.ToList() ?? new List<string>()
                    };
                })
                .ToList();
        }

        // Blocks on the asynchronous catalog call; if neither settings nor a catalog service is
        // available, callers get an empty list.
        return _catalog?.GetServicesAsync().GetAwaiter().GetResult()
               ?? Array.Empty<ServiceItem>();
    }

    public ServiceItem? GetServiceByName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // Matching runs in stages, each returning the first hit in catalog order: exact normalized
        // name, substring either way, Spanish i18n keys and aliases, shared-word overlap, then the
        // database.
        var needle = Normalize(name);
        var catalog = GetAllServices();

        var exact = catalog.FirstOrDefault(s => Normalize(s.Name) == needle);
        if (exact is not null)
            return exact;

        // Containment is checked in both directions, so "gel" finds "Gel Manicure" and "deluxe
        // pedicure please" finds "Deluxe Pedicure". A needle that normalizes to empty is contained
        // in every name and picks the first service.
        var fuzzy = catalog.FirstOrDefault(s =>
        {
            var n = Normalize(s.Name);
            return n.Contains(needle, StringComparison.Ordinal) ||
                   needle.Contains(n, StringComparison.Ordinal);
        });
        if (fuzzy is not null)
            return fuzzy;

        // An i18n match maps the Spanish term back to its English key, and the key is then matched
        // against catalog names; the first matching entry ends the search even when no catalog
        // service fits it, in which case the database is tried.
        foreach (var (key, entry) in SnapshotI18n())
        {
            if (Normalize(key) == needle ||
                Normalize(entry.NameEs).Contains(needle, StringComparison.Ordinal) ||
                (Normalize(entry.NameEs) is { Length: > 0 } nameEs && needle.Contains(nameEs, StringComparison.Ordinal)) ||
                entry.AliasesEs.Any(a =>
                    Normalize(a) == needle ||
                    needle.Contains(Normalize(a), StringComparison.Ordinal) ||
                    Normalize(a).Contains(needle, StringComparison.Ordinal)))
            {
                var match = catalog.FirstOrDefault(s =>
                    Normalize(s.Name).Contains(Normalize(key), StringComparison.Ordinal) ||
                    Normalize(key).Contains(Normalize(s.Name), StringComparison.Ordinal) ||
                    TokensOverlap(Normalize(s.Name), Normalize(key)));
                return match ?? FindInSqlite(name);
            }
        }

        // Reached only when no i18n entry matched; word overlap is the loosest catalog test, so it
        // runs after the i18n pass.
        fuzzy = catalog.FirstOrDefault(s => TokensOverlap(Normalize(s.Name), needle));
        if (fuzzy is not null)
            return fuzzy;

        return FindInSqlite(name);
    }

    public decimal? GetServicePrice(string? name) => GetServiceByName(name)?.Price;

    /// <summary>
    /// English-first: the service's own description wins and the Spanish includes text is only a
    /// fallback, the reverse of GetServiceIncludesSpanish.
    /// </summary>
    public string? GetServiceIncludes(string? name)
    {
        var service = GetServiceByName(name);
        if (service is null)
            return null;

        if (!string.IsNullOrWhiteSpace(service.Description))
            return service.Description;

        return FindI18nForService(service.Name)?.IncludesEs;
    }

    public string? GetServiceIncludesSpanish(string? name)
    {
        var service = GetServiceByName(name);
        if (service is null)
            return null;

        var i18n = FindI18nForService(service.Name);
        if (!string.IsNullOrWhiteSpace(i18n?.IncludesEs))
            return i18n.IncludesEs;

        return service.Description;
    }

    public string? GetServiceNameSpanish(string? name)
    {
        var service = GetServiceByName(name);
        if (service is null)
            return null;

        var i18n = FindI18nForService(service.Name);
        // Falls back to the catalog name when no i18n entry fits or its Spanish name is blank.
        return string.IsNullOrWhiteSpace(i18n?.NameEs) ? service.Name : i18n.NameEs;
    }

    /// <summary>Service names / types available under a category (e.g. pedicure).</summary>
    public IReadOnlyList<string> GetServiceTypes(string? categoryOrServiceName)
    {
        // A null argument is treated as a request for pedicure types.
        var needle = Normalize(categoryOrServiceName ?? "pedicure");
        var catalog = GetAllServices();

        // Category names match by containment either way, service names only when they contain the
        // needle, and the pedicure and manicure synonyms through IsCategoryAlias. Distinct keeps
        // the first spelling in SortOrder order.
        var fromCatalog = catalog
            .Where(s =>
                Normalize(s.CategoryName).Contains(needle, StringComparison.Ordinal) ||
                (Normalize(s.CategoryName) is { Length: > 0 } category && needle.Contains(category, StringComparison.Ordinal)) ||
                Normalize(s.Name).Contains(needle, StringComparison.Ordinal) ||
                IsCategoryAlias(needle, s))
            .OrderBy(s => s.SortOrder)
            .Select(s => s.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (fromCatalog.Count > 0)
            return fromCatalog;

        // Used only when no catalog service matched; the Spanish type list of the first matching
        // category is returned as stored, and a category with no types is skipped.
        foreach (var (catKey, cat) in SnapshotCategoryI18n())
        {
            if (Normalize(catKey) == needle ||
                Normalize(cat.NameEs) == needle ||
                needle.Contains(Normalize(catKey), StringComparison.Ordinal) ||
                (Normalize(cat.NameEs) is { Length: > 0 } catEs && needle.Contains(catEs, StringComparison.Ordinal)))
            {
                if (cat.TypesEs.Count > 0)
                    return cat.TypesEs;
            }
        }

        // With no match at all, every service name is returned instead of an empty list.
        return catalog.Select(s => s.Name).ToList();
    }

    public (decimal Min, decimal Max)? GetCategoryPriceRange(string? categoryName)
    {
        // Each type name is resolved back through GetServiceByName and names that resolve to
        // nothing are dropped; for example, types priced 30, 45 and 25 give (25, 45).
        var prices = GetServiceTypes(categoryName)
            .Select(name => GetServiceByName(name))
            .Where(s => s is not null)
            .Select(s => s!.Price)
            .ToList();

        // Null rather than a zero range when no type resolves to a priced service.
        if (prices.Count == 0)
            return null;

        return (prices.Min(), prices.Max());
    }

    public string DisplayName(ServiceItem service, string lang) =>
        lang == "es"
            ? GetServiceNameSpanish(service.Name) ?? service.Name
            : service.Name;

    /// <summary>
    /// For Spanish, blank Spanish text falls back to the description; the service name itself is
    /// the last resort, so the result is never blank when the name is not.
    /// </summary>
    public string IncludesText(ServiceItem service, string lang)
    {
        if (lang == "es")
        {
            var es = GetServiceIncludesSpanish(service.Name);
            if (!string.IsNullOrWhiteSpace(es))
                return es;
        }

        return !string.IsNullOrWhiteSpace(service.Description)
            ? service.Description
            : service.Name;
    }

    private ServiceItem? FindInSqlite(string name)
    {
        if (_db is null)
            return null;
        try
        {
            // Blocks on the asynchronous lookup; the original, un-normalized name is passed
            // through.
            var row = _db.FindServiceByNameAsync(name).GetAwaiter().GetResult();
            if (row is null)
                return null;
            // Rows from the database carry no category or upsell data, so those properties keep
            // their defaults.
            return new ServiceItem
            {
                Id = row.Id,
                Name = row.Name,
                Description = row.Description,
                Price = row.Price,
                DurationMinutes = row.DurationMinutes,
                IsActive = row.IsActive,
                SortOrder = row.SortOrder
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first i18n entry whose key contains the name, is contained in it, or shares
    /// words with it; dictionary order decides between several candidates.
    /// </summary>
    private ServiceI18nEntry? FindI18nForService(string serviceName)
    {
        var n = Normalize(serviceName);
        foreach (var (key, entry) in SnapshotI18n())
        {
            if (n.Contains(Normalize(key), StringComparison.Ordinal) ||
                Normalize(key).Contains(n, StringComparison.Ordinal) ||
                TokensOverlap(n, Normalize(key)))
            {
                return entry;
            }
        }

        return null;
    }

    private static bool IsCategoryAlias(string needle, ServiceItem s)
    {
        // Maps short and Spanish forms of pedicure and manicure to a stem match on category or
        // service name, so "pedicura" finds services in a "Pedicures" category.
        if (needle is "pedi" or "pedicure" or "pedicura")
            return Normalize(s.CategoryName).Contains("pedi", StringComparison.Ordinal) ||
                   Normalize(s.Name).Contains("pedi", StringComparison.Ordinal);
        if (needle is "mani" or "manicure" or "manicura")
            return Normalize(s.CategoryName).Contains("mani", StringComparison.Ordinal) ||
                   Normalize(s.Name).Contains("mani", StringComparison.Ordinal);
        return false;
    }

    /// <summary>
    /// Lookups enumerate a copy taken under the lock, so a concurrent LoadI18n cannot change the
    /// dictionary mid-loop.
    /// </summary>
    private Dictionary<string, ServiceI18nEntry> SnapshotI18n()
    {
        lock (_sync)
            return new Dictionary<string, ServiceI18nEntry>(_i18n, StringComparer.OrdinalIgnoreCase);
    }

    private Dictionary<string, CategoryI18nEntry> SnapshotCategoryI18n()
    {
        lock (_sync)
            return new Dictionary<string, CategoryI18nEntry>(_categoryI18n, StringComparer.OrdinalIgnoreCase);
    }

    private void EnsureStarted()
    {
        if (_started)
            return;
        // When App.Services is null, the repository stays unstarted and tries again on the next
        // call.
        if (App.Services is not null)
            Start(App.Services);
    }

    /// <summary>
    /// Counts words of a that are longer than two characters and also appear in b; a needs two such
    /// words, or one when it has a single word. "gel manicure deluxe" against "deluxe gel manicure
    /// spa" matches three words and passes, while a lone word of two letters never can.
    /// </summary>
    private static bool TokensOverlap(string a, string b)
    {
        var tokensA = a.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var tokensB = b.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokensA.Length == 0 || tokensB.Length == 0)
            return false;
        var set = new HashSet<string>(tokensB);
        return tokensA.Count(t => t.Length > 2 && set.Contains(t)) >= Math.Min(2, tokensA.Length);
    }

    /// <summary>
    /// Lowercases, decomposes accented letters and keeps only letters, digits and spaces, which
    /// drops the split-off accent marks; "Pédicure Spa!" becomes "pedicure spa".
    /// </summary>
    private static string Normalize(string s) =>
        new string(s.ToLowerInvariant()
            .Normalize(NormalizationForm.FormD)
            .Where(c => char.IsLetterOrDigit(c) || c == ' ')
            .ToArray()).Trim();
}
