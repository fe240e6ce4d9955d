/*
 * Hands ModuleStartup.Begin a callback that starts NameSanitizer with App.Services and stops it on
 * application exit, ignoring any exception from Stop.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using SalonCheckin.Helpers;

namespace SalonCheckin.VoiceSanitizer;

internal static class NameSanitizerInitializer
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        ModuleStartup.Begin(nameof(NameSanitizerInitializer), app =>
        {
            NameSanitizer.Instance.Start(App.Services);
            app.Exit += (_, _) =>
            {
                try { NameSanitizer.Instance.Stop(); } catch { }
            };
        });
    }
}
