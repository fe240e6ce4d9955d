/*
 * Registers a callback at module load that starts the upsell UI override with the app's services
 * and main window, and stops it when the app exits.
 */
using System.Runtime.CompilerServices;
using SalonCheckin.Helpers;

namespace SalonCheckin.UpsellUI;

internal static class UpsellUiInitializer
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        ModuleStartup.Begin("UpsellUiInitializer", app =>
        {
            UpsellUiOverride.Instance.Start(App.Services, app.MainWindow);

            app.Exit += (_, _) =>
            {
                try
                {
                    // Errors from stopping are discarded so that shutdown goes on.
                    UpsellUiOverride.Instance.Stop();
                }
                catch
                {
                }
            };
        });
    }
}
