/*
 * Builds the kiosk's service menu and category list from the current settings held by
 * ISettingsService, and answers lookups by category and by spoken text. Active service definitions
 * are mapped once into ServiceItem objects and cached until the settings raise SettingsChanged.
 * The mapping moves wax-looking services into a waxing category and infers a menu tab for services
 * with no usable category id. Reading the category list first repairs the stored settings when
 * needed, adding standard categories that active services imply and removing leftover, demo or
 * unreferenced generic categories, then clears the cache so services are remapped against the
 * repaired list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SalonCheckin.Models;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

public sealed class ServiceCatalogService : IServiceCatalogService
{
    private readonly ISettingsService _settings;
    /// <summary>
    /// Mapped active services, built from settings on first read; null means the next
    /// GetServicesAsync call rebuilds the list.
    /// </summary>
    private IReadOnlyList<ServiceItem>? _cache;

    public ServiceCatalogService(ISettingsService settings)
    {
        _settings = settings;
        // Any settings change drops the cached services, so the next read maps them again from the
        // new settings instead of serving old names, prices or categories.
        _settings.SettingsChanged += (_, _) => _cache = null;
        // Loads the upsells at construction; MapServices repeats this on every rebuild, so upsells
        // follow later settings changes as well.
        UpsellService.RefreshFromSettings(_settings.Current.Upsells);
    }

    public Task<IReadOnlyList<ServiceItem>> GetServicesAsync()
    {
        // The first call after construction, or after the cache was cleared, pays for the mapping;
        // later calls return the same list instance.
        _cache ??= MapServices(_settings.Current);
        return Task.FromResult(_cache);
    }

    public Task<IReadOnlyList<CategoryDefinition>> GetCategoriesAsync()
    {
        var current = _settings.Current;
        // Both checks run on the live settings before any write, so UpdateSetting is called only
        // when a standard category is missing or a category qualifies for pruning; with settled
        // settings this method writes nothing.
        if (NeedsStandardCategory(current) || NeedsInventedCategoryPrune(current))
        {
            _settings.UpdateSetting(s =>
            {
                // Adding comes before pruning, and since an active service implies each added
                // category, ShouldPruneCategory finds it referenced and keeps it.
                EnsureStandardCategories(s);
                PruneUnreferencedInventedCategories(s);
            });
            // Category names and icons feed the mapped services, so the cached list is discarded
            // after the repair.
            _cache = null;
        }

        // Filters again at read time, so inactive categories, lash or eyelash names and demo ids
        // never reach the caller even while still stored. Example: Waxing and Acrylic at SortOrder
        // 2 and Kids at 1 come back as Kids, Acrylic, Waxing, with the tie broken by name.
        return Task.FromResult<IReadOnlyList<CategoryDefinition>>((_settings.Current.Categories ?? new List<CategoryDefinition>())
            .Where(c => c.Active)
            .Where(c => !IsInventedLeftoverCategory(c.Name))
            .Where(c => !IsKioskDemoCategoryId(c.Id))
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .ToList());
    }

    /// <summary>
    /// Returns true at the first of Acrylic, Waxing, Pedicure and Dipping that active services
    /// imply but no category provides.
    /// </summary>
    private static bool NeedsStandardCategory(KioskSettings settings)
    {
        // This check covers all four standard categories. It also replaces null
        // lists in the settings it is given.
        settings.Categories ??= new List<CategoryDefinition>();
        settings.Services ??= new List<ServiceDefinition>();

        // A service implies a category either by carrying its name as CategoryId in any case, such
        // as "acrylic", or by a name the keyword helper recognises, such as "Full Set Pink &
        // White".
        if (NeedsMissingCategory(settings, "Acrylic", s => string.Equals(s.CategoryId, "Acrylic", StringComparison.OrdinalIgnoreCase) || LooksLikeAcrylicService(s.Name)))
            return true;
        if (NeedsMissingCategory(settings, "Waxing", s => string.Equals(s.CategoryId, "Waxing", StringComparison.OrdinalIgnoreCase)
            || LooksLikeWaxingService(s.Name)))
            return true;
        if (NeedsMissingCategory(settings, "Pedicure", s => string.Equals(s.CategoryId, "Pedicure", StringComparison.OrdinalIgnoreCase) || LooksLikePedicureService(s.Name)))
            return true;
        if (NeedsMissingCategory(settings, "Dipping", s => string.Equals(s.CategoryId, "Dipping", StringComparison.OrdinalIgnoreCase)
            || LooksLikeDippingService(s.Name)))
            return true;

        return false;
    }

    private static bool NeedsMissingCategory(KioskSettings settings, string categoryName, System.Func<ServiceDefinition, bool> serviceMatcher)
    {
        // Inactive services never require a category; with no matching active service the answer
        // is false even when the category is absent.
        var hasServices = settings.Services.Any(s => s.Active && serviceMatcher(s));
        if (!hasServices)
            return false;

        // The category counts as present when its Id or its Name equals the standard name ignoring
        // case, so a category with Id "wax-1" named "Waxing" satisfies Waxing.
        return !settings.Categories.Any(c => string.Equals(c.Id, categoryName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(c.Name, categoryName, StringComparison.OrdinalIgnoreCase));
    }

    private static bool EnsureStandardCategories(KioskSettings settings)
    {
        var changed = false;
        // The |= operator evaluates both sides, so every EnsureNamedCategory call runs and all
        // missing standard categories are added in one pass.
        changed |= EnsureNamedCategory(settings, "Acrylic", "✨");
        changed |= EnsureNamedCategory(settings, "Waxing", "🕯️");
        changed |= EnsureNamedCategory(settings, "Pedicure", "🦶");
        changed |= EnsureNamedCategory(settings, "Dipping", "💧");
        return changed;
    }

    private static bool EnsureNamedCategory(KioskSettings settings, string name, string icon)
    {
        // Same test as NeedsStandardCategory, written per name with a switch; any other name
        // matches only by CategoryId.
        if (!NeedsMissingCategory(settings, name, s => string.Equals(s.CategoryId, name, StringComparison.OrdinalIgnoreCase)
            || name switch
            {
                "Acrylic" => LooksLikeAcrylicService(s.Name),
                "Waxing" => LooksLikeWaxingService(s.Name),
                "Pedicure" => LooksLikePedicureService(s.Name),
                "Dipping" => LooksLikeDippingService(s.Name),
                _ => false,
            }))
        {
            return false;
        }

        // The new category sorts after everything already present: SortOrder is the highest in
        // use plus one, which a deleted category may have left above the count.
        settings.Categories ??= new List<CategoryDefinition>();
        // Id and Name are both the standard name, so later lookups by either find it. Example:
        // existing SortOrders 1, 2 and 7 give the new category 8; an empty list gives 1.
        settings.Categories.Add(new CategoryDefinition
        {
            Id = name,
            Name = name,
            Icon = icon,
            SortOrder = settings.Categories.Select(c => c.SortOrder).DefaultIfEmpty().Max() + 1,
            Active = true
        });
        // True tells EnsureStandardCategories that a category was added.
        return true;
    }

    private static bool LooksLikeAcrylicService(string? serviceName)
    {
        // Null and blank names become empty and return false; the remaining checks compare
        // lower-cased text by substring, as in the other keyword helpers.
        var name = (serviceName ?? "").Trim().ToLowerInvariant();
        if (name.Length == 0)
            return false;

        // Dip powder counts as acrylic here, so "Dip Powder Refill" is an acrylic service and,
        // through LooksLikeDippingService, never a dipping one.
        return name.Contains("acrylic")
            || name.Contains("dip powder")
            || name.Contains("full set")
            || name.Contains("fill-in")
            || name.Contains("fill in");
    }

    private static bool LooksLikeWaxingService(string? serviceName)
    {
        var name = (serviceName ?? "").Trim().ToLowerInvariant();
        if (name.Length == 0)
            return false;

        // Nail-service words are ruled out before any wax test, so "Pedicure & Leg Wax" and
        // "Acrylic Full Set" are not waxing even though they mention wax or a body area.
        if (name.Contains("pedi")
            || name.Contains("manicure")
            || name.Contains("mani ")
            || name.Contains(" acrylic")
            || name.Contains("acrylic ")
            || name.StartsWith("acrylic")
            || name.Contains("dipping")
            || name.Contains("dip powder"))
        {
            return false;
        }

        // Any remaining name containing "wax", such as "Paraffin Wax Add-on", counts.
        if (name.Contains("wax"))
            return true;

        // Body-area phrases count without the word wax; eyebrow counts only without tint,
        // lamination, lift or henna, so "Eyebrow Shaping" is waxing and "Eyebrow Tint" is not.
        var waxPhrases = name.Contains("brazilian")
            || name.Contains("bikini")
            || name.Contains("hollywood")
            || name.Contains("underarm")
            || name.Contains("under arm")
            || name.Contains("full leg")
            || name.Contains("half leg")
            || name.Contains("upper lip")
            || name.Contains("sideburn")
            || name.Contains("side burn")
            || (name.Contains("eyebrow") && !name.Contains("tint") && !name.Contains("laminat") && !name.Contains("lift") && !name.Contains("henna"));

        // Bare area words count only as the whole trimmed name: "Chin" is waxing, while "Chin &
        // Lip" and "Back Massage" are not.
        if (!waxPhrases && (name == "lip" || name == "chin" || name == "chest" || name == "back" || name == "arms" || name == "face"))
            waxPhrases = true;

        return waxPhrases;
    }

    private static bool LooksLikePedicureService(string? serviceName)
    {
        var name = (serviceName ?? "").Trim().ToLowerInvariant();
        // Any name containing "pedi" is a pedicure, including "Spa Pedicure".
        return name.Length > 0 && name.Contains("pedi");
    }

    private static bool LooksLikeDippingService(string? serviceName)
    {
        var name = (serviceName ?? "").Trim().ToLowerInvariant();
        if (name.Length == 0)
            return false;

        // Acrylic wins over dipping, so a name with both, such as "Dip Full Set", is acrylic only.
        if (LooksLikeAcrylicService(serviceName))
            return false;

        // Example: "Dipping French" and "Dip Color Change" are dipping; "Dip Powder" never gets
        // here because it is acrylic.
        return name.Contains("dipping") || (name.Contains("dip") && !name.Contains("dip powder"));
    }

    public async Task<IReadOnlyList<ServiceItem>> GetServicesByCategoryAsync(string categoryId)
    {
        var all = await GetServicesAsync().ConfigureAwait(false);
        // A null id is treated as empty, and trimming lets " Waxing " find the Waxing category.
        var key = (categoryId ?? "").Trim();
        // The category is found by Id or Name; when none matches, matching proceeds on the raw key
        // alone.
        var category = _settings.Current.Categories.FirstOrDefault(c =>
            string.Equals(c.Id, key, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(c.Name, key, StringComparison.OrdinalIgnoreCase));
        // Example: key "cat-pedi" for a category named "Spa Pedicure" gives the alias set
        // {cat-pedi, Spa Pedicure, Pedicure}.
        var aliases = CategoryAliases(key, category?.Name);

        var matches = all
            .Where(s => ServiceMatchesCategory(s, aliases))
            .ToList();

        // Single modal pick must not show both waxes and pedicures when display names overlap.
        var requestedName = (category?.Name ?? key).Trim();
        if (requestedName.Contains("pedi", StringComparison.OrdinalIgnoreCase)
            || requestedName.Contains("mani", StringComparison.OrdinalIgnoreCase))
        {
            // Applies only when the requested name mentions pedi or mani; a "Bikini Wax" saved
            // under the Pedicure category is then left out of that list.
            matches = matches.Where(s => !LooksLikeWaxingService(s.Name) || LooksLikePedicureService(s.Name)).ToList();
        }

        // The fallbacks run only when the alias match found nothing, and they consider only
        // unassigned services, meaning a blank or demo CategoryId.
        if (matches.Count == 0)
        {
            if (requestedName.Contains("wax", StringComparison.OrdinalIgnoreCase))
            {
                // Wax requests take unassigned services that look like waxing and not like a
                // pedicure.
                matches = all.Where(s =>
                        IsUnassignedCategoryId(s.CategoryId) &&
                        LooksLikeWaxingService(s.Name) &&
                        !LooksLikePedicureService(s.Name))
                    .ToList();
            }
            else
            {
                // Other requests reduce the name to one keyword and take unassigned services whose
                // names contain it; "Pedicure Deluxe" gives "pedi", with wax-looking services kept
                // out. A name with no keyword, such as "Kids", leaves the result empty.
                var keyword = CategoryKeyword(category?.Name ?? key);
                if (keyword.Length > 0)
                {
                    matches = all.Where(s =>
                            IsUnassignedCategoryId(s.CategoryId) &&
                            s.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase) &&
                            (keyword != "pedi" || !LooksLikeWaxingService(s.Name) || LooksLikePedicureService(s.Name)))
                        .ToList();
                }
            }
        }

        // Duplicates collapse by settings id, or for rows without one by name, price and duration
        // together; the first in menu order is kept, then the result is ordered by SortOrder and
        // name.
        return matches
            .DistinctBy(s => string.IsNullOrWhiteSpace(s.SettingsId)
                ? $"name:{s.Name}|{s.Price}|{s.DurationMinutes}"
                : s.SettingsId)
            .OrderBy(s => s.SortOrder)
            .ThenBy(s => s.Name)
            .ToList();
    }

    public async Task<ServiceItem?> FindBySpokenNameAsync(string spoken)
    {
        var all = await GetServicesAsync().ConfigureAwait(false);
        // Blank text matches nothing (every name contains the empty string), as for categories.
        spoken = spoken.Trim();
        if (spoken.Length == 0)
            return null;
        var lower = spoken.ToLowerInvariant();

        // Three passes, each returning the first hit in cached menu order: an exact name ignoring
        // case, then containment in either direction, then a shared word.
        var exact = all.FirstOrDefault(s => s.Name.Equals(spoken, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
            return exact;

        var contains = all.FirstOrDefault(s => s.Name.Contains(spoken, StringComparison.OrdinalIgnoreCase) ||
                                               lower.Contains(s.Name.ToLowerInvariant()));
        if (contains != null)
            return contains;

        // Name words of three letters or fewer are ignored here; spoken "deluxe one please" picks
        // "Deluxe Pedicure" through the word "deluxe".
        return all.FirstOrDefault(s => s.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Any(word => lower.Contains(word.ToLowerInvariant()) && word.Length > 3));
    }

    public async Task<CategoryDefinition?> FindCategoryBySpokenNameAsync(string spoken)
    {
        // Goes through GetCategoriesAsync, so a lookup can itself trigger the settings repair, and
        // it sees only the filtered, ordered category list.
        var categories = await GetCategoriesAsync().ConfigureAwait(false);
        var lower = spoken.Trim().ToLowerInvariant();
        // Blank or whitespace-only text returns null before any matching.
        if (string.IsNullOrWhiteSpace(lower))
            return null;

        var exact = categories.FirstOrDefault(c => c.Name.Equals(spoken, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
            return exact;

        var contains = categories.FirstOrDefault(c => c.Name.Contains(spoken, StringComparison.OrdinalIgnoreCase) ||
                                                      lower.Contains(c.Name.ToLowerInvariant()));
        if (contains != null)
            return contains;

        return categories.FirstOrDefault(c => c.Name
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Any(word => word.Equals(lower, StringComparison.OrdinalIgnoreCase) ||
                         (word.Length >= 3 && lower.Contains(word.ToLowerInvariant()))));
    }

    private static IReadOnlyList<ServiceItem> MapServices(KioskSettings settings)
    {
        UpsellService.RefreshFromSettings(settings.Upsells);
        // Categories with a blank Id are left out of this lookup, and when several share an Id
        // ignoring case the first in list order wins.
        var cats = settings.Categories
            .Where(c => !string.IsNullOrWhiteSpace(c.Id))
            .GroupBy(c => c.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Only active services are mapped, in SortOrder then name order; that order supplies the
        // index used as the id fallback and is the order every lookup in this class walks.
        return settings.Services
            .Where(s => s.Active)
            .OrderBy(s => s.SortOrder).ThenBy(s => s.Name)
            .Select((s, i) =>
            {
                var categoryId = (s.CategoryId ?? "").Trim();
                // Lookup by Id first; a service whose CategoryId holds a category's name instead,
                // such as "Pedicure" for a category with Id "p1", is resolved by the second
                // lookup.
                cats.TryGetValue(categoryId, out var cat);
                if (cat == null)
                {
                    cat = settings.Categories.FirstOrDefault(c =>
                        string.Equals(c.Name, categoryId, StringComparison.OrdinalIgnoreCase));
                }

                // Admin often saves waxes under Manicure / Pedicure category or leaves categoryId stale — reclassify waxes.
                if (LooksLikeWaxingService(s.Name) && !LooksLikePedicureService(s.Name))
                {
                    // Preference goes to a category named or with Id "Waxing", then to any whose
                    // name contains "wax"; with neither, the service gets CategoryId "Waxing" and
                    // no category record.
                    var waxingCat = settings.Categories.FirstOrDefault(c =>
                        string.Equals(c.Name, "Waxing", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(c.Id, "Waxing", StringComparison.OrdinalIgnoreCase));
                    if (waxingCat == null)
                    {
                        waxingCat = settings.Categories.FirstOrDefault(c =>
                            (c.Name ?? "").Contains("wax", StringComparison.OrdinalIgnoreCase));
                    }

                    categoryId = waxingCat?.Id ?? "Waxing";
                    cat = waxingCat;
                }

                // Display name order: the resolved category's name, then "Waxing" for wax services
                // without one, then a title-based guess for blank or demo ids, otherwise the raw
                // CategoryId. Example: "Gel Manicure" under "cat-mani" with no such category shows
                // "Manicure" while keeping CategoryId "cat-mani".
                string name;
                if (cat != null)
                    name = cat.Name;
                else if (LooksLikeWaxingService(s.Name) && !LooksLikePedicureService(s.Name))
                    name = "Waxing";
                else if (IsUnassignedCategoryId(categoryId))
                {
                    var inferred = InferMenuCategory(s.Name);
                    name = inferred.Length > 0 ? inferred : "";
                }
                else
                    name = categoryId;

                // The icon falls back to the waxing icon for a Waxing name and a generic diamond
                // otherwise; ToList gives the item its own upsell lists, separate from the
                // settings object.
                return new ServiceItem
                {
                    Id = StableInt(s.Id, i + 1),
                    SettingsId = s.Id,
                    Name = s.Name,
                    Description = s.Description,
                    Price = s.Price,
                    DurationMinutes = s.DurationMinutes,
                    IsActive = s.Active,
                    SortOrder = s.SortOrder,
                    CategoryId = categoryId,
                    CategoryName = name,
                    CategoryIcon = cat?.Icon ?? (string.Equals(name, "Waxing", StringComparison.OrdinalIgnoreCase) ? "🕯️" : "◆"),
                    IncludedUpsells = s.IncludedUpsells.ToList(),
                    RecommendedUpsells = s.RecommendedUpsells.ToList(),
                };
            })
            .ToList();
    }

    private static bool ServiceMatchesCategory(ServiceItem service, HashSet<string> aliases)
    {
        var id = (service.CategoryId ?? "").Trim();
        // A real category id must itself be among the aliases; demo ids count as unassigned, so
        // such services fall through to the mapped CategoryName, as "cat-mani" with name
        // "Manicure" matching a Manicure request.
        if (!IsUnassignedCategoryId(id) && aliases.Contains(id))
            return true;

        // Services with a real id match only through that id, never through their mapped name.
        return IsUnassignedCategoryId(id) && aliases.Contains(service.CategoryName ?? "");
    }

    private static bool IsUnassignedCategoryId(string? categoryId)
    {
        var id = (categoryId ?? "").Trim();
        // Blank ids and demo ids, meaning any starting with cat-pedi, cat-mani or cat-spa, are
        // both treated as having no category.
        return id.Length == 0
            || IsKioskDemoCategoryId(id);
    }

    private static string CategoryKeyword(string? name)
    {
        var lower = (name ?? "").Trim().ToLowerInvariant();
        // The first keyword in this order wins, so "Manicure & Pedicure" gives "pedi"; "dip" maps
        // to "dipping", which a service name must then contain in full.
        if (lower.Contains("pedi"))
            return "pedi";
        if (lower.Contains("mani"))
            return "mani";
        if (lower.Contains("wax"))
            return "wax";
        if (lower.Contains("acrylic"))
            return "acrylic";
        if (lower.Contains("dip"))
            return "dipping";
        if (lower.Contains("add"))
            return "add";
        return "";
    }

    private static HashSet<string> CategoryAliases(string key, string? name)
    {
        // The key always stays in the set even when it is an id; entries equal ignoring case
        // collapse into one.
        var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { key };
        if (!string.IsNullOrWhiteSpace(name))
            aliases.Add(name.Trim());

        // With a null name the key decides the extra aliases; only the first matching branch adds
        // any, so "Spa Pedicure" gains the pedicure aliases and not the spa ones.
        var lower = (name ?? key).Trim().ToLowerInvariant();
        if (lower.Contains("pedi"))
        {
            aliases.Add("Pedicure");
            aliases.Add("cat-pedi");
        }
        else if (lower.Contains("mani"))
        {
            aliases.Add("Manicure");
            aliases.Add("cat-mani");
        }
        else if (lower.Contains("wax"))
        {
            aliases.Add("Waxing");
            aliases.Add("Wax");
        }
        else if (lower.Contains("acrylic") || lower.Contains("enhancement"))
        {
            aliases.Add("Acrylic");
            aliases.Add("Enhancements");
        }
        else if (lower.Contains("dip"))
        {
            aliases.Add("Dipping");
            aliases.Add("Dip");
        }
        else if (lower.Contains("spa"))
        {
            aliases.Add("Spa");
            aliases.Add("cat-spa");
        }
        else if (lower.Contains("add"))
        {
            aliases.Add("Add-on");
            aliases.Add("Addon");
        }

        return aliases;
    }

    /// <summary>True when any category should be pruned from the settings.</summary>
    private static bool NeedsInventedCategoryPrune(KioskSettings settings)
    {
        // Replacing a null list writes to the settings object passed in, as NeedsStandardCategory
        // does.
        settings.Categories ??= new List<CategoryDefinition>();
        // True as soon as one category qualifies; ShouldPruneCategory rebuilds its referenced set
        // for each category it checks.
        return settings.Categories.Any(c => ShouldPruneCategory(c, settings));
    }

    private static bool PruneUnreferencedInventedCategories(KioskSettings settings)
    {
        settings.Categories ??= new List<CategoryDefinition>();
        settings.Services ??= new List<ServiceDefinition>();
        // RemoveAll returns the number removed, so the result is true only when at least one
        // category went.
        return settings.Categories.RemoveAll(c => ShouldPruneCategory(c, settings)) > 0;
    }

    private static bool ShouldPruneCategory(CategoryDefinition c, KioskSettings settings)
    {
        settings.Services ??= new List<ServiceDefinition>();
        // Lash or eyelash names or ids and demo ids are removed even when active services still
        // point at them.
        if (IsInventedLeftoverCategory(c.Name) || IsInventedLeftoverCategory(c.Id) || IsKioskDemoCategoryId(c.Id))
            return true;

        // Collects every category an active service points at: its trimmed non-demo CategoryId,
        // plus a standard name for each kind of service the keyword helpers see among active
        // services.
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var service in settings.Services.Where(s => s.Active))
        {
            var id = (service.CategoryId ?? "").Trim();
            if (id.Length > 0 && !IsKioskDemoCategoryId(id))
                referenced.Add(id);
        }

        // Example: an active "Spa Pedicure" with a blank CategoryId still keeps a category named
        // Pedicure.
        if (settings.Services.Any(s => s.Active && LooksLikeAcrylicService(s.Name)))
            referenced.Add("Acrylic");
        if (settings.Services.Any(s => s.Active && LooksLikeWaxingService(s.Name)))
            referenced.Add("Waxing");
        if (settings.Services.Any(s => s.Active && LooksLikePedicureService(s.Name)))
            referenced.Add("Pedicure");
        if (settings.Services.Any(s => s.Active && LooksLikeDippingService(s.Name)))
            referenced.Add("Dipping");

        // A referenced category is kept whatever its name.
        if (referenced.Contains(c.Id ?? "") || referenced.Contains(c.Name ?? ""))
            return false;

        // An unreferenced category with Id "Spa" goes regardless of its display name.
        if ((c.Id ?? "").Trim().Equals("Spa", StringComparison.OrdinalIgnoreCase))
            return true;

        // Other unreferenced categories go only when the name or id is a generic one; an
        // unreferenced custom category such as "Kids" stays.
        return IsInferableExtraCategory(c.Name) || IsInferableExtraCategory(c.Id);
    }

    /// <summary>Demo category ids (cat-pedi / cat-mani / cat-spa).</summary>
    private static bool IsKioskDemoCategoryId(string? id)
    {
        var trimmed = (id ?? "").Trim();
        // Prefix match, so "cat-pedicure" or "CAT-SPA-2" also count as demo ids.
        return trimmed.StartsWith("cat-pedi", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("cat-mani", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("cat-spa", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Generic category names that are pruned when no active service references them.</summary>
    private static bool IsInferableExtraCategory(string? name)
    {
        var trimmed = (name ?? "").Trim();
        // Whole-value comparison after trimming, ignoring case: "Gel" qualifies, "Gel Polish" does
        // not.
        return trimmed.Equals("Spa", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Gel", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Add-on", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Addon", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Facial", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Manicure", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Pedicure", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Any stray lash-and-brow or eyelash bucket — not part of kiosk services.</summary>
    private static bool IsInventedLeftoverCategory(string? name)
    {
        // Example: "Lash & Brow" becomes "lash   brow" here, and the loop below reduces it to
        // "lash brow".
        var normalized = (name ?? "").Trim().ToLowerInvariant()
            .Replace('&', ' ')
            .Replace('/', ' ')
            .Replace('-', ' ');
        // Repeats because one Replace pass turns four spaces into two, which still needs another
        // pass.
        while (normalized.Contains("  ", StringComparison.Ordinal))
            normalized = normalized.Replace("  ", " ", StringComparison.Ordinal);
        normalized = normalized.Trim();

        switch (normalized)
        {
            case "lash and brow":
            case "lashes and brows":
            case "lash brow":
            case "eyelashes":
            case "lashes brows":
            case "eyelash extension":
            case "eyelash extensions":
            case "facial and eyelash":
            case "facial and eyelashes":
                return true;
        }

        // Beyond the listed phrases, any name containing "eyelash" counts, and any with both
        // "lash" and "brow", such as "Brow Lamination & Lash Lift"; "Eyebrow Wax" alone does not.
        if (normalized.Contains("eyelash", StringComparison.Ordinal))
            return true;

        return normalized.Contains("lash", StringComparison.Ordinal)
            && normalized.Contains("brow", StringComparison.Ordinal);
    }

    /// <summary>When an unassigned row has no matching category record, infer the right menu tab from the title.</summary>
    private static string InferMenuCategory(string? serviceName)
    {
        var lower = (serviceName ?? "").Trim().ToLowerInvariant();
        if (lower.Length == 0)
            return "";

        // Checks run in a fixed order and the first hit names the tab, so "Gel Manicure" becomes
        // Manicure rather than Gel and "Spa Pedicure" becomes Pedicure rather than Spa.
        if (lower.Contains("add-on") || lower.Contains("add on") || lower.Contains("addon") || lower.Contains("nail art"))
            return "Add-on";
        // Waxing is tested with the same exclusions as elsewhere, so "Pedicure & Leg Wax" falls
        // through to Pedicure.
        if (LooksLikeWaxingService(serviceName))
            return "Waxing";
        if (lower.Contains("pedi"))
            return "Pedicure";
        if (lower.Contains("mani"))
            return "Manicure";
        if (lower.Contains("acrylic") || lower.Contains("dip powder") || lower.Contains("full set")
            || lower.Contains("fill-in") || lower.Contains("fill in"))
            return "Acrylic";
        if (lower.Contains("dipping") || (lower.Contains("dip") && !lower.Contains("dip powder")))
            return "Dipping";
        if (lower.Contains("wax"))
            return "Waxing";
        if (lower.Contains("facial"))
            return "Facial";
        if (lower.Contains("gel"))
            return "Gel";
        if (lower.Contains("spa"))
            return "Spa";

        // An empty result leaves the mapped CategoryName empty.
        return "";
    }

    private static int StableInt(string id, int fallback)
    {
        // Folds each character into a running hash that starts at 17 and multiplies by 31, letting
        // int arithmetic wrap on overflow. Example: id "ab" gives (17*31+97)*31+98 = 19442. A zero
        // hash falls back to the 1-based position among active services; int.MinValue, which has
        // no positive counterpart, is taken as int.MaxValue.
        var hash = Math.Abs(Math.Max(id.Aggregate(17, (h, c) => h * 31 + c), -int.MaxValue));
        // The hash depends only on the id text, so the same settings id gives the same ServiceItem
        // Id across rebuilds, while the positional fallback shifts when services are added or
        // reordered.
        return hash != 0 ? hash : fallback;
    }
}
