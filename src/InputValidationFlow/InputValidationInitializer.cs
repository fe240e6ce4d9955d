/*
 * Registers a startup hook that starts the input-validation override with the app's services and
 * stops it on application exit.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using SalonCheckin.Helpers;

namespace SalonCheckin.InputValidationFlow;

internal static class InputValidationInitializer
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        ModuleStartup.Begin(nameof(InputValidationInitializer), app =>
        {
            InputValidationOverride.Instance.Start(App.Services);
            app.Exit += (_, _) =>
            {
                // Exceptions from Stop are swallowed so a failed stop does not interrupt
                // application shutdown.
                try { InputValidationOverride.Instance.Stop(); } catch { }
            };
        });
    }
}
