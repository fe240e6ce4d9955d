/*
 * Check-in method that a spoken request selects; Name is zero and so the default.
 */
namespace SalonCheckin.SpeechEngine;

public enum CheckInMethodIntent
{
    Name,
    Phone,
    Qr,
    Voice,
    Start
}
