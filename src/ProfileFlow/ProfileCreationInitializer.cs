/*
 * Registers a startup callback with ModuleStartup.Begin that starts the ProfileCreationOverride
 * singleton with App.Services. It also hooks the application's Exit event to stop it, ignoring any
 * exception Stop throws.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.BirthdayFlow;
using SalonCheckin.Helpers;

namespace SalonCheckin.ProfileFlow;

internal static class ProfileCreationInitializer
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        ModuleStartup.Begin(nameof(ProfileCreationInitializer), app =>
        {
            ProfileCreationOverride.Instance.Start(App.Services);
            app.Exit += (_, _) =>
            {
                try { ProfileCreationOverride.Instance.Stop(); } catch { }
            };
        });
    }
}
