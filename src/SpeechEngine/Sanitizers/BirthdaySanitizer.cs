/*
 * Parses spoken birthdays via the birthday flow's parser and formats the month and day by name in
 * the current culture.
 */
using System.Globalization;
using SalonCheckin.BirthdayFlow;

namespace SalonCheckin.SpeechEngine.Sanitizers;

public static class BirthdaySanitizer
{
    public static bool TryParse(string text, out int month, out int day)
        => BirthdayCollector.TryParseMonthDay(text, out month, out day);

    public static string Format(int month, int day)
    {
        try
        {
            // Leap year 2000 lets February 29 format; impossible dates fall back to "month/day".
            var dt = new DateTime(2000, month, day);
            return dt.ToString("MMMM d", CultureInfo.CurrentCulture);
        }
        catch
        {
            return $"{month}/{day}";
        }
    }
}
