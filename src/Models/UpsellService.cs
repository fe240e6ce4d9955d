/*
 * Models an add-on service and keeps a static Catalog that is first built from the default
 * settings' Upsells and then replaced by RefreshFromSettings. Spoken requests are matched by
 * normalizing the text and scoring each candidate with SpokenMatchScore, keeping the highest
 * scorer above a threshold. GetRecommendedFor filters the same Catalog for one service.
 * InferServiceCategory guesses a category from a service's name.
 */
using SalonCheckin.Models.Settings;

namespace SalonCheckin.Models;

public class UpsellService
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public int ExtraMinutes { get; set; }
    public string Category { get; set; } = string.Empty;
    /// <summary>References ServiceItem.Id (string) so upsell only shows for the matching parent service.</summary>
    public string ServiceId { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsPremium { get; set; }
    public bool Active { get; set; } = true;

    /// <summary>
    /// Name keywords are checked in order, so "Gel Mask" gets the mask symbol because "mask" is
    /// tested before "gel". Only names with none of these keywords fall back to Category.
    /// </summary>
    public string Icon
    {
        get
        {
            string n = Name.ToLowerInvariant();
            if (n.Contains("hot stone")) return "♨";
            if (n.Contains("jelly")) return "◆";
            if (n.Contains("callus")) return "✦";
            if (n.Contains("paraffin")) return "◈";
            if (n.Contains("massage")) return "❋";
            if (n.Contains("mask")) return "❀";
            if (n.Contains("gel")) return "✧";
            return Category.ToLowerInvariant() switch
            {
                "manicure" => "◇",
                "spa" => "✦",
                _ => "◆"
            };
        }
    }

    /// <summary>Upsell catalog mapped from settings definitions.</summary>
    public static IReadOnlyList<UpsellService> Catalog { get; private set; } = Map(SettingsServiceDefaults());

    /// <summary>
    /// Swaps in a whole new list holding only active definitions. The startup catalog from defaults
    /// is mapped without this Active filter.
    /// </summary>
    public static void RefreshFromSettings(IEnumerable<UpsellDefinition> definitions)
    {
        Catalog = Map(definitions.Where(u => u.Active));
    }

    /// <summary>
    /// Case-insensitive. With duplicate ids, the first catalog entry wins.
    /// </summary>
    public static UpsellService? FindById(string id) =>
        Catalog.FirstOrDefault(u => u.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Text under 3 characters after normalizing is rejected. The strict &gt; keeps the earliest
    /// entry on ties. SpokenMatchScore only returns 0 or at least 4, so the &gt;= 2 check accepts
    /// any nonzero score.
    /// </summary>
    public static UpsellService? FindBySpokenName(string spoken)
    {
        if (string.IsNullOrWhiteSpace(spoken)) return null;
        string n = NormalizeSpoken(spoken);
        if (n.Length < 3) return null;

        UpsellService? best = null;
        int bestScore = 0;
        foreach (var u in Catalog)
        {
            int score = SpokenMatchScore(n, u);
            if (score > bestScore)
            {
                bestScore = score;
                best = u;
            }
        }

        return bestScore >= 2 ? best : null;
    }

    /// <summary>
    /// Match speech within a specific visible/recommended set (case-insensitive).
    /// </summary>
    public static UpsellService? FindBySpokenName(string spoken, IEnumerable<UpsellService> visible)
    {
        // A null set, or a set with only null entries, falls back to searching the whole catalog.
        var pool = visible?.Where(u => u != null).ToList() ?? new List<UpsellService>();
        if (pool.Count == 0) return FindBySpokenName(spoken);
        if (string.IsNullOrWhiteSpace(spoken)) return null;
        string n = NormalizeSpoken(spoken);
        if (n.Length < 3) return null;

        UpsellService? best = null;
        int bestScore = 0;
        foreach (var u in pool)
        {
            int score = SpokenMatchScore(n, u);
            if (score > bestScore)
            {
                bestScore = score;
                best = u;
            }
        }

        // With no hit in the visible set, the whole catalog is searched, so the result may be an
        // item that is not in the set.
        return bestScore >= 2 ? best : FindBySpokenName(spoken);
    }

    /// <summary>
    /// Scores in tiers: 10 for an exact name or id, 8 for name containment, 7 for id containment,
    /// then 6, 5 or 4 from word hits. For example, "add paraffin please" against "Paraffin Wax" (id
    /// not matching) hits only "paraffin". That is 1 of 2 tokens, and "paraffin" has at least 5
    /// letters and appears in the text, so it scores 4.
    /// </summary>
    private static int SpokenMatchScore(string spoken, UpsellService u)
    {
        string name = NormalizeSpoken(u.Name);
        string id = NormalizeSpoken(u.Id.Replace('-', ' '));
        // An empty name gives 0 even if the id would match.
        if (name.Length == 0) return 0;
        if (name == spoken || id == spoken) return 10;
        if (name.Contains(spoken) || spoken.Contains(name)) return 8;
        if (id.Length >= 3 && (id.Contains(spoken) || spoken.Contains(id))) return 7;

        string[] spokenWords = spoken.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Name words of 2 letters or fewer are dropped, so they can neither count as hits nor
        // raise the all-tokens total.
        string[] nameTokens = name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 2)
            .ToArray();
        if (nameTokens.Length == 0) return 0;

        // A spoken word of 2 letters or fewer is no hit either, so the "a" of "a gel manicure" is
        // not found inside "paraffin".
        int hits = nameTokens.Count(w =>
            spokenWords.Any(s => s == w || s.Contains(w) || (s.Length > 2 && w.Contains(s))));
        if (hits == 0) return 0;
        if (hits == nameTokens.Length) return 6;
        if (hits >= 2) return 5;
        // A single hit counts only through a name token of 5+ letters found in the text. "hot wax
        // treatment" against "Paraffin Wax" hits only "wax" and scores 0, unless the id matches.
        if (hits == 1 && nameTokens.Any(w => w.Length >= 5 && spoken.Contains(w))) return 4;
        return 0;
    }

    private static string NormalizeSpoken(string value)
    {
        // Lower-cases, turns every non-letter or non-digit into a space, and collapses the runs:
        // "Hot-Stone  Massage!" becomes "hot stone massage".
        var spaced = new string(value.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : ' ').ToArray());
        return string.Join(' ', spaced.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Catalog rows that are safe for this service: recommended list OR ServiceId match, and not already included.
    /// </summary>
    public static IReadOnlyList<UpsellService> GetRecommendedFor(ServiceItem service)
    {
        // Included ids are removed from both the recommended ids and the catalog rows, so an
        // included upsell is never offered again.
        var included = new HashSet<string>(service.IncludedUpsells ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        var recommendedIds = (service.RecommendedUpsells ?? new List<string>())
            .Where(id => !included.Contains(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var serviceKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A row's ServiceId may match either the trimmed SettingsId or the numeric Id as text. A
        // non-positive Id is not used, and the row's own ServiceId is compared untrimmed.
        if (!string.IsNullOrWhiteSpace(service.SettingsId)) serviceKeys.Add(service.SettingsId.Trim());
        if (service.Id > 0) serviceKeys.Add(service.Id.ToString());

        return Catalog
            .Where(u => u.Active && !included.Contains(u.Id))
            .Where(u => recommendedIds.Contains(u.Id)
                        || (!string.IsNullOrWhiteSpace(u.ServiceId) && serviceKeys.Contains(u.ServiceId)))
            .OrderByDescending(u => u.Price)
            .ToList();
    }

    /// <summary>
    /// An explicit CategoryName wins. After that the order of the checks decides the result: "mani
    /// pedi combo" fails the manicure test because it has "pedi", so it becomes Pedicure. "spa
    /// pedicure" also hits "pedi" before "spa" is tested. If nothing matches, it falls back to
    /// CategoryId and then to "".
    /// </summary>
    public static string InferServiceCategory(ServiceItem service)
    {
        if (!string.IsNullOrWhiteSpace(service.CategoryName))
            return service.CategoryName;
        string n = (service.Name ?? "").ToLowerInvariant();
        if (n.Contains("wax") || n.Contains("brazilian") || n.Contains("bikini") || n.Contains("hollywood") ||
            n.Contains("underarm"))
            return "Waxing";
        if (n.Contains("manicure") || (n.Contains("mani") && !n.Contains("pedi"))) return "Manicure";
        if (n.Contains("pedi")) return "Pedicure";
        if (n.Contains("acrylic") || n.Contains("dip powder")) return "Acrylic";
        if (n.Contains("spa") && !n.Contains("pedicure")) return "Spa";
        if (!string.IsNullOrWhiteSpace(service.CategoryId))
            return service.CategoryId;
        return "";
    }

    /// <summary>
    /// A null ServiceId in a definition becomes "", so the IsNullOrWhiteSpace checks above see a
    /// blank string rather than null.
    /// </summary>
    private static List<UpsellService> Map(IEnumerable<UpsellDefinition> defs) =>
        defs.Select(u => new UpsellService
        {
            Id = u.Id,
            Name = u.Name,
            Price = u.Price,
            ExtraMinutes = u.ExtraMinutes,
            Category = u.Category,
            ServiceId = u.ServiceId ?? "",
            Description = u.Description,
            IsPremium = u.IsPremium,
            Active = u.Active
        }).ToList();

    /// <summary>
    /// Called from the Catalog initializer, so building a default settings object is part of this
    /// type's static setup.
    /// </summary>
    private static IEnumerable<UpsellDefinition> SettingsServiceDefaults() =>
        Services.SettingsService.CreateDefaultSettings().Upsells;
}
