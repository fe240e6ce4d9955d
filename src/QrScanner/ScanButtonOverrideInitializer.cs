/*
 * Hooks into application startup through ModuleStartup. It starts the unified QR scanner if it
 * isn't running yet, then starts the scan button override against the main window, and stops both
 * when the app exits.
 */
using SalonCheckin.Helpers;

namespace SalonCheckin.QrScanner;

/// <summary>
/// Activación del override del botón de escaneo.
/// </summary>
internal static class ScanButtonOverrideInitializer
{
    /// <summary>Módulo enganchado al arranque de la aplicación mediante ModuleStartup.</summary>
    [global::System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize()
    {
        ModuleStartup.Begin(nameof(ScanButtonOverrideInitializer), app =>
        {
            if (!UnifiedQrScanner.Instance.IsStarted)
            {
                UnifiedQrScanner.Instance.Start(App.Services);
            }

            ScanButtonOverrideService.Instance.Start(App.Services, app.MainWindow);

            // On exit the override service is stopped before the scanner, and any errors are
            // ignored so shutdown goes on.
            app.Exit += (_, _) =>
            {
                try
                {
                    ScanButtonOverrideService.Instance.Stop();
                    UnifiedQrScanner.Instance.Stop();
                }
                catch
                {
                }
            };
        });
    }
}
