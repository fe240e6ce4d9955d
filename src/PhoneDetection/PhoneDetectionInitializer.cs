using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.Helpers;

namespace SalonCheckin.PhoneDetection;

/// <summary>
/// Assembly bootstrap: starts <see cref="PhoneDetectionOverride"/> through
/// <see cref="ModuleStartup"/> and stops it when the application exits.
/// </summary>
internal static class PhoneDetectionInitializer
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        ModuleStartup.Begin(nameof(PhoneDetectionInitializer), app =>
        {
            PhoneDetectionOverride.Instance.Start(App.Services);
            app.Exit += (_, _) =>
            {
                try { PhoneDetectionOverride.Instance.Stop(); } catch { }
            };
        });
    }
}
