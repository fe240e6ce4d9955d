/*
 * Classifies a transcribed guest reply to the appointment question as Yes, No or Unknown. The text
 * is first normalized: lowercased, apostrophes dropped, other punctuation turned into spaces, and
 * phrases like "an appointment" collapsed to "appointment". Rules are then tried in a fixed order:
 * echoes of the kiosk prompt, "don't know", negative phrases, positive phrases, then single-word
 * answers. Because negatives are tried first, they win whenever both a negative and a positive
 * rule match.
 */
using System.Text.RegularExpressions;

namespace SalonCheckin.AppointmentVisitFlow;

/// <summary>
/// Confirm-step voice: "I have an appointment" → yes path; "I don't have an
/// appointment" → walk-in. Only used while name confirm is on screen.
/// </summary>
public static class AppointmentVisitReply
{
    public static AppointmentReply Parse(string text)
    {
        var n = Normalize(text);
        if (n.Length == 0)
            return AppointmentReply.Unknown;

        // Our own prompt can echo back through STT — never treat it as a guest answer.
        if (LooksLikeKioskPrompt(n))
            return AppointmentReply.Unknown;

        // "I don't know" answers neither way.
        if (ContainsAny(n, "dont know", "do not know"))
            return AppointmentReply.Unknown;
        if (LooksLikeNoAppointment(n))
            return AppointmentReply.No;
        if (LooksLikeHasAppointment(n))
            return AppointmentReply.Yes;
        if (IsBareNo(n))
            return AppointmentReply.No;
        if (IsBareYes(n))
            return AppointmentReply.Yes;

        return AppointmentReply.Unknown;
    }

    public static bool TryParse(string text, out AppointmentReply reply)
    {
        reply = Parse(text);
        // Unknown counts as a failed parse, so callers pass unclear speech on to other handlers.
        return reply is AppointmentReply.Yes or AppointmentReply.No;
    }

    static bool LooksLikeNoAppointment(string n)
    {
        if (ContainsAny(n,
                "dont have", "do not have", "didnt have", "did not have", "have not", "havent got",
                "have no appointment", "have no appt", "no appointment", "no appt", "no booking",
                "no reservation", "no cita", "without appointment", "without an appointment",
                "without appt", "not have appointment", "not have an appointment",
                "i dont have", "i do not have", "no i dont", "no i do not",
                "no i do not have", "no i dont have", "no thanks", "no thank you",
                "nope i dont", "not me", "not mine", "thats not me", "that is not me",
                "thats not mine", "that is not mine", "wrong person", "walk in", "walkin",
                "walk-in", "no tengo", "no tengo cita", "no tengo una cita"))
        {
            return true;
        }

        // A bare "I don't" answers no only ahead of any "I have": in "I have an appointment but I
        // don't remember the time" it is about something else.
        var have = n.IndexOf("i have", StringComparison.Ordinal);
        // Only the text before the first "i have" is searched, which is empty when the reply
        // starts with "i have".
        if (ContainsAny(have < 0 ? n : n[..have], "i dont", "i do not"))
            return true;

        // STT often drops the auxiliary: "I don't appointment" style lines.
        if (ContainsWord(n, "no") || ContainsWord(n, "nope"))
        {
            // For example, "no i have appointment" passes the word check, but HasPositiveHave is
            // true, so it falls through to LooksLikeHasAppointment and comes out Yes.
            if (ContainsAppointmentWord(n) && !HasPositiveHave(n))
                return true;
        }

        return false;
    }

    static bool LooksLikeHasAppointment(string n)
    {
        if (ContainsAny(n,
                "i have an appointment", "i have appointment", "i have a appointment",
                "i have a booking", "i have a reservation", "i have one", "i do have",
                "i have one today", "i am booked", "im booked", "i booked", "yes i have",
                "yeah i have", "yep i have", "yup i have", "yes i do", "yeah i do",
                "i have an appt", "i have appt", "thats me", "that is me", "thats mine",
                "that is mine", "this is me", "thats appointment", "that is appointment",
                "tengo cita", "tengo una cita", "si tengo", "si tengo cita"))
        {
            return true;
        }

        if (HasPositiveHave(n) && ContainsAppointmentWord(n))
            return true;

        return false;
    }

    /// <summary>
    /// A positive "have" counts only when no negated "have" appears anywhere in the text.
    /// </summary>
    static bool HasPositiveHave(string n) =>
        ContainsAny(n, "i have", "i do have", "i got", "i got an", "tengo")
        && !ContainsAny(n, "dont have", "do not have", "didnt have", "did not have", "no tengo");

    static bool ContainsAppointmentWord(string n) =>
        ContainsAny(n, "appointment", "appt", "booking", "reservation", "cita");

    /// <summary>
    /// These checks compare the whole normalized text, so "yes i guess" is neither bare Yes nor
    /// bare No and ends as Unknown.
    /// </summary>
    static bool IsBareNo(string n) =>
        n is "no" or "nope" or "nah" or "naw" or "negative" or "no thanks" or "no thank you";

    static bool IsBareYes(string n) =>
        n is "yes" or "yep" or "yup" or "yeah" or "sure" or "okay" or "i do" or "ya" or "ok"
            or "si" or "sí" or "correct" or "right" or "i have" or "yes please"
            or "yeah please";

    static bool LooksLikeKioskPrompt(string n) =>
        ContainsAny(n,
            "do you have an appointment",
            "do you have a appointment",
            "say yes or no",
            "say yes if this is you",
            "we found your",
            "please check this is your booking");

    static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var s = text.Trim().ToLowerInvariant();
        s = s.Replace("'", "").Replace("’", "").Replace("`", "");
        // \p{L} keeps letters from any script and digits are kept; every other character becomes a
        // space.
        s = Regex.Replace(s, @"[^\p{L}0-9\s]", " ");
        s = Regex.Replace(s, @"\s+", " ").Trim();
        s = s.Replace(" an appointment", " appointment")
             .Replace(" the appointment", " appointment")
             .Replace(" my appointment", " appointment")
             .Replace(" a appointment", " appointment");
        return s;
    }

    /// <summary>
    /// Plain ordinal substring search, so a short needle can match inside a longer word;
    /// ContainsWord is used where whole words matter.
    /// </summary>
    static bool ContainsAny(string haystack, params string[] needles) =>
        needles.Any(n => haystack.Contains(n, StringComparison.Ordinal));

    static bool ContainsWord(string haystack, string word)
    {
        if (string.IsNullOrEmpty(haystack) || string.IsNullOrEmpty(word))
            return false;
        // Splitting on single spaces is enough because Normalize has already collapsed runs of
        // whitespace.
        var parts = haystack.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Any(p => p.Equals(word, StringComparison.Ordinal));
    }
}
