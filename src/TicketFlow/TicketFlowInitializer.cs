/*
 * Runs when the module loads and, through ModuleStartup.Begin, registers a callback that starts
 * TicketFlowOverride with App.Services and stops it on application exit, ignoring any exception
 * from Stop.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using SalonCheckin.Helpers;

namespace SalonCheckin.TicketFlow;

internal static class TicketFlowInitializer
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        ModuleStartup.Begin("TicketFlowInitializer", app =>
        {
            TicketFlowOverride.Instance.Start(App.Services);
            app.Exit += (_, _) =>
            {
                try { TicketFlowOverride.Instance.Stop(); }
                catch { /* shutdown: best-effort */ }
            };
        });
    }
}
