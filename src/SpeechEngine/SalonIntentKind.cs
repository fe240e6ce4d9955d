/*
 * Declares two enums: the intents that can be detected from speech, and the check-in step that is
 * currently taking speech input.
 */
namespace SalonCheckin.SpeechEngine;

/// <summary>音声で検出される意図の種類。</summary>
public enum SalonIntentKind
{
    /// <summary>
    /// None has value 0, so a default-initialized intent is None.
    /// </summary>
    None,
    Repeat,
    EditName,
    EditBirthday,
    EditPhone,
    ServiceIncludes,
    ServicePrice,
    ServiceTypes,
    SwitchToPhone,
    SwitchToName,
    SwitchToMobile,
    SwitchToQr,
    Fallback,
}

/// <summary>現在の受付工程。</summary>
public enum SpeechInputKind
{
    None,
    CheckInMethod,
    Name,
    Phone,
    Birthday,
    Service,
    Technician,
    QrVoice,
    ConfirmYesNo,
    AppointmentYesNo,
}
