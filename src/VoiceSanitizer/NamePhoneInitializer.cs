/*
 * Hands ModuleStartup.Begin a callback that starts NameSanitizer and then NamePhoneLiveUpdater
 * with App.Services. On application exit it stops them in reverse order and swallows exceptions so
 * shutdown continues.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using SalonCheckin.Helpers;

namespace SalonCheckin.VoiceSanitizer;

internal static class NamePhoneInitializer
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        ModuleStartup.Begin(nameof(NamePhoneInitializer), app =>
        {
            // Both Start methods return early once started, so repeated starts from other
            // initializers are harmless.
            NameSanitizer.Instance.Start(App.Services);
            NamePhoneLiveUpdater.Instance.Start(App.Services);

            app.Exit += (_, _) =>
            {
                try
                {
                    NamePhoneLiveUpdater.Instance.Stop();
                    NameSanitizer.Instance.Stop();
                }
                catch
                {
                }
            };
        });
    }
}
