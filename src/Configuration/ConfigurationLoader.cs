/*
 * Builds configuration from an optional appsettings.json plus environment variables, then binds
 * configuration sections into new option objects. Each Load method builds its own configuration
 * when none is passed, so passing one shared root avoids rebuilding it for every call. Speech
 * options get a further override from named environment variables. POS API options borrow the
 * salon ID from the QrCheckIn section when their own ID is blank.
 */
using Microsoft.Extensions.Configuration;

namespace SalonCheckin.Configuration;

public static class ConfigurationLoader
{
    public static IConfigurationRoot Build(string? basePath = null)
    {
        basePath ??= AppContext.BaseDirectory;

        // Environment variables are added after the JSON file, so they override it. The file may
        // be absent. It is not watched: the options are bound from it once.
        return new ConfigurationBuilder()
            .SetBasePath(basePath)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .AddEnvironmentVariables()
            .Build();
    }

    public static AzureSpeechOptions LoadSpeechOptions(IConfiguration? configuration = null)
    {
        configuration ??= Build();
        var opts = new AzureSpeechOptions();
        configuration.GetSection("Speech").Bind(opts);

        // The AZURE_-prefixed variable wins over the bare one. Both are read after binding, so a
        // non-blank value replaces, trimmed, whatever the Speech section held.
        var keyEnv = Environment.GetEnvironmentVariable("AZURE_SPEECH_KEY")
                     ?? Environment.GetEnvironmentVariable("SPEECH_KEY");
        var regionEnv = Environment.GetEnvironmentVariable("AZURE_SPEECH_REGION")
                        ?? Environment.GetEnvironmentVariable("SPEECH_REGION");

        if (!string.IsNullOrWhiteSpace(keyEnv))
        {
            opts.SubscriptionKey = keyEnv.Trim();
        }

        if (!string.IsNullOrWhiteSpace(regionEnv))
        {
            opts.Region = regionEnv.Trim();
        }

        return opts;
    }

    public static QrCheckInOptions LoadQrOptions(IConfiguration? configuration = null)
    {
        configuration ??= Build();
        var opts = new QrCheckInOptions();
        configuration.GetSection("QrCheckIn").Bind(opts);
        return opts;
    }

    public static MotionOptions LoadMotionOptions(IConfiguration? configuration = null)
    {
        configuration ??= Build();
        var opts = new MotionOptions();
        configuration.GetSection("Kiosk").Bind(opts);
        return opts;
    }

    public static SalonCheckinPosApiOptions LoadSalonCheckinPosApiOptions(IConfiguration? configuration = null)
    {
        configuration ??= Build();
        var opts = new SalonCheckinPosApiOptions();
        configuration.GetSection(SalonCheckinPosApiOptions.SectionName).Bind(opts);
        // Whitespace-only counts as blank. If neither section sets an ID, the QrCheckInOptions
        // initializer default "sample-salon" ends up here.
        if (string.IsNullOrWhiteSpace(opts.SalonId))
        {
            var qr = new QrCheckInOptions();
            configuration.GetSection("QrCheckIn").Bind(qr);
            opts.SalonId = qr.SalonId;
        }

        return opts;
    }

    public static AppUpdateOptions LoadAppUpdateOptions(IConfiguration? configuration = null)
    {
        configuration ??= Build();
        var opts = new AppUpdateOptions();
        configuration.GetSection(AppUpdateOptions.SectionName).Bind(opts);
        return opts;
    }
}
