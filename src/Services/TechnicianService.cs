/*
 * Builds the technician list shown at check-in from the settings list. Each active definition
 * becomes a Technician with a numeric id hashed from its settings id, shift-based availability and
 * a status label, and technicians on shift then get a wait estimate from today's stored check-ins.
 * Lists are ordered preferred first, then on shift, then shortest wait, then name, and
 * GetForServiceAsync narrows them to technicians skilled in a service's category. A recommendation
 * asks the cloud API first and falls back to the local turn engine. A preferred technician is
 * found by numeric id, then by a name taken from settings or the database.
 */
using SalonCheckin.Models;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

/// <summary>
/// Loads technicians from the settings list,
/// with turn assignment and live wait estimates from today's queue.
/// </summary>
public sealed class TechnicianService : ITechnicianService
{
    private readonly ISettingsService _settings;
    private readonly IDatabaseService _db;
    private readonly ILocalTurnEngine _engine;
    private readonly ISalonCheckinPosApiClient _api;
    private readonly ICheckInStorageService _storage;

    public TechnicianService(
        ISettingsService settings,
        IDatabaseService db,
        ILocalTurnEngine engine,
        ISalonCheckinPosApiClient api,
        ICheckInStorageService storage)
    {
        _settings = settings;
        _db = db;
        _engine = engine;
        _api = api;
        _storage = storage;
    }

    /// <summary>
    /// Passes no preferred name, so BuildAvailableAsync looks it up from the id when one is given.
    /// </summary>
    public Task<IReadOnlyList<Technician>> GetAvailableTechniciansAsync(int? preferredTechnicianId = null) =>
        BuildAvailableAsync(preferredTechnicianId, preferredTechnicianName: null);

    /// <summary>
    /// The boolean keys sort descending, so true comes first: a preferred technician leads even
    /// when off shift. Ties then go to the smallest wait, then to the name.
    /// </summary>
    private async Task<IReadOnlyList<Technician>> BuildAvailableAsync(
        int? preferredTechnicianId,
        string? preferredTechnicianName)
    {
        // A name the caller already resolved is reused; a null id leaves it null, so nothing is
        // preferred.
        preferredTechnicianName ??= await ResolvePreferredNameAsync(preferredTechnicianId).ConfigureAwait(false);

        // Inactive definitions are dropped before mapping, so they never appear here even when
        // preferred. The wait pass reads the IsAvailable flag set during mapping, so it has to run
        // after it.
        var all = MapTechnicians(_settings.Current.Technicians.Where(t => t.Active));
        await ApplyLiveWaitAsync(all).ConfigureAwait(false);

        return all
            .OrderByDescending(t => IsPreferred(t, preferredTechnicianId, preferredTechnicianName))
            .ThenByDescending(t => t.IsAvailable)
            .ThenBy(t => t.EstimatedWaitMinutes)
            .ThenBy(t => t.Name)
            .ToList();
    }

    public async Task<IReadOnlyList<Technician>> GetForServiceAsync(
        ServiceItem service, int? preferredTechnicianId = null)
    {
        // The name is resolved once and passed on, so BuildAvailableAsync and the sort below use
        // the same value.
        var preferredName = await ResolvePreferredNameAsync(preferredTechnicianId).ConfigureAwait(false);
        var available = await BuildAvailableAsync(preferredTechnicianId, preferredName).ConfigureAwait(false);

        // A null service, or one with neither a category id nor a category name, skips skill
        // filtering and gets the full ordered list.
        if (service == null)
            return available;

        if (string.IsNullOrWhiteSpace(service.CategoryId) &&
            string.IsNullOrWhiteSpace(service.CategoryName))
            return available;

        // A technician with no skills listed counts as skilled for every category.
        var skilled = available
            .Where(t => IsSkilledFor(t, service))
            .ToList();

        // Do NOT fall back to "any tech" when nobody is skilled on this service.
        if (skilled.Count == 0)
            return skilled;

        // The same four sort keys are applied again to the skilled subset.
        return skilled
            .OrderByDescending(t => IsPreferred(t, preferredTechnicianId, preferredName))
            .ThenByDescending(t => t.IsAvailable)
            .ThenBy(t => t.EstimatedWaitMinutes)
            .ThenBy(t => t.Name)
            .ToList();
    }

