using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.Helpers;

namespace SalonCheckin.QrScanner;

/// <summary>
/// Assembly bootstrap: starts <see cref="UnifiedQrScanner"/> through <see cref="ModuleStartup"/>
/// and stops it when the application exits.
/// </summary>
internal static class UnifiedQrScannerInitializer
{
    /// <summary>
    /// Runs when the assembly loads, before any window exists, so the real work is deferred to the
    /// callback handed to ModuleStartup.Begin.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        ModuleStartup.Begin(nameof(UnifiedQrScannerInitializer), app =>
        {
            UnifiedQrScanner.Instance.Start(App.Services);
            app.Exit += (_, _) =>
            {
                // Shutdown must not throw from the Exit handler, so any failure while stopping is
                // swallowed.
                try { UnifiedQrScanner.Instance.Stop(); } catch { }
            };
        });
    }
}
