/*
 * Recommends which technician should take the next customer. Active, available technicians are
 * scored from today's non-cancelled check-in records (turn count and revenue attributed to them),
 * their wait estimate, and whether their skill categories match the service. Each numeric measure
 * is min-max normalized across the candidates, the settings' Mode picks the formula, and the
 * lowest score wins, with ties going to lower revenue.
 */
using SalonCheckin.Models;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services
{
    public sealed class LocalTurnEngine : ILocalTurnEngine
    {
        private readonly ISettingsService _settings;
        private readonly ICheckInStorageService _storage;
        public LocalTurnEngine(ISettingsService settings, ICheckInStorageService storage)
        {
            _settings = settings;
            _storage = storage;
        }

        public async Task<Technician?> RecommendAsync(ServiceItem? service, IReadOnlyList<Technician> technicians)
        {
            var available = technicians.Where(t => t.IsActive && t.IsAvailable).ToList();
            // With nobody available no scoring happens: it falls back to an active technician
            // working today, then any active technician, otherwise null.
            if (available.Count == 0)
            {
                var onDuty = technicians.FirstOrDefault(t => t.IsActive && t.IsWorkingToday);
                return onDuty ?? technicians.FirstOrDefault(t => t.IsActive);
            }

            var cfg = _settings.Current.TurnEngine ?? new TurnEngineSettings();
            var all = await _storage.LoadRecords(SalonClock.Today).ConfigureAwait(false);
            // Status is compared case-insensitively, so "cancelled" in any casing is left out of
            // counts and revenue.
            var active = all.Where(r => !r.Status.Equals("Cancelled", StringComparison.OrdinalIgnoreCase)).ToList();

            var raw = available.Select(tech =>
            {
                // Records are matched to a technician by name, case-insensitively.
                var mine = active.Where(r => r.SelectedTechnician.Equals(tech.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                // 1.0 when a skill equals the service's category id or name, 0.25 when the
                // technician has skills but none match, and 0.5 when the service, its category id
                // or the skill list is absent.
                var cat = 0.5;
                if (service != null && !string.IsNullOrWhiteSpace(service.CategoryId) && tech.SkillCategoryIds.Count > 0)
                    cat = tech.SkillCategoryIds.Any(s =>
                        s.Equals(service.CategoryId, StringComparison.OrdinalIgnoreCase)
                        || (!string.IsNullOrWhiteSpace(service.CategoryName)
                            && s.Equals(service.CategoryName, StringComparison.OrdinalIgnoreCase))) ? 1.0 : 0.25;
                // Speed falls back to 45 when the wait estimate is zero or negative.
                return new Raw
                {
                    Tech = tech,
                    TurnCount = mine.Count,
                    Revenue = mine.Sum(r => r.TotalPrice),
                    Speed = tech.EstimatedWaitMinutes > 0 ? tech.EstimatedWaitMinutes : 45,
                    CategoryMatch = cat
                };
            }).ToList();

            var turns = raw.Select(r => (double)r.TurnCount).ToList();
            var rev = raw.Select(r => (double)r.Revenue).ToList();
            var speed = raw.Select(r => (double)r.Speed).ToList();

            Technician? pick = null;
            var best = double.MaxValue;
            // On a score tie within 1e-9 the lower-revenue technician wins; on a full tie the
            // earlier one in the list keeps the pick.
            decimal bestRev = decimal.MaxValue;
            foreach (var r in raw)
            {
                double nt = Normalize(r.TurnCount, turns);
                double nr = Normalize((double)r.Revenue, rev);
                double ns = Normalize(r.Speed, speed);
                // Mismatch is 0 for a match, 0.75 for no match and 0.5 for unknown.
                double mis = 1.0 - Math.Clamp(r.CategoryMatch, 0, 1);

                double score;
                // Mode strings are compared case-sensitively, and any unrecognised mode falls to
                // the weighted blend.
                switch (cfg.Mode)
                {
                    case "TurnByServiceCategory":
                        score = nt + mis;
                        break;
                    case "TurnByAmount":
                        score = nr;
                        break;
                    default:
                        // Example: turn counts 2, 5 and 8 normalize to 0, 0.5 and 1, so with only
                        // turn weight the technician with 2 turns scores lowest.
                        score = cfg.WeightTurnCount * nt + cfg.WeightRevenue * nr + cfg.WeightCategoryMatch * mis + cfg.WeightSpeed * ns;
                        break;
                }

                if (score < best - 1e-9 || (Math.Abs(score - best) < 1e-9 && r.Revenue < bestRev))
                {
                    best = score;
                    bestRev = r.Revenue;
                    pick = r.Tech;
                }
            }

            // available[0] is returned only if no score compared below the starting maximum.
            return pick ?? available[0];
        }

        /// <summary>
        /// Scales x to 0..1 against the list's range; an empty list or all-equal values give 0.5,
        /// so a uniform measure favours no one. Example: values 2, 5, 8 and x = 5 give (5 − 2) / 6
        /// = 0.5.
        /// </summary>
        private static double Normalize(double x, IReadOnlyList<double> values)
        {
            if (values.Count == 0)
                return 0.5;
            var min = values.Min();
            var max = values.Max();
            if (Math.Abs(max - min) < 1e-9)
                return 0.5;
            return (x - min) / (max - min);
        }

        /// <summary>
        /// Per-candidate measures gathered before normalization.
        /// </summary>
        private sealed class Raw
        {
            public required Technician Tech { get; init; }
            public int TurnCount { get; init; }
            public decimal Revenue { get; init; }
            public int Speed { get; init; }
            public double CategoryMatch { get; init; }
        }
    }
}
