/*
 * Adds an appointment block to a ticket panel, but only when the shared appointment override says
 * the visit counts as an appointment. It reads the override's active match together with the
 * check-in session. Each line is centred and stacked under an "APPOINTMENT" heading: the match's
 * time, then the service, then the technician.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SalonCheckin.Models;

namespace SalonCheckin.AppointmentVisitFlow;

public static class AppointmentVisitTicket
{
    public static void Append(Panel panel, CheckInSession session, double bodySize)
    {
        var o = AppointmentVisitOverride.Instance;
        if (!o.TreatAsAppointment)
            return;

        var match = o.ActiveMatch;
        // Session choices win over the match's names. If both are absent, the name is empty and
        // its line is skipped.
        var tech = session.SelectedTechnician?.Name ?? match?.TechnicianName ?? string.Empty;
        var service = session.SelectedService?.Name ?? match?.ServiceName ?? string.Empty;
        // Upsell names follow the service and blank names are dropped, so service "Gel" with
        // upsell "Nail art" prints "Gel, Nail art". An empty service name also drops out this way.
        if (session.SelectedUpsells.Count > 0)
            service = string.Join(", ", new[] { service }
                .Concat(session.SelectedUpsells.Select(u => u.Name))
                .Where(n => !string.IsNullOrWhiteSpace(n)));

        // Secondary lines are one point smaller than body text but never below 10. For example,
        // body 14 gives 13 and body 9 gives 10.
        var smallSize = Math.Max(10, bodySize - 1);

        panel.Children.Add(new TextBlock
        {
            Text = "APPOINTMENT",
            FontSize = smallSize,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0)
        });

        // The time line needs both a match and a non-blank time label, because the session holds
        // no time of its own.
        if (match != null && !string.IsNullOrWhiteSpace(match.TimeLabel))
        {
            panel.Children.Add(new TextBlock
            {
                Text = match.TimeLabel,
                FontSize = bodySize,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center
            });
        }

        if (!string.IsNullOrWhiteSpace(service))
            panel.Children.Add(new TextBlock
            {
                Text = service,
                FontSize = smallSize,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });

        if (!string.IsNullOrWhiteSpace(tech))
            panel.Children.Add(new TextBlock
            {
                Text = "With " + tech,
                FontSize = smallSize,
                TextAlignment = TextAlignment.Center,
                Foreground = System.Windows.Media.Brushes.DimGray
            });
    }
}
