/*
 * Classifies an utterance into one mid-step intent by testing cue lists against a padded,
 * punctuation-free copy of the text in a fixed order, and the first match wins. Repeat beats
 * edits, edits beat method switches, and switches beat service questions. The check-in method
 * comes from IntentRouter.ParseCheckInMethod on the raw text. For the three service questions it
 * also strips question words, leaving the service or category words for SalonResponseEngine to
 * look up.
 */
using System.Text.RegularExpressions;
using SalonCheckin.SpeechEngine.Language;
using SalonCheckin.VoiceCommands;

namespace SalonCheckin.SpeechEngine;

/// <summary>
/// Classifies what a guest says in the middle of any step: repeat, edit a detail, ask about a
/// service, or switch check-in method. Distinct from <see cref="IntentRouter"/>, which picks the
/// owner of the current step.
/// </summary>
public sealed class SalonIntentRouter
{
    /// <summary>
    /// One shared instance; the class has no instance fields, so every call is independent.
    /// </summary>
    public static SalonIntentRouter Instance { get; } = new();

    private static readonly string[] RepeatCues =
        { "repeat", "say that again", "say it again", "say again", "what did you say", "come again", "pardon", "repite", "repetir", "otra vez" };
    private static readonly string[] EditCues =
        { "change", "edit", "fix", "wrong", "correct my", "update my", "cambiar", "editar", "corregir" };
    private static readonly string[] PriceCues =
        { "how much", "price", "cost", "cuanto cuesta", "cuánto cuesta", "precio", "cuesta" };
    private static readonly string[] IncludesCues =
        { "include", "what comes with", "what is in", "what's in", "incluye" };
    private static readonly string[] TypesCues =
        { "what kind", "what kinds", "what type", "what types", "which types", "what services", "what do you offer", "do you have", "tipos", "que servicios", "qué servicios" };
    /// <summary>
    /// Cues ending in a space, such as "by ", only match before another word or the padding added
    /// in Classify.
    /// </summary>
    private static readonly string[] SwitchCues =
        { "switch", "instead", "rather", "change to", "by ", "with ", "use ", "cambiar", "por ", "con " };

    // Words that carry the question rather than the service, dropped to leave the service words.
    private static readonly HashSet<string> QuestionWords = new(StringComparer.Ordinal)
    {
        "how", "much", "is", "a", "an", "the", "does", "do", "what", "whats", "what's", "price", "prices", "of", "for",
        "cost", "costs", "include", "includes", "included", "in", "come", "comes", "with", "kind", "kinds", "type", "types",
        "you", "have", "your", "are", "there", "which", "offer", "it", "that", "please", "tell", "me", "about", "and",
        "cuanto", "cuánto", "cuesta", "cuestan", "precio", "que", "qué", "incluye", "el", "la", "los", "las", "de", "un",
        "una", "tipos", "hay", "tienen", "servicios",
    };

    private SalonIntentRouter()
    {
    }

    /// <summary>True for phrases allowed to cut into a kiosk prompt (anything else is likely echo).</summary>
    public bool IsInterruptCandidate(string text) =>
        Classify(text).Kind != SalonIntentKind.None || SpokenNavPhrases.IsLeaveLater(text);

    public SalonIntent Classify(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new SalonIntent();
        }

        // Punctuation becomes spaces and a space pads each side. This lets a cue like " name"
        // match at the start and turns "check-in" into "check in", while " name" still rejects
        // words like "surname".
        var t = " " + Regex.Replace(text.Trim().ToLowerInvariant(), @"[^\p{L}\p{N}' ]+", " ") + " ";
        var lang = LanguageDetector.Instance.Detect(text);
        // The method parser gets the original text, not the cleaned copy.
        var method = IntentRouter.ParseCheckInMethod(text);
        var kind = SalonIntentKind.None;

        if (Has(t, RepeatCues))
        {
            kind = SalonIntentKind.Repeat;
        }
        else if (Has(t, EditCues) && Has(t, " name", "nombre"))
        {
            kind = SalonIntentKind.EditName;
        }
        else if (Has(t, EditCues) && Has(t, "birthday", "cumpleaños", "cumpleanos", "fecha de nacimiento"))
        {
            kind = SalonIntentKind.EditBirthday;
        }
        else if (Has(t, EditCues) && Has(t, "phone", "number", "telefono", "teléfono", "numero", "número"))
        {
            // Edit checks run before switch checks, so "change to phone" is taken as EditPhone,
            // not SwitchToPhone.
            kind = SalonIntentKind.EditPhone;
        }
        // Route words mean here what the QR command handler and the check-in-method parser make of them.
        else if (MobileQrVoiceCommandHandler.IsQrVoiceCommand(text))
        {
            kind = SalonIntentKind.SwitchToMobile;
        }
        else if (method == CheckInMethodIntent.Qr)
        {
            // A QR method needs no switch cue; any sentence the method parser reads as QR
            // switches.
            kind = SalonIntentKind.SwitchToQr;
        }
        else if (Has(t, SwitchCues) && method == CheckInMethodIntent.Phone && !Has(t, PriceCues))
        {
            // A price cue keeps "how much by phone" out of the switch, so it falls through to
            // ServicePrice.
            kind = SalonIntentKind.SwitchToPhone;
        }
        else if (Has(t, SwitchCues) && method == CheckInMethodIntent.Name && !Has(t, "name is", "llamo"))
        {
            // A guest stating a name with "name is" or "llamo" is not switching method, even when
            // a switch cue such as "con " is present.
            kind = SalonIntentKind.SwitchToName;
        }
        else if (Has(t, PriceCues))
        {
            kind = SalonIntentKind.ServicePrice;
        }
        else if (Has(t, IncludesCues))
        {
            kind = SalonIntentKind.ServiceIncludes;
        }
        else if (Has(t, TypesCues))
        {
            kind = SalonIntentKind.ServiceTypes;
        }

        // Example: "How much is a manicure?" becomes " how much is a manicure ", and dropping the
        // question words leaves "manicure"; unlisted words stay, so "gel manicure" is kept whole.
        var subject = kind is SalonIntentKind.ServicePrice or SalonIntentKind.ServiceIncludes or SalonIntentKind.ServiceTypes
            ? string.Join(' ', t.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => !QuestionWords.Contains(w)))
            : null;
        // ServiceKey and CategoryKey get the same subject, and an empty subject becomes null in
        // both.
        return new SalonIntent
        {
            Kind = kind,
            RawText = text.Trim(),
            Language = lang,
            ServiceKey = string.IsNullOrEmpty(subject) ? null : subject,
            CategoryKey = string.IsNullOrEmpty(subject) ? null : subject,
        };
    }

    private static bool Has(string t, params string[] cues) => cues.Any(c => t.Contains(c, StringComparison.Ordinal));
}
