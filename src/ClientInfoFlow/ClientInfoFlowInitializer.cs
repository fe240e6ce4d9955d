/*
 * Hands ModuleStartup.Begin a callback that runs when the module loads; it starts the client-info
 * flow override with App.Services and stops it on application exit.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using SalonCheckin.Helpers;

namespace SalonCheckin.ClientInfoFlow;

internal static class ClientInfoFlowInitializer
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        ModuleStartup.Begin(nameof(ClientInfoFlowInitializer), app =>
        {
            ClientInfoFlowOverride.Instance.Start(App.Services);
            app.Exit += (_, _) =>
            {
                // Any exception from Stop is swallowed, so it cannot interrupt the Exit handler.
                try
                {
                    ClientInfoFlowOverride.Instance.Stop();
                }
                catch
                {
                }
            };
        });
    }
}
