/*
 * Builds the spoken ticket line for a guest being treated as having an appointment, reading the
 * shared override's booking and session. It returns null otherwise, leaving the caller to choose
 * another line. Names come from the session first and the booking second.
 */
using System.Linq;

namespace SalonCheckin.AppointmentVisitFlow;

/// <summary>
/// Voice lines for the one-tap appointment path (ticket ding, etc.), using shared
/// <see cref="SalonCheckin.Services.VoicePhrases"/>.
/// </summary>
public static class AppointmentVisitSpeech
{
    /// <summary>Ticket TTS when the appointment-visit override owns confirm/print.</summary>
    public static string TryPrintLine()
    {
        var o = AppointmentVisitOverride.Instance;
        if (!o.TreatAsAppointment)
            return null;

        var match = o.ActiveMatch;
        var session = o.SessionSnapshot;
        // Falls back to "us" when neither the session nor the booking names a technician.
        var tech = First(session?.SelectedTechnician?.Name, match?.TechnicianName, "us");
        var services = SessionServices(session, match);
        return SalonCheckin.Services.VoicePhrases.AppointmentPrinting(tech, services);
    }

    /// <summary>
    /// For example, service "Gel" with upsell "Paraffin" gives "Gel and Paraffin"; an empty session
    /// gives the booked service name; with no names at all, "your services".
    /// </summary>
    static string SessionServices(SalonCheckin.Models.CheckInSession session, AppointmentVisitMatch match)
    {
        var names = new List<string>();
        if (!string.IsNullOrWhiteSpace(session?.SelectedService?.Name))
            names.Add(session.SelectedService.Name);

        if (session?.SelectedUpsells is { Count: > 0 })
        {
            names.AddRange(session.SelectedUpsells.Select(u => u.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n)));
        }

        if (names.Count == 0 && !string.IsNullOrWhiteSpace(match?.ServiceName))
            names.Add(match.ServiceName);

        if (names.Count > 0)
            return string.Join(" and ", names);
        return "your services";
    }

    static string First(params string[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
                return v.Trim();
        }
        // "us" is returned when every value is blank.
        return "us";
    }
}
