/*
 * The ModuleInitializer attribute makes this run when the assembly loads. It only hands
 * ModuleStartup.Begin a callback that starts the appointment visit override with App.Services and
 * stops it on exit.
 */
using System.Runtime.CompilerServices;
using SalonCheckin.Helpers;

namespace SalonCheckin.AppointmentVisitFlow;

internal static class AppointmentVisitInitializer
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        ModuleStartup.Begin("AppointmentVisitInitializer", app =>
        {
            AppointmentVisitOverride.Instance.Start(App.Services);
            app.Exit += (_, _) =>
            {
                // Any exception from Stop is swallowed so that shutdown carries on.
                try { AppointmentVisitOverride.Instance.Stop(); } catch { }
            };
        });
    }
}
