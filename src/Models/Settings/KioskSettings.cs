/*
 * Holds the kiosk's configuration as plain settable properties, grouped into nested objects for
 * voice, QR, printer, turn engine and PC power. Each nested object and list is created by its
 * initializer, so a new KioskSettings gives working defaults without any further setup. The
 * classes carry no logic; parsing, validation and use of these values happen in code that reads
 * them.
 */
namespace SalonCheckin.Models.Settings;

public sealed class KioskSettings
{
    /// <summary>
    /// Default admin PIN, used until the settings are changed.
    /// </summary>
    public string AdminPin { get; set; } = "1234";
    public string SalonName { get; set; } = "Harbor Beauty Studio";
    /// <summary>
    /// Empty by default. No check here that it is filled in.
    /// </summary>
    public string SalonId { get; set; } = "";
    public string SalonPhone { get; set; } = "";
    public string SalonAddress { get; set; } = "";
    public string SalonHours { get; set; } = "Mon–Sat 9:00 AM – 7:00 PM";
    /// <summary>IANA/windows time zone id, e.g. America/New_York.</summary>
    public string TimeZoneId { get; set; } = "";
    public string LogoPath { get; set; } = "";
    public string WelcomeMessage { get; set; } =
        "Hi, welcome to Harbor Beauty Studio. How would you like to check in today?";
    /// <summary>
    /// Nested settings objects are created here so callers can read e.g. VoiceSettings.SpeechRate
    /// without a null check on a fresh instance.
    /// </summary>
    public VoiceSettings VoiceSettings { get; set; } = new();
    public QrSettings QrSettings { get; set; } = new();
    public PrinterSettings PrinterSettings { get; set; } = new();
    public List<CategoryDefinition> Categories { get; set; } = new();
    public List<ServiceDefinition> Services { get; set; } = new();
    public List<UpsellDefinition> Upsells { get; set; } = new();
    public List<TechnicianDefinition> Technicians { get; set; } = new();
    public TurnEngineSettings TurnEngine { get; set; } = new();
    /// <summary>
    /// Error log lines are kept inside the settings object itself, so they travel with whatever
    /// stores these settings.
    /// </summary>
    public List<string> ErrorLogs { get; set; } = new();
    /// <summary>When true, LAN TCP listener can accept connections for POS reader pull.</summary>
    public bool LanEnabled { get; set; } = true;
    public int LanPort { get; set; } = 5283;
    /// <summary>Optional PIN gate for LAN pull; empty = no PIN.</summary>
    public string LanPin { get; set; } = "";
    /// <summary>Front-desk server the kiosk pushes to (found by beacon when blank), and its PIN.</summary>
    public string? DeskLanUrl { get; set; }
    public string? DeskLanPin { get; set; }
    public PcPowerSettings PcPower { get; set; } = new();
    /// <summary>
    /// These three flags have no initializer and start as false.
    /// </summary>
    public bool CloudCatalogReplaced { get; set; }
    public bool KioskLockEnabled { get; set; }
    public bool KioskLockConfigured { get; set; }
}

public sealed class PcPowerSettings
{
    /// <summary>
    /// Power features all start disabled, so a new install neither shuts down nor wakes on a
    /// schedule until turned on.
    /// </summary>
    public bool AutoStartWithWindows { get; set; } = false;
    public bool ScheduledShutdownEnabled { get; set; } = false;
    public bool ScheduledWakeEnabled { get; set; } = false;
    /// <summary>Salon time HH:mm (24h) or h:mm tt (12h), e.g. "21:00" or "9:00 PM".</summary>
    public string ScheduledShutdownTime { get; set; } = "9:00 PM";
    /// <summary>
    /// Plain minute counts with no range check here: a warning 5 minutes ahead and a 15-minute
    /// postpone by default.
    /// </summary>
    public int WarningMinutes { get; set; } = 5;
    public int PostponeMinutes { get; set; } = 15;
    /// <summary>Sleep or Shutdown.</summary>
    public string PowerOffMode { get; set; } = "Sleep";
    /// <summary>
    /// Stored as text like ScheduledShutdownTime, so it must be parsed in one of the two formats
    /// noted above.
    /// </summary>
    public string ScheduledWakeTime { get; set; } = "8:45 AM";
    public bool WindowsFallbackEnabled { get; set; } = true;
}