    /// <summary>
    /// Searches only active technicians, so the name of an inactive one never matches.
    /// </summary>
    public async Task<Technician?> FindBySpokenNameAsync(string spoken)
    {
        var all = await GetAvailableTechniciansAsync().ConfigureAwait(false);
        // A spoken phrase matches when it equals a name or contains one, so "with Anna please"
        // finds Anna; an equal name wins, then the longest name held, so "Annabelle" is not taken
        // for Anna; among names of one length the first in list order wins.
        return all.FirstOrDefault(t => t.Name.Equals(spoken, StringComparison.OrdinalIgnoreCase))
               ?? all.Where(t => spoken.Contains(t.Name, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(t => t.Name.Length).FirstOrDefault();
    }

    /// <summary>
    /// A preferred id found in the list wins even when that technician is off shift. Otherwise the
    /// first on shift now is taken, then the first working at some time today, then the first
    /// entry; an empty list gives null.
    /// </summary>
    public Technician? GetPreferredOrFirstAvailable(IReadOnlyList<Technician> technicians, int? preferredId)
    {
        if (preferredId.HasValue)
        {
            var pref = technicians.FirstOrDefault(t => t.Id == preferredId.Value);
            if (pref != null)
                return pref;
        }

        return technicians.FirstOrDefault(t => t.IsAvailable)
               ?? technicians.FirstOrDefault(t => t.IsWorkingToday)
               ?? technicians.FirstOrDefault();
    }

    /// <summary>
    /// Any exception from the API call is swallowed, and the local engine decides instead.
    /// </summary>
    public async Task<Technician?> RecommendForServiceAsync(
        ServiceItem? service, IReadOnlyList<Technician> technicians)
    {
        try
        {
            // A null service sends a null category, settings id and name, with price and duration
            // 0; the preferred id is always sent as null.
            var cloud = await _api.AssignTechnicianAsync(
                service?.CategoryId, service?.SettingsId, service?.Name,
                service?.Price ?? 0, service?.DurationMinutes ?? 0, preferredTechnicianId: null).ConfigureAwait(false);
            if (cloud != null && cloud.Success && !string.IsNullOrWhiteSpace(cloud.TechnicianName))
            {
                // The cloud answer matches on name or on settings id, both case-insensitively. A
                // matched technician who is not on shift now is rejected, and the local engine is
                // asked instead.
                var match = technicians.FirstOrDefault(t =>
                    t.Name.Equals(cloud.TechnicianName, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(cloud.TechnicianId) &&
                     t.SettingsId.Equals(cloud.TechnicianId, StringComparison.OrdinalIgnoreCase)));
                if (match != null && match.IsAvailable)
                    return match;
            }
        }
        catch
        {
            // fall through to local engine
        }

        return await _engine.RecommendAsync(service, technicians).ConfigureAwait(false);
    }

    public async Task<Technician?> ResolvePreferredAsync(int? preferredTechnicianId)
    {
        if (!preferredTechnicianId.HasValue)
            return null;

        // The id compared here is the hashed number built by MapTechnicians. An id known only to
        // the database falls through to the name lookup below.
        var all = await GetAvailableTechniciansAsync(preferredTechnicianId).ConfigureAwait(false);
        var byId = all.FirstOrDefault(t => t.Id == preferredTechnicianId.Value);
        if (byId != null)
            return byId;

        // Not found by id; look up its name and try again.
        var name = await ResolvePreferredNameAsync(preferredTechnicianId).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(name))
            return null;

        return all.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves a technician id to a name, from the settings list first and
    /// then from the local database.
    /// </summary>
    private async Task<string?> ResolvePreferredNameAsync(int? preferredTechnicianId)
    {
        if (!preferredTechnicianId.HasValue)
            return null;

        // All definitions are mapped, inactive ones included, so a name resolves for an inactive
        // technician too. Only active technicians can then be matched by it.
        var defs = _settings.Current.Technicians;
        var map = MapTechnicians(defs);
        var fromSettings = map.FirstOrDefault(t => t.Id == preferredTechnicianId.Value);
        if (fromSettings != null)
            return fromSettings.Name;

        try
        {
            // A database failure or a blank name gives null, which means no preference by name.
            var row = await _db.GetTechnicianByIdAsync(preferredTechnicianId.Value).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(row?.Name) ? null : row.Name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Either the numeric id or a case-insensitive name match counts; a blank name never matches.
    /// </summary>
    private static bool IsPreferred(Technician t, int? preferredId, string? preferredName) =>
        (preferredId.HasValue && t.Id == preferredId.Value) ||
        (!string.IsNullOrWhiteSpace(preferredName) &&
         t.Name.Equals(preferredName, StringComparison.OrdinalIgnoreCase));

    private static bool IsSkilledFor(Technician t, ServiceItem service) =>
        IsSkilledFor(t, service.CategoryId, service.CategoryName);

    /// <summary>
    /// Each skill is compared, case-insensitively, with both the category id and the category name.
    /// Example: skills ["Nails"] with categoryId "c7" and categoryName "nails" match through the
    /// name.
    /// </summary>
    private static bool IsSkilledFor(
        Technician t, string? categoryId, string? categoryName = null)
    {
        if (t.SkillCategoryIds.Count == 0)
            return true;

        if (string.IsNullOrWhiteSpace(categoryId) && string.IsNullOrWhiteSpace(categoryName))
            return true;

        return t.SkillCategoryIds.Any(skill =>
            (!string.IsNullOrWhiteSpace(categoryId) &&
             skill.Equals(categoryId, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(categoryName) &&
             skill.Equals(categoryName, StringComparison.OrdinalIgnoreCase)));
    }

    private List<Technician> MapTechnicians(IEnumerable<TechnicianDefinition> defs)
    {
        // The clock and salon hours are read once, so every technician in one call is judged
        // against the same moment.
        var now = SalonClock.Now;
        var (salonOpen, salonClose) = TechnicianWorkSchedule.ParseSalonHours(_settings.Current.SalonHours);
        return defs.Select((t, i) =>
        {
            var shift = TechnicianWorkSchedule.Resolve(t.OffToday, t.WorkDays, now, salonOpen, salonClose);
            // Open is inclusive and close is exclusive: with a 9:00–19:00 shift, exactly 19:00
            // counts as off shift.
            var onShiftNow = shift.Working && now.TimeOfDay >= shift.Open && now.TimeOfDay < shift.Close;

            return new Technician
            {
                Id = StableInt(t.Id, i + 1),
                SettingsId = t.Id,
                Name = t.Name,
                PhotoPath = t.PhotoPath,
                IsActive = t.Active,
                IsAvailable = onShiftNow,
                IsWorkingToday = shift.Working,
                AvailabilityLabel = TechnicianWorkSchedule.AvailabilityLabel(t.OffToday, shift, now.TimeOfDay, 0),
                SkillCategoryIds = t.Skills.ToList(),
                SkillTags = string.Join(",", t.Skills),
                SpeedRating = t.SpeedRating,
                EstimatedWaitMinutes = t.EstimatedWaitMinutes
            };
        }).ToList();
    }

    /// <summary>
    /// Only technicians on shift now are touched; the others keep their configured wait and their
    /// mapping label.
    /// </summary>
    private async Task ApplyLiveWaitAsync(List<Technician> technicians)
    {
        var now = SalonClock.Now;
        var (salonOpen, salonClose) = TechnicianWorkSchedule.ParseSalonHours(_settings.Current.SalonHours);

        List<CheckInRecord> records;
        try
        {
            records = (await _storage.LoadRecords(SalonClock.Today)
                .ConfigureAwait(false)).ToList();
        }
        catch
        {
            // When today's records can't be loaded, waits stay at their configured values and only
            // the labels are rebuilt from them.
            foreach (var t in technicians)
            {
                if (!t.IsAvailable)
                    continue;

                // The definition is found by settings id or by name, so that OffToday and WorkDays
                // can be read again for the label.
                var def = _settings.Current.Technicians.FirstOrDefault(d =>
                    d.Id == t.SettingsId || d.Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase));
                var shift = TechnicianWorkSchedule.Resolve(def?.OffToday ?? false, def?.WorkDays, now, salonOpen, salonClose);
                t.AvailabilityLabel = TechnicianWorkSchedule.AvailabilityLabel(def?.OffToday ?? false, shift, now.TimeOfDay, t.EstimatedWaitMinutes);
            }
            return;
        }

        foreach (var t in technicians)
        {
            if (!t.IsAvailable)
                continue;

            // A configured wait of 0 or less becomes a base of 45 minutes for the estimator, and
            // the estimator's result replaces the configured value.
            var baseMin = t.EstimatedWaitMinutes > 0 ? t.EstimatedWaitMinutes : 45;
            var wait = WaitTimeEstimator.MinutesForTechnician(t.Name, records, now, baseMin);
            t.EstimatedWaitMinutes = wait;

            var def = _settings.Current.Technicians.FirstOrDefault(d =>
                d.Id == t.SettingsId || d.Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase));
            var shift = TechnicianWorkSchedule.Resolve(def?.OffToday ?? false, def?.WorkDays, now, salonOpen, salonClose);
            t.AvailabilityLabel = TechnicianWorkSchedule.AvailabilityLabel(def?.OffToday ?? false, shift, now.TimeOfDay, wait);
        }
    }

    /// <summary>
    /// Example: id "A" gives 17*31+65 = 592.
    /// </summary>
    private static int StableInt(string id, int fallback)
    {
        // Hash is h*31+c from seed 17 with wraparound, so equal ids always give equal values.
        // int.MinValue, which has no positive counterpart, is taken as int.MaxValue.
        var hash = Math.Abs(Math.Max(id.Aggregate(17, (h, c) => unchecked(h * 31 + c)), -int.MaxValue));
        // Zero is never used as an id; the caller's list position plus one is returned instead.
        return hash != 0 ? hash : fallback;
    }
}
