/*
 * At module load, hands ModuleStartup.Begin a callback that starts the mobile QR voice handler
 * with the app's services and hooks application exit to stop it.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using SalonCheckin.Helpers;

namespace SalonCheckin.VoiceCommands;

internal static class MobileQrVoiceCommandInitializer
{
    [ModuleInitializer]
    internal static void Initialize() =>
        ModuleStartup.Begin(nameof(MobileQrVoiceCommandInitializer), app =>
        {
            MobileQrVoiceCommandHandler.Instance.Start(App.Services);
            // Errors during stop are swallowed so they do not interrupt application exit.
            app.Exit += (_, _) =>
            {
                try
                {
                    MobileQrVoiceCommandHandler.Instance.Stop();
                }
                catch
                {
                    // best-effort teardown
                }
            };
        });
}