public sealed class TurnEngineSettings
{
    /// <summary>
    /// The default weights add up to exactly 1.0 (0.4 + 0.3 + 0.2 + 0.1).
    /// </summary>
    public string Mode { get; set; } = "HybridSmartMode";
    public double WeightTurnCount { get; set; } = 0.4;
    public double WeightRevenue { get; set; } = 0.3;
    public double WeightCategoryMatch { get; set; } = 0.2;
    public double WeightSpeed { get; set; } = 0.1;
    public double LatePenaltyValue { get; set; } = 0.15;
    /// <summary>
    /// Starts false even though LatePenaltyValue already has a value of 0.15.
    /// </summary>
    public bool EnableLatePenalty { get; set; }
    public bool EnableFraudPrevention { get; set; } = true;
}

public sealed class VoiceSettings
{
    public string VoiceName { get; set; } = "en-US-AvaNeural";
    public string VoiceStyle { get; set; } = "friendly";
    /// <summary>
    /// Rate, volume and gain are doubles. No bounds are enforced here.
    /// </summary>
    public double SpeechRate { get; set; } = 0.95;
    public double Volume { get; set; } = 1.0;
    public string LanguageMode { get; set; } = "English";
    public double InterruptSensitivity { get; set; } = 0.5;
    public double MicrophoneGain { get; set; } = 1.0;
    public bool EchoCancellation { get; set; } = true;
}

public sealed class QrSettings
{
    public bool AutoCheckIn { get; set; } = true;
    public bool AutoServiceSuggestion { get; set; } = true;
    public bool AutoUpsellSuggestion { get; set; } = true;
    public string LookupMode { get; set; } = "phone";
    public string QrPrefix { get; set; } = "MB";
    public bool ShowClientAppDownloadQr { get; set; }
    /// <summary>
    /// The default comes from a static field of ClientAppDownloadLink, so it is read whenever a
    /// QrSettings is constructed.
    /// </summary>
    public string ClientAppDownloadPageUrl { get; set; } = SalonCheckin.Services.ClientAppDownloadLink.DefaultPageUrl;
}

public sealed class PrinterSettings
{
    public string DefaultPrinter { get; set; } = "";
    /// <summary>
    /// Width and barcode height are plain ints with no unit or range enforced in this class.
    /// </summary>
    public int TicketWidth { get; set; } = 280;
    public int FontSize { get; set; } = 14;
    public bool IncludeLogo { get; set; } = true;
    public bool IncludeTechnician { get; set; } = true;
    public bool IncludeUpsells { get; set; } = true;
    public bool IncludeWaitTime { get; set; } = true;
    public bool IncludeBarcode { get; set; } = true;
    public bool IncludeBarcodeText { get; set; } = true;
    public int BarcodeHeight { get; set; } = 80;
    public bool UseAsyncPrinting { get; set; } = true;
    public bool RetryOnFailure { get; set; } = true;
    public bool AutoReturnToWelcome { get; set; } = true;
    /// <summary>
    /// These three hold the outcome of the last print as strings, stored alongside the printer
    /// configuration.
    /// </summary>
    public string LastPrintStatus { get; set; } = "";
    public string LastPrintError { get; set; } = "";
    public string LastPrintTimestamp { get; set; } = "";
}

public sealed class TechnicianWorkDayDefinition
{
    public int Day { get; set; }
    public bool Working { get; set; } = true;
    /// <summary>
    /// Unlike the other string settings, Open and Close have no initializer and are null until set.
    /// Day is an unvalidated int.
    /// </summary>
    public string Open { get; set; }
    public string Close { get; set; }
}
