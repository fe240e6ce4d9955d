using SalonCheckin.Models;

namespace SalonCheckin.SpeechEngine;

/// <summary>Who takes a recognized sentence (see <see cref="SmartSpeechEngine"/>).</summary>
internal enum SpeechOwner
{
    /// <summary>Nobody here: the sentence goes on to the general intent parser.</summary>
    None,
    LeaveLater,
    MobileQr,
    Interrupt,
    NameListener,
    NameDetection,
    PhoneDetection,
    Birthday,
    Appointment,
}

internal static class SpeechOwners
{
    /// <summary>
    /// A pending leave question takes any answer; then leaving, a QR request on the idle and start screens,
    /// a mid-flow question or edit; then the owner of the current step.
    /// </summary>
    public static SpeechOwner Pick(SpeechInputKind step, RouteChoice route, SalonIntentKind intent, bool leavePending, bool offerLeave, bool collectingBirthday)
    {
        if (leavePending || offerLeave)
        {
            return SpeechOwner.LeaveLater;
        }

        // Also with no step (the idle screen, but the ticket too); the QR handler acts only where its guard lets it.
        if (step is SpeechInputKind.CheckInMethod or SpeechInputKind.QrVoice or SpeechInputKind.None
            && intent is SalonIntentKind.SwitchToQr or SalonIntentKind.SwitchToMobile)
        {
            return SpeechOwner.MobileQr;
        }

        if (intent != SalonIntentKind.None)
        {
            return SpeechOwner.Interrupt;
        }

        return step switch
        {
            SpeechInputKind.Name => route == RouteChoice.ByPhone ? SpeechOwner.PhoneDetection : SpeechOwner.NameListener,
            SpeechInputKind.ConfirmYesNo => SpeechOwner.NameDetection,
            SpeechInputKind.Phone when route == RouteChoice.ByName => SpeechOwner.NameDetection,
            SpeechInputKind.Birthday when collectingBirthday => SpeechOwner.Birthday,
            SpeechInputKind.Birthday when route == RouteChoice.ByName => SpeechOwner.NameDetection,
            SpeechInputKind.Birthday when route == RouteChoice.ByPhone => SpeechOwner.PhoneDetection,
            SpeechInputKind.AppointmentYesNo => SpeechOwner.Appointment,
            _ => SpeechOwner.None,
        };
    }
}
