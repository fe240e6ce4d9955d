/*
 * Chooses which kind of spoken input the current microphone turn should be parsed as, based on the
 * kiosk state, the chosen check-in route and the name and phone detection overrides. Resolve
 * checks in a fixed order: first the welcome and method pages, then the name route and the phone
 * route while their detection pipelines are unfinished, and last a plain mapping from state.
 * IsWelcomeOrMethodPage is public, so other code can ask the same question.
 */
using SalonCheckin.Models;
using SalonCheckin.ViewModels;
using SalonCheckin.NameDetection;
using SalonCheckin.PhoneDetection;
using SalonCheckin.State;

namespace SalonCheckin.SpeechEngine;

/// <summary>Resolves which speech parser should own the current microphone turn.</summary>
public sealed partial class IntentRouter
{
    public static IntentRouter Instance { get; } = new();

    private IntentRouter()
    {
    }

    public SpeechInputKind Resolve(AppStateViewModel app)
    {
        // A null view model yields None, so nothing is parsed.
        if (app is null)
        {
            return SpeechInputKind.None;
        }

        // This check comes first. Listening with no route or the Voice route and no selected
        // service counts as the method page, so the Listening cases at the end never see that
        // combination.
        if (IsWelcomeOrMethodPage(app))
        {
            return SpeechInputKind.CheckInMethod;
        }

        if (app.Session.Route == RouteChoice.ByName && !NameDetectionOverride.PipelineComplete)
        {
            if (app.CurrentState == AppState.InputPhone)
            {
                return SpeechInputKind.Phone;
            }

            if (app.CurrentState == AppState.InputBirthday)
            {
                return SpeechInputKind.Birthday;
            }

            if (app.CurrentState == AppState.InputName)
            {
                // While the name override is handling a candidate, a turn on the name page is read
                // as a yes/no confirmation rather than a new name.
                if (NameDetectionOverride.IsHandling)
                {
                    return SpeechInputKind.ConfirmYesNo;
                }

                return SpeechInputKind.Name;
            }
        }

        if (app.Session.Route == RouteChoice.ByPhone && !PhoneDetectionOverride.PipelineComplete)
        {
            if (app.CurrentState == AppState.InputName)
            {
                return SpeechInputKind.Name;
            }

            if (app.CurrentState == AppState.InputPhone)
            {
                return SpeechInputKind.Phone;
            }

            // Unlike the name branch, the override flag here returns Birthday in any state. For
            // example, ServiceSelection with the phone override handling gives Birthday, not
            // Service.
            if (app.CurrentState == AppState.InputBirthday || PhoneDetectionOverride.IsHandling)
            {
                return SpeechInputKind.Birthday;
            }
        }

        return app.CurrentState switch
        {
            AppState.InputName => SpeechInputKind.Name,
            AppState.InputPhone => SpeechInputKind.Phone,
            AppState.InputBirthday => SpeechInputKind.Birthday,
            AppState.ServiceSelection => SpeechInputKind.Service,
            AppState.UpsellSelection => SpeechInputKind.Service,
            AppState.TechnicianSelection => SpeechInputKind.Technician,
            AppState.AppointmentVisit => SpeechInputKind.AppointmentYesNo,
            AppState.Confirmation when SalonCheckin.AppointmentVisitFlow.AppointmentVisitOverride.Instance.ShouldHoldConfirm
                => SpeechInputKind.AppointmentYesNo,
            AppState.QRScanDetected => SpeechInputKind.QrVoice,
            AppState.Listening when app.Session.Route == RouteChoice.ByQr => SpeechInputKind.QrVoice,
            AppState.Listening => SpeechInputKind.Service,
            _ => SpeechInputKind.None,
        };
    }

    public static bool IsWelcomeOrMethodPage(AppStateViewModel app)
    {
        if (app.CurrentState is AppState.Greeting or AppState.RouteChoice)
        {
            return true;
        }

        if (app.CurrentState == AppState.Listening
            && app.Session.Route is RouteChoice.None or RouteChoice.Voice
            && app.Session.SelectedService is null)
        {
            return true;
        }

        return false;
    }
}
