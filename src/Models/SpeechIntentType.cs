/*
 * Kinds of meaning a recognised utterance can carry, from entered data to flow commands.
 */
namespace SalonCheckin.Models;

public enum SpeechIntentType
{
    Unknown,
    Name,
    Phone,
    CategoryChoice,
    ServiceChoice,
    TechnicianChoice,
    RouteByPhone,
    RouteByName,
    GoBack,
    Restart,
    ChangeService,
    ChangeTechnician,
    Confirm,
    Cancel,
    UpsellChoice,
    SkipUpsell
}
