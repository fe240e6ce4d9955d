/*
 * Registers a module-load startup callback that starts the name detection override with the app's
 * services and, on application exit, stops it while swallowing any exception from stopping.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using SalonCheckin.Helpers;
using SalonCheckin.VoiceSanitizer;
using SalonCheckin.PhoneCheckInFlow;

namespace SalonCheckin.NameDetection;

internal static class NameDetectionInitializer
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        ModuleStartup.Begin("NameDetectionInitializer", app =>
        {
            NameDetectionOverride.Instance.Start(App.Services);
            app.Exit += (_, _) =>
            {
                try
                {
                    NameDetectionOverride.Instance.Stop();
                }
                catch
                {
                }
            };
        });
    }
}
