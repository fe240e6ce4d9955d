/*
 * Supplies the kiosk's spoken prompts, each as a set of interchangeable wordings. Every public
 * member passes a fixed key and its variants to Pick. Pick draws one at random while leaving out
 * the line it last returned for that key, so for a fixed set of distinct lines two reads in a row
 * never give the same line. The per-key history is one static dictionary shared by all threads
 * behind one lock. Reading a property makes a fresh pick, so a caller that needs the same line
 * twice must keep it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SalonCheckin.AppointmentVisitFlow;

namespace SalonCheckin.Services;

/// <summary>
/// Natural, human phrasing for the self-serve kiosk. Each prompt has multiple
/// variants so the client hears a fresh line each step instead of the same
/// robotic sentence twice in a row. These strings only control <em>how</em> we say it.
/// </summary>
public static class VoicePhrases
{
    /// <summary>
    /// This name is interpolated into many variants, so its text is part of the strings Pick
    /// compares when leaving out the last line.
    /// </summary>
    public const string BrandName = "Lotus Beauty Lounge";

    /// <summary>
    /// With five variants, a greeting read after an earlier greeting is one of the other four, each
    /// equally likely.
    /// </summary>
    public static string Greeting =>
        Pick("greeting",
            $"Hi, welcome to {BrandName}. How would you like to check in today?",
            $"Welcome to {BrandName}. Phone, name, or QR — whatever is easiest.",
            $"Good to see you. Welcome to {BrandName}. How would you like to check in?",
            $"Hi there. You're at {BrandName}. Phone, name, or scan to get started.",
            $"Welcome in. {BrandName} is ready for you. How would you like to check in today?");

    public static string PhonePrompt =>
        Pick("phone",
            "What's your phone number? You can say it, or type it on the keypad.",
            "Please say your phone number, or type it on the keypad.",
            "What's the best number for you? Say it, or tap it in.");

    public static string NamePrompt =>
        Pick("name",
            "What's your name? You can say it, or type it if that's easier.",
            "What name should we use? You can say it, or type it.",
            "Please say your name, or type it on the screen.");

    /// <summary>
    /// The name is built into each variant before Pick compares them, so repeats are only avoided
    /// for the same name. After "Welcome back, Ann", a call for Bob finds no line to leave out and
    /// may reuse the same wording.
    /// </summary>
    public static string CustomerFound(string name) =>
        Pick("found",
            $"Welcome back, {name}. Go ahead and pick a category, then a service.",
            $"Nice to see you again, {name}. Choose a category, then a service.",
            $"Hi {name}, welcome back. Pick a category whenever you're ready.",
            $"Good to have you back, {name}. Go ahead and choose a service.");

    public static string CustomerNew =>
        Pick("new",
            "Nice to meet you. Pick a category, then a service, whenever you're ready.",
            "Welcome. Choose a category, then a service, whenever you're ready.",
            "You're all set. Pick a category, then the service you'd like.");

    public static string ServicePrompt =>
        Pick("service",
            "Pick a category, then a service. You can tap a card, or just say the name.",
            "Go ahead and choose a category, then a service.",
            "When you're ready, tap a category or say the name.");

    public static string AfterCategorySelected =>
        Pick("after-cat",
            "Perfect. Now pick the service you'd like.",
            "Great. Choose the service you want.",
            "Nice. Now tap a service, or say the name.");

    public static string TechnicianPrompt(string preferredName)
    {
        // A non-blank preferred name uses its own key, separate from the generic tech key, so each
        // branch keeps its own last-line history.
        if (!string.IsNullOrWhiteSpace(preferredName))
        {
            return Pick("tech-pref",
                $"{preferredName} is usually your technician. You can stay with them, or pick someone else.",
                $"{preferredName} is ready if you'd like. Stay with them, or choose another technician.",
                $"We can keep you with {preferredName}, or you can pick someone else.");
        }

        return Pick("tech",
            "Who would you like today? Tap a name, say it, or say skip.",
            "Choose your technician. You can tap a name, say it, or say skip.",
            "Who should take care of you today? Tap a name, say it, or say I want to skip.");
    }

    public static string ConfirmationPrompt =>
        Pick("confirm",
            "Does everything look right? Say confirm, or tap Confirm when you're ready.",
            "Take a quick look. Say confirm, or tap Confirm when you're ready.",
            "If this looks good, say confirm, or tap Confirm.");

    public static string UpsellPrompt =>
        Pick("upsell",
            "Want any upgrades? You can say the name, tap Add, or just say skip.",
            "Any extras today? Tap Add, say the name, or say skip.",
            "You can add an upgrade, or say skip to continue.");

    public static string Printing
    {
        get
        {
            // A non-null line from AppointmentVisitSpeech wins and Pick is skipped, so the print
            // key's history only moves on when the built-in wording is used.
            var fromTemplate = AppointmentVisitSpeech.TryPrintLine();
            if (fromTemplate is not null) return fromTemplate;
            return Pick("print",
                $"Your ticket is printing. Please take it from the printer. Thanks so much for visiting {BrandName}.",
                $"Your ticket is printing now. Please take it from the printer. Thank you for visiting {BrandName}.",
                "Ticket is printing. Please take it when it's ready. Thanks for coming in today.",
                $"Please grab your ticket from the printer. Thank you for choosing {BrandName}.",
                "Your ticket is on the way. Please take it from the printer. We appreciate you.");
        }
    }

    public static string IdleHint =>
        Pick("idle",
            "Hi there. Step a little closer when you're ready to check in.",
            "Welcome. Step up to the screen when you're ready.",
            $"Hi. {BrandName} is ready whenever you are.",
            "Come on up when you're ready to check in.");

    public static string LeaveLaterConfirm =>
        Pick("leave-confirm",
            "No problem. Are you stepping away? Say yes if you're leaving, or no to keep going.",
            "Okay. Do you want to stop for now? Say yes to leave, or no to stay.",
            "Sure. Should I send you back to the start? Say yes, or no to continue.");

    public static string LeaveLaterConfirmAgain =>
        Pick("leave-again",
            "Just to be sure — are you leaving? Say yes, or no to keep checking in.",
            "Are you stepping away? Yes to leave, or no to stay.");

    public static string LeaveLaterBye =>
        Pick("leave-bye",
            "Okay, come back whenever you're ready. We'll be here.",
            "No rush. See you when you come back.",
            $"Take your time. {BrandName} will be here when you're ready.");

    public static string LeaveLaterStay =>
        Pick("leave-stay",
            "Okay, we'll keep going.",
            "Great, let's continue.",
            "Sounds good. We can pick up right here.");

    /// <summary>
    /// A separate key means a repeated miss hears a different apology than the one before.
    /// </summary>
    public static string NotUnderstood =>
        Pick("missed",
            "Sorry, I missed that. Try once more, or use the screen.",
            "I didn't quite catch that. Say it again, or use the screen.",
            "Sorry, one more time? Or you can tap the screen.");

    // ─── Services-selection welcome ────────────────────────────────

    /// <summary>
    /// Welcome line for the Services view. Returning clients get a "welcome back"
    /// variant; first-time guests get a "nice to meet you" variant. A missing name
    /// is spoken as "there".
    /// </summary>
    public static string WelcomeToServices(string? name, bool returning)
    {
        // A blank name is spoken as "there" and any other name is trimmed. The returning flag
        // chooses between the welcome-back and welcome-new keys, each with its own history.
        var safeName = string.IsNullOrWhiteSpace(name) ? "there" : name.Trim();

        return returning
            ? Pick("welcome-back",
                $"Welcome back {safeName}. Go ahead and pick your services.",
                $"Nice to see you again, {safeName}. Choose a category whenever you're ready.",
                $"Hi {safeName}, welcome back. Go ahead and pick a service.",
                $"Good to have you back, {safeName}. Pick your services when you're ready.")
            : Pick("welcome-new",
                $"Welcome {safeName}. Go ahead and pick your services.",
                $"Nice to meet you, {safeName}. Choose a category, then a service.",
                $"Hi {safeName}. Go ahead and pick the service you'd like.",
                $"You're all set, {safeName}. Pick a category whenever you're ready.");
    }

    /// <summary>
    /// Short re-prompt for a client who lingers without picking a service.
    /// </summary>
    public static string PickServicesNudge =>
        Pick("nudge",
            "Go ahead and pick your services.",
            "Choose a category whenever you're ready.",
            "Pick a service when you're ready.");

    public static string ThanksAndPickServices(string? name = null)
    {
        // A blank name becomes an empty string, which selects both the thanks key and the array
        // without a name. A present name uses thanks-name and its interpolated lines.
        var n = string.IsNullOrWhiteSpace(name) ? "" : name.Trim();
        return Pick(
            string.IsNullOrEmpty(n) ? "thanks" : "thanks-name",
            string.IsNullOrEmpty(n)
                ? new[]
                {
                    "Thanks. Go ahead and pick your services.",
                    "Thank you. Choose a category whenever you're ready.",
                    "You're all set. Go ahead and pick a service.",
                    "Thanks so much. Pick your services when you're ready."
                }
                : new[]
                {
                    $"Thanks {n}. Go ahead and pick your services.",
                    $"Thank you, {n}. Choose a category whenever you're ready.",
                    $"You're all set, {n}. Go ahead and pick a service.",
                    $"Thanks so much, {n}. Pick your services when you're ready."
                });
    }

    /// <summary>
    /// Both arguments are spoken exactly as passed, without the trimming or fallback that
    /// WelcomeToServices applies.
    /// </summary>
    public static string AppointmentPrinting(string technician, string services)
        => Pick("appt-print",
            $"Thank you for having your appointment with {technician}. You chose {services}. Your ticket is printing. Please take it from the printer.",
            $"Thanks for coming in for your appointment with {technician}. You chose {services}. Please take your ticket from the printer.",
            $"We appreciate you today. Your appointment is with {technician} for {services}. Your ticket is printing now.",
            $"Thank you for visiting {BrandName}. You're with {technician} for {services}. Please grab your ticket from the printer.");

    // ─── Public helpers ────────────────────────────────────────────

    /// <summary>
    /// True when the merchant has not customised the welcome line in the Admin
    /// portal and we should speak the built-in rotating welcome instead.
    /// </summary>
    public static bool UsesBuiltInWelcome(string? saved)
    {
        // Nothing saved, including whitespace only, counts as using the built-in rotating welcome.
        if (string.IsNullOrWhiteSpace(saved)) return true;
        var trimmed = saved.Trim();
        // Recognise the built-in default seed string so we never stomp a customised welcome.
        return trimmed.Equals(
                    "Hi, welcome to Lotus Beauty Lounge. How would you like to check in today?",
                    StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals(
                    "Hi, welcome to Lotus Beauty Lounge. How would you like to check in today?",
                    StringComparison.OrdinalIgnoreCase);
    }

    // ─── Internals ────────────────────────────────────────────────

    private static readonly object Gate = new();
    /// <summary>
    /// Maps each prompt key to the last line Pick returned for it, comparing keys ordinally. Gate
    /// serialises every read and write, because Dictionary is not thread-safe.
    /// </summary>
    private static readonly Dictionary<string, string> LastByKey = new(StringComparer.Ordinal);

    private static string Pick(string key, params string[] lines)
    {
        // Zero variants give an empty string, and a single variant is returned directly; neither
        // case takes the lock or records history.
        if (lines.Length == 0) return string.Empty;
        if (lines.Length == 1) return lines[0];
        lock (Gate)
        {
            // A key seen for the first time leaves last as null, so no line is left out.
            LastByKey.TryGetValue(key, out var last);
            // The previous line is left out by exact ordinal match. For example, lines A, B and C
            // with last B leave a pool of A and C.
            var pool = lines.Where(line => !string.Equals(line, last, StringComparison.Ordinal)).ToArray();
            // The pool can only be empty when every variant equals the last line, for example when
            // the same text is passed twice; then all the lines are eligible again.
            if (pool.Length == 0) pool = lines;
            // Random.Shared picks uniformly from the pool. The choice is stored under the key
            // before returning, so the next call for that key leaves it out.
            var pick = pool[Random.Shared.Next(pool.Length)];
            LastByKey[key] = pick;
            return pick;
        }
    }
}
