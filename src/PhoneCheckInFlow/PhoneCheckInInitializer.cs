using System.Windows;
using SalonCheckin.Helpers;
using SalonCheckin.PhoneDetection;

namespace SalonCheckin.PhoneCheckInFlow;

/// <summary>
/// Starts the phone check-in flow at application startup and stops it on exit.
/// </summary>
internal static class PhoneCheckInInitializer
{
    /// <summary>
    /// Runs when the module loads, before any application code. The actual start is deferred
    /// through ModuleStartup until the application object exists.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize()
    {
        ModuleStartup.Begin(nameof(PhoneCheckInInitializer), static app =>
        {
            PhoneCheckInOverride.Instance.Start(App.Services);
            app.Exit += static (_, _) =>
            {
                // Shutdown errors are swallowed so that they cannot block application exit.
                try { PhoneCheckInOverride.Instance.Stop(); }
                catch { }
            };
        });
    }
}
