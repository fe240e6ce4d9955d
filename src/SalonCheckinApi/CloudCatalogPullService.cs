/*
 * Pulls the salon's published profile from the cloud API and rewrites the local catalog from it:
 * salon details, categories, upsells, services and technicians. If the cloud profile is missing or
 * belongs to a different salon, it reads a local snapshot instead. PullAsync runs one pull at a
 * time behind a semaphore. It drops built-in demo entries when the catalog comes from a hub, then
 * makes all changes inside a single UpdateSetting delegate. Inside the delegate the order matters:
 * categories, then upsells, then services (which point at upsell ids), then category repair and
 * pruning, then technicians. The static helpers sort services and categories by keyword matches on
 * their names and ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.Services.Onboarding;
using SalonCheckin.Helpers;

namespace SalonCheckin.SalonCheckinApi;

/// <summary>
/// Pulls published salon catalog + roster from the cloud API into local settings.
/// Falls back to a local catalog snapshot when the cloud profile is unavailable.
/// </summary>
public sealed class CloudCatalogPullService
{
    private readonly ISalonCheckinPosApiClient _api;
    private readonly ISettingsService _settings;
    private readonly FirstRunOnboardingStore _firstRun;
    /// <summary>
    /// One slot, so overlapping pulls queue behind each other instead of writing to settings at the
    /// same time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CloudCatalogPullService(
        ISalonCheckinPosApiClient api,
        ISettingsService settings,
        FirstRunOnboardingStore firstRun)
    {
        _api = api;
        _settings = settings;
        _firstRun = firstRun;
    }

    /// <summary>Fetch cloud profile and apply categories, services, and technicians.</summary>
    public async Task<bool> PullAsync(CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try block. If it is cancelled, the exception escapes without
        // reaching the finally, so a slot that was never taken is never released.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A pull needs finished onboarding and a local salon id; without either it reports
            // false and changes nothing.
            if (!_firstRun.IsOnboardingFinished || string.IsNullOrWhiteSpace(_settings.Current.SalonId))
                return false;

            var localSalonId = _settings.Current.SalonId.Trim();
            var localPhone = _settings.Current.SalonPhone;
            var profile = await _api.GetProfileAsync(cancellationToken).ConfigureAwait(false);
            // A cloud profile naming another salon is discarded and the snapshot is used instead;
            // a profile with a blank SalonId is still accepted.
            if (profile is not null
                && !string.IsNullOrWhiteSpace(profile.SalonId)
                && !SalonTenant.IdsMatch(profile.SalonId, localSalonId))
            {
                profile = null;
            }
            // The snapshot is looked up by the local salon id and the phone captured before this
            // pull could overwrite it.
            profile ??= CatalogSnapshotReader.TryRead(localSalonId, localPhone);
            if (profile is null)
                return false;

            // Null collections count as empty, and each is copied into a list so the hub filtering
            // below can replace it.
            var categories = (profile.Categories ?? []).ToList();
            var services = (profile.Services ?? []).ToList();
            var techs = (profile.Technicians ?? []).ToList();
            var upsells = (profile.Upsells ?? []).ToList();

            // With nothing published at all the pull reports false and leaves the existing local
            // catalog untouched, instead of wiping it.
            if (categories.Count == 0 && services.Count == 0 && techs.Count == 0 && upsells.Count == 0)
                return false;

            // A hub catalog (numeric technician ids) drops the built-in kiosk demo entries.
            if (techs.Any(t => int.TryParse(t.Id, out _)))
            {
                techs = techs.Where(t => !IsKioskDemoTechOrServiceId(t.Id)).ToList();
                services = services.Where(x => !IsOrphanKioskDemoService(x)).ToList();
                // Built after the service filter so the upsell check sees only the services that
                // remain, compared trimmed and case-insensitively.
                var keptServiceIds = services.Select(x => (x.Id ?? "").Trim())
                    .Where(id => id.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
                upsells = upsells.Where(u => !IsOrphanKioskDemoUpsell(u, keptServiceIds)).ToList();
                categories = categories.Where(c => !IsKioskDemoCategoryId(c.Id)).ToList();
            }

            _settings.UpdateSetting(s =>
            {
                s.CloudCatalogReplaced = true;
                // Blank profile fields leave the current values in place, so a sparse snapshot
                // does not erase the salon name, phone, address or hours.
                if (!string.IsNullOrWhiteSpace(profile.SalonName))
                    s.SalonName = profile.SalonName.Trim();
                if (!string.IsNullOrWhiteSpace(profile.SalonPhone))
                    s.SalonPhone = profile.SalonPhone.Trim();
                if (!string.IsNullOrWhiteSpace(profile.SalonAddress))
                    s.SalonAddress = profile.SalonAddress.Trim();
                if (!string.IsNullOrWhiteSpace(profile.SalonHours))
                    s.SalonHours = profile.SalonHours.Trim();
                if (!string.IsNullOrWhiteSpace(profile.TimeZoneId))
                {
                    s.TimeZoneId = profile.TimeZoneId.Trim();
                    // Applied here, before SalonClock.Now is read further down to decide
                    // technician availability in this same update.
                    SalonClock.Use(s.TimeZoneId);
                }

                // Only fills an empty local id; an existing id is never replaced by the profile's.
                if (!string.IsNullOrWhiteSpace(profile.SalonId) && string.IsNullOrWhiteSpace(s.SalonId))
                    s.SalonId = profile.SalonId.Trim();

                // Captured before Technicians is replaced, so locally stored photos survive a pull
                // that publishes none. Keyed by the trimmed id, as it is looked up; of two
                // technicians sharing an id the first one's photo is kept.
                var photosById = s.Technicians
                    .Where(t => !string.IsNullOrWhiteSpace(t.Id) && !string.IsNullOrWhiteSpace(t.PhotoPath))
                    .GroupBy(t => t.Id.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().PhotoPath, StringComparer.OrdinalIgnoreCase);

                // Earlier technician records by trimmed id. They supply work days and the
                // off-today flag when the pull publishes no schedule for a technician.
                var priorById = s.Technicians
                    .Where(t => !string.IsNullOrWhiteSpace(t.Id))
                    .GroupBy(t => t.Id.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // Existing icons indexed by id and, below, by name, so a re-published category
                // without an icon keeps the one it had locally.
                var iconsById = s.Categories
                    .Where(c => !string.IsNullOrWhiteSpace(c.Id) && !string.IsNullOrWhiteSpace(c.Icon))
                    .GroupBy(c => c.Id.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().Icon, StringComparer.OrdinalIgnoreCase);

                var iconsByName = s.Categories
                    .Where(c => !string.IsNullOrWhiteSpace(c.Name) && !string.IsNullOrWhiteSpace(c.Icon))
                    .GroupBy(c => c.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().Icon, StringComparer.OrdinalIgnoreCase);

                // Nameless categories, lash/brow leftovers and demo category ids are dropped here
                // whether or not hub mode was on.
                s.Categories = categories
                    .Where(c => !string.IsNullOrWhiteSpace(c.Name))
                    .Where(c => !IsInventedLeftoverCategory(c.Name) && !IsKioskDemoCategoryId(c.Id))
                    .Select(c =>
                    {
                        // A missing id becomes the first 8 hex characters of a new GUID, so an
                        // id-less item gets a different id on every pull.
                        var id = string.IsNullOrWhiteSpace(c.Id)
                            ? Guid.NewGuid().ToString("N")[..8]
                            : c.Id.Trim();
                        var name = c.Name.Trim();
                        // Icon priority runs published icon, then local icon by id, then local
                        // icon by name, then "◆". For example, a category "Nails" with no icon
                        // whose id "3" had "💅" locally gets "💅".
                        var icon = !string.IsNullOrWhiteSpace(c.Icon)
                            ? c.Icon.Trim()
                            : iconsById.TryGetValue(id, out var byId)
                                ? byId
                                : iconsByName.TryGetValue(name, out var byName)
                                    ? byName
                                    : "◆";
                        return new CategoryDefinition
                        {
                            Id = id,
                            Name = name,
                            Icon = icon,
                            SortOrder = c.SortOrder,
                            Active = c.Active
                        };
                    })
                    .ToList();

                // Add-on menu items attached to a parent service.
                s.Upsells = upsells
                    .Where(u => !string.IsNullOrWhiteSpace(u.Name))
                    .Select(u => new UpsellDefinition
                    {
                        Id = string.IsNullOrWhiteSpace(u.Id) ? Guid.NewGuid().ToString("N")[..8] : u.Id.Trim(),
                        Name = u.Name.Trim(),
                        Price = u.Price,
                        ExtraMinutes = u.ExtraMinutes,
                        Category = u.Category ?? "General",
                        ServiceId = u.ServiceId ?? "",
                        Description = u.Description ?? "",
                        Active = u.Active
                    })
                    .ToList();

                s.Services = services
                    .Where(x => !string.IsNullOrWhiteSpace(x.Name))
                    .Select(x =>
                    {
                        var id = string.IsNullOrWhiteSpace(x.Id)
                            ? Guid.NewGuid().ToString("N")[..8]
                            : x.Id.Trim();
                        var name = x.Name.Trim();
                        var rawCategoryId = (x.CategoryId ?? "").Trim();
                        // Remap obvious waxing services away from a stale pedicure/manicure CategoryId.
                        if (LooksLikeWaxingService(name) && !LooksLikePedicureService(name))
                        {
                            var waxCategoryId = s.Categories
                                    ?.FirstOrDefault(c => string.Equals(c.Name, "Waxing", System.StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(c.Id, "Waxing", System.StringComparison.OrdinalIgnoreCase)
                                        || (c.Name ?? "").Contains("wax", System.StringComparison.OrdinalIgnoreCase))
                                    ?.Id
                                ?? "Waxing";
                            if (string.IsNullOrWhiteSpace(rawCategoryId) || IsKioskDemoCategoryId(rawCategoryId)
                                || rawCategoryId.Contains("pedi", System.StringComparison.OrdinalIgnoreCase)
                                || rawCategoryId.Contains("mani", System.StringComparison.OrdinalIgnoreCase)
                                || rawCategoryId.Contains("acrylic", System.StringComparison.OrdinalIgnoreCase)
                                || rawCategoryId.Contains("dip", System.StringComparison.OrdinalIgnoreCase))
                            {
                                rawCategoryId = waxCategoryId;
                            }
                        }

                        return new ServiceDefinition
                        {
                            Id = id,
                            Name = name,
                            Price = x.Price,
                            DurationMinutes = x.DurationMinutes > 0 ? x.DurationMinutes : 60,
                            CategoryId = rawCategoryId,
                            Description = x.Description ?? "",
                            RecommendedUpsells = s.Upsells.Where(u => string.Equals(u.ServiceId, id, StringComparison.OrdinalIgnoreCase))
                                                         .Select(u => u.Id)
                                                         .ToList(),
                            Active = x.Active,
                            SortOrder = x.SortOrder
                        };
                    })
                    .ToList();

                // Coverage runs after services so every remaining CategoryId gets a category;
                // pruning runs next so categories added or kept without use are removed again.
                EnsureCategoriesCoverServices(s);
                PruneUnreferencedInventedCategories(s);

                // Published salon hours anchor the on-shift window.
                var hours = TechnicianWorkSchedule.ParseSalonHours(s.SalonHours);
                var now = SalonClock.Now;

                s.Technicians = techs
                    .Where(t => !string.IsNullOrWhiteSpace(t.Name))
                    .Select(t =>
                    {
                        var id = string.IsNullOrWhiteSpace(t.Id)
                            ? Guid.NewGuid().ToString("N")[..8]
                            : t.Id.Trim();
                        photosById.TryGetValue(id, out var localPhoto);
                        priorById.TryGetValue(id, out var prior);
                        var work = (t.WorkDays ?? [])
                            .Select(d => new TechnicianWorkDayDefinition
                            {
                                Day = d.Day,
                                Working = d.Working,
                                Open = d.Open,
                                Close = d.Close
                            })
                            .ToList();
                        // Published work days win; otherwise the earlier record's days are reused.
                        // EnsureWeek receives the salon open and close times along with whichever
                        // days were chosen.
                        var resolvedWork = work.Count > 0 ? work : prior?.WorkDays;
                        var weekly = TechnicianWorkSchedule.EnsureWeek(resolvedWork, hours.Open, hours.Close);
                        // The published flag is used when the pull carries a schedule or says off
                        // today; otherwise the earlier value is kept. For example, no work days,
                        // OffToday false and an earlier true gives true, while work days with
                        // OffToday false gives false.
                        var offToday = work.Count > 0 || t.OffToday ? t.OffToday : prior?.OffToday ?? false;
                        return new TechnicianDefinition
                        {
                            Id = id,
                            Name = t.Name.Trim(),
                            PhotoPath = ResolvePhotoPath(id, t.PhotoPath, localPhoto),
                            Skills = t.Skills ?? [],
                            Active = t.Active,
                            OffToday = offToday,
                            IsAvailable = TechnicianWorkSchedule.IsOnShiftNow(offToday, weekly, now, hours.Open, hours.Close),
                            EstimatedWaitMinutes = t.EstimatedWaitMinutes,
                            WorkDays = weekly
                        };
                    })
                    .ToList();
            });

            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
        finally
        {
            // Released on every path after the wait succeeded, so a failed pull does not block
            // later ones.
            _gate.Release();
        }
    }

    /// <summary>
    /// Order of preference: the published path if that file exists, then the earlier local path,
    /// then "&lt;id&gt;" with .jpg, .jpeg, .png, .webp or .bmp in each candidate directory. For
    /// example, only "7.png" present gives that file. With nothing found, it returns the published
    /// or local path as text even though the file is missing, or "".
    /// </summary>
    private static string ResolvePhotoPath(string id, string? published, string? local)
    {
        if (FileExists(published)) return published!.Trim();
        if (FileExists(local)) return local!.Trim();

        foreach (var dir in CatalogSnapshotReader.PhotoDirectoryCandidates())
        {
            foreach (var ext in new[] { ".jpg", ".jpeg", ".png", ".webp", ".bmp" })
            {
                var path = Path.Combine(dir, id + ext);
                if (File.Exists(path))
                    return path;
            }
        }

        return (published ?? local ?? "").Trim();
    }

    /// <summary>
    /// Trims before checking, so a path with stray spaces still counts as present.
    /// </summary>
    private static bool FileExists(string? path) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(path.Trim());

    /// <summary>
    /// For example, "3" and " 12 " are hub ids, while "cat-pedi" and "" are not.
    /// </summary>
    private static bool IsHubCategoryId(string? categoryId) =>
        int.TryParse((categoryId ?? "").Trim(), out _);

    /// <summary>
    /// A demo service id is kept when its category is a numeric hub id, treating it as one the hub
    /// adopted.
    /// </summary>
    private static bool IsOrphanKioskDemoService(CloudSalonServiceDto service)
    {
        if (!IsKioskDemoTechOrServiceId(service.Id))
            return false;
        return !IsHubCategoryId(service.CategoryId);
    }

    /// <summary>
    /// A demo upsell goes when it has no parent service or its parent was filtered out.
    /// </summary>
    private static bool IsOrphanKioskDemoUpsell(CloudSalonUpsellDto upsell, HashSet<string> keptServiceIds)
    {
        if (!IsKioskDemoUpsellId(upsell.Id))
            return false;
        var serviceId = (upsell.ServiceId ?? "").Trim();
        return serviceId.Length == 0 || !keptServiceIds.Contains(serviceId);
    }

    /// <summary>
    /// These are prefix matches, so "tech-anna-2" or "svc-gel-x" also count as demo ids.
    /// </summary>
    private static bool IsKioskDemoTechOrServiceId(string? id)
    {
        var tid = (id ?? "").Trim();
        return tid.StartsWith("tech-anna", StringComparison.OrdinalIgnoreCase)
               || tid.StartsWith("tech-kim", StringComparison.OrdinalIgnoreCase)
               || tid.StartsWith("tech-john", StringComparison.OrdinalIgnoreCase)
               || tid.StartsWith("tech-mai", StringComparison.OrdinalIgnoreCase)
               || tid.StartsWith("tech-lisa", StringComparison.OrdinalIgnoreCase)
               || tid.StartsWith("svc-jelly", StringComparison.OrdinalIgnoreCase)
               || tid.StartsWith("svc-golden", StringComparison.OrdinalIgnoreCase)
               || tid.StartsWith("svc-deluxe", StringComparison.OrdinalIgnoreCase)
               || tid.StartsWith("svc-classic", StringComparison.OrdinalIgnoreCase)
               || tid.StartsWith("svc-gel", StringComparison.OrdinalIgnoreCase)
               || tid.StartsWith("svc-mani", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsKioskDemoCategoryId(string? id)
    {
        var tid = (id ?? "").Trim();
        return tid.StartsWith("cat-pedi", StringComparison.OrdinalIgnoreCase)
               || tid.StartsWith("cat-mani", StringComparison.OrdinalIgnoreCase)
               || tid.StartsWith("cat-spa", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike the other demo checks, upsell ids must match exactly after trimming.
    /// </summary>
    private static bool IsKioskDemoUpsellId(string? id)
    {
        var tid = (id ?? "").Trim();
        return tid.Equals("hot-stone", StringComparison.OrdinalIgnoreCase)
               || tid.Equals("jelly-soak", StringComparison.OrdinalIgnoreCase)
               || tid.Equals("callus-removal", StringComparison.OrdinalIgnoreCase)
               || tid.Equals("paraffin", StringComparison.OrdinalIgnoreCase)
               || tid.Equals("aroma-massage", StringComparison.OrdinalIgnoreCase)
               || tid.Equals("collagen-mask", StringComparison.OrdinalIgnoreCase)
               || tid.Equals("gel-polish", StringComparison.OrdinalIgnoreCase)
               || tid.Equals("spa-scrub", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsInventedLeftoverCategory(string? name)
    {
        // Lowercases and turns &, / and - into spaces, then collapses runs of spaces. For example,
        // "Lash & Brow" becomes "lash brow" and "Eyelash-Extensions" becomes "eyelash extensions".
        var key = (name ?? "").Trim().ToLowerInvariant()
            .Replace('&', ' ')
            .Replace('/', ' ')
            .Replace('-', ' ');
        while (key.Contains("  ", StringComparison.Ordinal))
            key = key.Replace("  ", " ", StringComparison.Ordinal);
        key = key.Trim();

        if (key is "lash and brow" or "lashes and brows" or "lash brow" or "eyelashes" or "lashes brows"
            or "eyelash extension" or "eyelash extensions" or "facial and eyelash" or "facial and eyelashes")
            return true;
        // Beyond the listed names, any key containing "eyelash", or both "lash" and "brow", counts
        // as a leftover.
        if (key.Contains("eyelash", StringComparison.Ordinal))
            return true;
        return key.Contains("lash", StringComparison.Ordinal) && key.Contains("brow", StringComparison.Ordinal);
    }

    /// <summary>
    /// Adds a category for each service category that has no matching tile. It also repairs waxing
    /// CategoryIds on the services themselves; the icon maps come from the categories already
    /// rebuilt by the pull.
    /// </summary>
    private static void EnsureCategoriesCoverServices(KioskSettings settings)
    {
        settings.Categories ??= [];

        var iconsById = settings.Categories
            .Where(c => !string.IsNullOrWhiteSpace(c.Id) && !string.IsNullOrWhiteSpace(c.Icon))
            .GroupBy(c => c.Id.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Icon, StringComparer.OrdinalIgnoreCase);
        var iconsByName = settings.Categories
            .Where(c => !string.IsNullOrWhiteSpace(c.Name) && !string.IsNullOrWhiteSpace(c.Icon))
            .GroupBy(c => c.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Icon, StringComparer.OrdinalIgnoreCase);

        void Ensure(string id, string name)
        {
            id = (id ?? "").Trim();
            name = (name ?? "").Trim();
            if (id.Length == 0 || name.Length == 0)
                return;
            if (IsKioskDemoCategoryId(id) || IsInventedLeftoverCategory(id) || IsInventedLeftoverCategory(name))
                return;
            // A match by id, by name, or by a name equal to the id counts. For example, a service
            // CategoryId "Pedicure" is already covered by a category named "Pedicure" whose id is
            // "5".
            if (settings.Categories.Any(c =>
                    string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.Name, id, StringComparison.OrdinalIgnoreCase)))
                return;

            var icon = iconsById.TryGetValue(id, out var byId)
                ? byId
                : iconsByName.TryGetValue(name, out var byName)
                    ? byName
                    : IconForCategory(name);
            settings.Categories.Add(new CategoryDefinition
            {
                Id = id,
                Name = name,
                Icon = icon,
                SortOrder = settings.Categories.Select(c => c.SortOrder).DefaultIfEmpty().Max() + 1,
                Active = true
            });
        }

        foreach (var s in settings.Services ?? [])
        {
            if (LooksLikeWaxingService(s.Name) && !LooksLikePedicureService(s.Name))
            {
                // Created before the lookup so fixedCategoryId resolves to an existing waxing
                // category whenever one passes Ensure's filters.
                Ensure("Waxing", "Waxing");
                var fixedCategoryId = settings.Categories?
                        .FirstOrDefault(c => string.Equals(c.Name, "Waxing", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(c.Id, "Waxing", StringComparison.OrdinalIgnoreCase)
                            || (c.Name ?? "").Contains("wax", StringComparison.OrdinalIgnoreCase))
                        ?.Id
                            ?? "Waxing";
                var badCategoryId = (s.CategoryId ?? "").Trim();
                if (string.IsNullOrWhiteSpace(badCategoryId) || IsKioskDemoCategoryId(badCategoryId)
                    || badCategoryId.Contains("pedi", StringComparison.OrdinalIgnoreCase)
                    || badCategoryId.Contains("mani", StringComparison.OrdinalIgnoreCase)
                    || badCategoryId.Contains("acrylic", StringComparison.OrdinalIgnoreCase)
                    || badCategoryId.Contains("dip", StringComparison.OrdinalIgnoreCase))
                {
                    s.CategoryId = fixedCategoryId;
                }
            }

            // Services with no usable category get a category guessed from the name, checked in
            // the order acrylic, dipping, waxing, pedicure. Only the category is created; the
            // service's CategoryId stays as it was.
            var sid = (s.CategoryId ?? "").Trim();
            if (sid.Length > 0 && !IsKioskDemoCategoryId(sid))
                Ensure(sid, sid);
            else if (LooksLikeAcrylicService(s.Name))
                Ensure("Acrylic", "Acrylic");
            else if (LooksLikeDippingService(s.Name))
                Ensure("Dipping", "Dipping");
            else if (LooksLikeWaxingService(s.Name))
                Ensure("Waxing", "Waxing");
            else if (LooksLikePedicureService(s.Name))
                Ensure("Pedicure", "Pedicure");
        }
    }

    /// <summary>
    /// "dip powder", "full set" and fill-ins count as acrylic here, so the dipping check below
    /// excludes them.
    /// </summary>
    private static bool LooksLikeAcrylicService(string? serviceName)
    {
        var key = (serviceName ?? "").Trim().ToLowerInvariant();
        if (key.Length == 0) return false;
        return key.Contains("acrylic")
               || key.Contains("dip powder")
               || key.Contains("full set")
               || key.Contains("fill-in")
               || key.Contains("fill in");
    }

    private static bool LooksLikeDippingService(string? serviceName)
    {
        var key = (serviceName ?? "").Trim().ToLowerInvariant();
        if (key.Length == 0 || LooksLikeAcrylicService(serviceName)) return false;
        // For example, "Dip Powder Full Set" is acrylic, not dipping, while "Dipping French" and
        // "Dip Nails" are dipping.
        return key.Contains("dipping") || (key.Contains("dip") && !key.Contains("dip powder"));
    }

    private static bool LooksLikeWaxingService(string? serviceName)
    {
        var key = (serviceName ?? "").Trim().ToLowerInvariant();
        if (key.Length == 0) return false;
        // Nail keywords veto first, so "Pedicure with Paraffin Wax" is not waxing even though it
        // contains "wax".
        if (key.Contains("pedi") || key.Contains("manicure") || key.Contains("mani ")
            || key.Contains(" acrylic") || key.Contains("acrylic ") || key.StartsWith("acrylic")
            || key.Contains("dipping") || key.Contains("dip powder"))
            return false;
        if (key.Contains("wax")) return true;
        return key.Contains("brazilian") || key.Contains("bikini") || key.Contains("hollywood")
               || key.Contains("underarm") || key.Contains("under arm") || key.Contains("full leg")
               || key.Contains("half leg") || key.Contains("upper lip") || key.Contains("sideburn")
               || key.Contains("side burn")
               || (key.Contains("eyebrow") && !key.Contains("tint") && !key.Contains("laminat")
                   && !key.Contains("lift") && !key.Contains("henna"))
               || key is "lip" or "chin" or "chest" or "back" or "arms" or "face";
    }

    private static bool LooksLikePedicureService(string? serviceName)
    {
        var key = (serviceName ?? "").Trim().ToLowerInvariant();
        // Any name containing "pedi" counts, for example "Spa Pedicure" or "Pedi Deluxe".
        return key.Length > 0 && key.Contains("pedi");
    }

    /// <summary>
    /// Drop tiles like "Lash and Brow" when no active service still uses that CategoryId /
    /// category name as a page. Waxing, Pedicure, and Acrylic stay if something maps to them.
    /// </summary>
    private static void PruneUnreferencedInventedCategories(KioskSettings settings)
    {
        settings.Categories ??= [];
        settings.Services ??= [];

        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only active services count, and demo category ids are never marked as used.
        foreach (var svc in settings.Services.Where(s => s.Active))
        {
            var cid = (svc.CategoryId ?? "").Trim();
            if (cid.Length > 0 && !IsKioskDemoCategoryId(cid))
                used.Add(cid);
        }
        // The name-based guesses add the literal ids that EnsureCategoriesCoverServices creates
        // for services without a category.
        if (settings.Services.Any(s => s.Active && LooksLikeAcrylicService(s.Name)))
            used.Add("Acrylic");
        if (settings.Services.Any(s => s.Active && LooksLikeDippingService(s.Name)))
            used.Add("Dipping");
        if (settings.Services.Any(s => s.Active && LooksLikeWaxingService(s.Name)))
            used.Add("Waxing");
        if (settings.Services.Any(s => s.Active && LooksLikePedicureService(s.Name)))
            used.Add("Pedicure");

        settings.Categories.RemoveAll(c =>
        {
            // Leftover lash/brow and demo categories are removed even when a service uses them.
            // Other unused categories stay, except one with the id "Spa".
            if (IsInventedLeftoverCategory(c.Name) || IsInventedLeftoverCategory(c.Id) || IsKioskDemoCategoryId(c.Id))
                return true;
            if (used.Contains(c.Id ?? "") || used.Contains(c.Name ?? ""))
                return false;
            return (c.Id ?? "").Trim().Equals("Spa", StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// The first matching keyword wins, so "Spa Pedicure" gets the pedicure icon rather than the
    /// spa one; with no match the result is "◆".
    /// </summary>
    private static string IconForCategory(string? name)
    {
        var key = (name ?? "").Trim().ToLowerInvariant();
        if (key.Contains("pedi")) return "🦶";
        if (key.Contains("mani")) return "💅";
        if (key.Contains("acrylic") || key.Contains("enhancement")) return "✨";
        if (key.Contains("wax")) return "🕯\uFE0F";
        if (key.Contains("facial")) return "🧖";
        if (key.Contains("spa")) return "🛁";
        if (key.Contains("add")) return "➕";
        return "◆";
    }
}
