/*
 * Estimates a technician's wait in whole minutes by replaying that technician's open check-ins for
 * the day in time order. Each one starts at its check-in time or when the one before it ends,
 * whichever is later. Cancelled and Completed records add nothing, and a blank technician gives 0.
 * The result is between 0 and 180.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SalonCheckin.Models;

namespace SalonCheckin.Services;

/// <summary>
/// Estimates wait time per technician from today's check-in queue.
/// Open check-ins for the technician are played back in order; the result is capped at 180 minutes.
/// </summary>
public static class WaitTimeEstimator
{
    public static int MinutesForTechnician(
        string? technicianName,
        IReadOnlyList<CheckInRecord> today,
        DateTime now,
        int fallbackDurationMinutes = 45)
    {
        if (string.IsNullOrWhiteSpace(technicianName))
            return 0;

        // A non-positive fallback is replaced with 45, which is used for any record without a
        // duration.
        var duration = fallbackDurationMinutes > 0 ? fallbackDurationMinutes : 45;
        var ahead = today
            .Where(r => !string.IsNullOrWhiteSpace(r.SelectedTechnician)
                     && r.SelectedTechnician!.Equals(technicianName, StringComparison.OrdinalIgnoreCase)
                     && !r.Status.Equals("Cancelled", StringComparison.OrdinalIgnoreCase)
                     && !r.Status.Equals("Completed", StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.Timestamp)
            .ToList();

        if (ahead.Count == 0)
            return 0;

        var availableAt = DateTime.MinValue;
        foreach (var record in ahead)
        {
            var min = record.TotalDuration > 0 ? record.TotalDuration : duration;
            // Example at 10:00: a check-in at 9:30 lasting 30 minutes ends at 10:00. A check-in at
            // 9:40 with no duration then starts at 10:00 and ends at 10:45, so the wait is 45
            // minutes.
            var start = record.Timestamp > availableAt ? record.Timestamp : availableAt;
            availableAt = start.AddMinutes(min);
        }

        var minutes = (int)Math.Ceiling((availableAt - now).TotalMinutes);
        if (minutes <= 0)
            return 0;

        return Math.Min(minutes, 180);
    }
}
