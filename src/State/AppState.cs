/*
 * Lists the kiosk screen states in one enum, with the customer check-in screens first and the
 * admin and settings screens after them.
 */
namespace SalonCheckin.State;

/// <summary>キオスクの画面状態。</summary>
public enum AppState
{
    /// <summary>
    /// Idle is the first member and has value 0, so a default AppState is Idle.
    /// </summary>
    Idle,
    MotionDetected,
    Greeting,
    Listening,
    RouteChoice,
    InputPhone,
    InputName,
    InputBirthday,
    CustomerLookup,
    QRScanDetected,
    CustomerLookupByToken,
    ServiceSelection,
    UpsellSelection,
    TechnicianSelection,
    AppointmentVisit,
    Confirmation,
    PrintTicket,
    Reset,
    AdminLogin,
    SettingsDashboard,
    SalonInfo,
    CloudRegister,
    SetupGuide,
    DailyCheckIns,
    CategoryManagement,
    ServiceManagement,
    UpsellManagement,
    TechnicianManagement,
    VoiceSettings,
    QrSettings,
    Diagnostics,
    SystemSettings
}
