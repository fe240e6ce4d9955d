/*
 * Checks the kiosk's speech pipeline from recognized text to the flow that handles it. A
 * SpeechService raises what its recognizer hears, AudioFilter and SpeechGuard decide whether a
 * sentence passes, SalonIntentRouter classifies it, and SpeechOwners.Pick chooses the owner from
 * the current step, route and intent. Other tests parse spoken birthdays and check where
 * BirthdayCollector stores them, refuse profane names, and answer price and service questions from
 * a catalog saved through SettingsService. SpeechGuard, BirthdayCollector and SalonResponseEngine
 * are reached through their Instance members, so their state carries from one test to the next.
 */
using Microsoft.CognitiveServices.Speech;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.BirthdayFlow;
using SalonCheckin.Configuration;
using SalonCheckin.Models;
using SalonCheckin.Models.Settings;
using SalonCheckin.SalonCheckinApi;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.SpeechEngine;
using SalonCheckin.SpeechEngine.Data;
using SalonCheckin.SpeechEngine.Filters;
using Xunit;
using SpeechNameSanitizer = SalonCheckin.SpeechEngine.Sanitizers.NameSanitizer;

namespace SalonCheckin.Tests;

public class SpeechTests
{
    [Fact]
    public async Task HeardSentenceIsRaisedAndTheKioskPromptHeardBackIsDropped()
    {
        // The service is disposed when the test ends; FallbackToWindows is off, so the recognizer
        // built from these options is the one fed below.
        using var speech = new SpeechService(new AzureSpeechOptions { SubscriptionKey = "key", Region = "region", FallbackToWindows = false });
        var raised = new List<string>();
        // Collects every sentence the service raises, in the order heard, so the final assertion
        // also checks ordering.
        speech.SpeechRecognized += (_, text) => raised.Add(text);
        const string prompt = "What's your name? You can say it, or type it.";
        // The prompt is spoken before listening starts, so it is the kiosk's last line when its
        // echo is heard below.
        await speech.SpeakAsync(prompt);
        speech.StartListening();
        // Hear is only called once IsListening reports true, because StartListening returns before
        // the recognizer is running.
        await WaitUntil(() => speech.IsListening);

        // Feeds text to the most recently created recognizer as if it had been spoken.
        SpeechRecognizer.LastCreated!.Hear("my name is Ana");
        SpeechRecognizer.LastCreated!.Hear(prompt);
        // A bare "yes" answers the kiosk's yes/no questions: it is no filler.
        SpeechRecognizer.LastCreated!.Hear("yes");
        SpeechRecognizer.LastCreated!.Hear("um");

        // The service raises the echoed prompt and the bare "yes" but drops "um", so filler is
        // removed at this stage while echoes are removed later by the gate.
        Assert.Equal(new[] { "my name is Ana", prompt, "yes" }, raised);
        // The gate every recognized sentence passes before routing (SpeechViewModel).
        Assert.True(AudioFilter.ShouldAcceptRecognizedText(raised[0], prompt, false));
        // With the same prompt as the kiosk's last line, the echo is refused, and LooksLikeEcho
        // shows the match to the prompt is the reason.
        Assert.False(AudioFilter.ShouldAcceptRecognizedText(raised[1], prompt, false));
        Assert.True(SpeechGuard.LooksLikeEcho(raised[1], prompt));
    }

    /// <summary>
    /// Each row classifies the sentence and then picks an owner, e.g. a bare "Ana" at the Name step
    /// goes to NameListener on the ByName route but to PhoneDetection on ByPhone. QR phrasings
    /// reach MobileQr at the CheckInMethod and None steps, and a price question on the Service step
    /// becomes an Interrupt while a plain service name gets no owner.
    /// </summary>
    [Theory]
    [InlineData(SpeechInputKind.Name, RouteChoice.ByName, "my name is Ana", "NameListener")]
    [InlineData(SpeechInputKind.Name, RouteChoice.ByPhone, "Ana", "PhoneDetection")]
    [InlineData(SpeechInputKind.ConfirmYesNo, RouteChoice.ByName, "yes", "NameDetection")]
    [InlineData(SpeechInputKind.AppointmentYesNo, RouteChoice.ByPhone, "no", "Appointment")]
    [InlineData(SpeechInputKind.CheckInMethod, RouteChoice.None, "scan my QR", "MobileQr")]
    [InlineData(SpeechInputKind.CheckInMethod, RouteChoice.None, "can you scan this code", "MobileQr")]
    [InlineData(SpeechInputKind.None, RouteChoice.None, "check in with my mobile", "MobileQr")]
    [InlineData(SpeechInputKind.Service, RouteChoice.ByPhone, "how much is a pedicure", "Interrupt")]
    [InlineData(SpeechInputKind.Service, RouteChoice.ByPhone, "gel manicure", "None")]
    public void SentenceGoesToTheOwnerOfTheCurrentStep(SpeechInputKind step, RouteChoice route, string text, string owner) =>
        Assert.Equal(Enum.Parse<SpeechOwner>(owner), SpeechOwners.Pick(step, route, SalonIntentRouter.Instance.Classify(text).Kind, false, false, false));

    /// <summary>
    /// The three flags come after the intent; leavePending and collectingBirthday override the
    /// step, and without the birthday flag the Birthday step falls back to the route's owner.
    /// </summary>
    [Fact]
    public void LeavingAndTheBirthdayQuestionTakePrecedence()
    {
        Assert.Equal(SpeechOwner.LeaveLater, SpeechOwners.Pick(SpeechInputKind.Name, RouteChoice.ByName, SalonIntentKind.None, leavePending: true, false, false));
        Assert.Equal(SpeechOwner.Birthday, SpeechOwners.Pick(SpeechInputKind.Birthday, RouteChoice.ByPhone, SalonIntentKind.None, false, false, collectingBirthday: true));
        Assert.Equal(SpeechOwner.PhoneDetection, SpeechOwners.Pick(SpeechInputKind.Birthday, RouteChoice.ByPhone, SalonIntentKind.None, false, false, false));
        // A QR request outside the start screens switches route through the interrupt handler.
        Assert.Equal(SpeechOwner.Interrupt, SpeechOwners.Pick(SpeechInputKind.Name, RouteChoice.ByName, SalonIntentKind.SwitchToQr, false, false, false));
    }

    [Fact]
    public void SpokenBirthdayIsSavedWhereTheDeskClientListReadsIt()
    {
        // Both a spoken month with an ordinal word and a slash date read month first, giving March
        // 5.
        Assert.True(BirthdayCollector.TryParseMonthDay("March fifth", out var month, out var day));
        Assert.Equal((3, 5), (month, day));
        Assert.True(BirthdayCollector.TryParseMonthDay("3/5", out month, out day));
        Assert.Equal((3, 5), (month, day));

        // Returns false at first because each test run starts with an empty data folder.
        Assert.False(BirthdayCollector.Instance.HasBirthday(41, "(555) 410-4141"));
        BirthdayCollector.Instance.Save(41, "(555) 410-4141", month, day);

        // The saved birthday is found by customer id alone (empty phone) and by phone alone (id
        // 0).
        Assert.True(BirthdayCollector.Instance.HasBirthday(41, string.Empty));
        // A leading 1 and punctuation still match the stored phone, which the client list keeps as
        // the ten digits 5554104141.
        Assert.True(BirthdayCollector.Instance.HasBirthday(0, "1-555-410-4141"));
        var row = LanClientStore.Read("S1").Clients.Single(c => c.Phone == "5554104141");
        Assert.Equal((3, 5), (row.BirthdayMonth, row.BirthdayDay));
    }

    /// <summary>
    /// Covers ordinal words, Spanish "day de month" order, and an abbreviated month with an ordinal
    /// suffix.
    /// </summary>
    [Theory]
    [InlineData("the twenty first of june", 6, 21)]
    [InlineData("5 de marzo", 3, 5)]
    [InlineData("Dec 31st", 12, 31)]
    public void BirthdayWordingsParse(string text, int month, int day)
    {
        Assert.True(BirthdayCollector.TryParseMonthDay(text, out var m, out var d));
        Assert.Equal((month, day), (m, d));
    }

    /// <summary>
    /// February 30 is an impossible day, 13/5 has no month 13 under month-first reading, and "my
    /// birthday" holds no date.
    /// </summary>
    [Theory]
    [InlineData("February 30")]
    [InlineData("13/5")]
    [InlineData("my birthday")]
    public void ImpossibleOrMissingDatesAreRefused(string text) =>
        Assert.False(BirthdayCollector.TryParseMonthDay(text, out _, out _));

    [Fact]
    public void ProfaneNameIsRefusedWithTheRetryLine()
    {
        // A profane name clears CleanName and sets IsProfane rather than returning a trimmed name.
        var result = SpeechNameSanitizer.SanitizeWithProfanityCheck("my name is shit head");
        Assert.True(result.IsProfane);
        Assert.Equal(string.Empty, result.CleanName);
        // The retry line depends on the language code passed, English or Spanish.
        Assert.Equal("Let's try that again. What name should I put on your check-in?", ProfanityFilter.RetryMessage("en"));
        Assert.StartsWith("Intentemos", ProfanityFilter.RetryMessage("es"));

        // Whole words only: real names that contain a blocked letter run pass.
        Assert.Equal("Ana Lopez", SpeechNameSanitizer.SanitizeWithProfanityCheck("my name is Ana Lopez").CleanName);
        // Matching is by whole word, so blocked letters inside longer names pass, while an
        // upper-case word is still caught.
        Assert.False(ProfanityFilter.IsProfane("Mishit Shitara"));
        Assert.True(ProfanityFilter.IsProfane("PUTA"));
    }

    [Fact]
    public void ServiceQuestionIsAnsweredFromTheCatalog()
    {
        // Settings are written into the test data folder, and the catalog reads them through the
        // ISettingsService registered below.
        var settings = new SettingsService();
        settings.UpdateSetting(s =>
        {
            s.Categories = new List<CategoryDefinition> { new() { Id = "c1", Name = "Manicure" }, new() { Id = "c2", Name = "Pedicure" } };
            s.Services = new List<ServiceDefinition>
            {
                new() { Id = "s1", Name = "Gel Manicure", Price = 35m, CategoryId = "c1", Active = true, Description = "shaping, cuticle care and gel polish" },
                new() { Id = "s2", Name = "Deluxe Pedicure", Price = 52.5m, CategoryId = "c2", Active = true, SortOrder = 1 },
                new() { Id = "s3", Name = "Classic Pedicure", Price = 30m, CategoryId = "c2", Active = true, SortOrder = 2 },
                // No category: listed under none.
                new() { Id = "s4", Name = "Nail Art", Price = 5m, Active = true, SortOrder = 3 },
            };
        });
        var services = new ServiceCollection().AddSingleton<ISettingsService>(settings).BuildServiceProvider();
        // The response engine is a shared instance, so EnsureLoaded pulls this catalog from the
        // provider before the answers are checked.
        var answers = SalonResponseEngine.Instance;
        answers.EnsureLoaded(services);

        var price = SalonIntentRouter.Instance.Classify("How much is a gel manicure?");
        Assert.Equal(SalonIntentKind.ServicePrice, price.Kind);
        // A whole price prints without cents; 52.5 prints as $52.50 below.
        Assert.Equal("Gel Manicure is $35.", answers.AnswerPrice(price));
        // Spanish markers count as whole words: "size" holds no "si".
        Assert.Equal("en", SalonIntentRouter.Instance.Classify("what size is it").Language);
        // A category named without a service is answered with that category's price range.
        Assert.Equal("Pedicure is $30 to $52.50.", answers.AnswerPrice(SalonIntentRouter.Instance.Classify("how much is a pedicure")));
        // The pedicure range runs from the cheapest to the dearest service in that category, $30
        // to $52.50, and Nail Art is left out of every category answer.
        Assert.Equal("Gel Manicure includes shaping, cuticle care and gel polish.",
            answers.AnswerIncludes(SalonIntentRouter.Instance.Classify("what does the gel manicure include")));
        // Services are listed in SortOrder, Deluxe (1) before Classic (2), joined by commas.
        Assert.Equal("We offer Deluxe Pedicure, Classic Pedicure.",
            answers.AnswerTypes(SalonIntentRouter.Instance.Classify("what kinds of pedicures do you have")));
        // Nothing to say about a service without a description: the caller treats it as unhandled.
        Assert.Equal(string.Empty, answers.AnswerIncludes(SalonIntentRouter.Instance.Classify("what does the classic pedicure include")));
    }

    /// <summary>
    /// Repeat requests, price questions, edit requests and leaving cut into a prompt; "leaving"
    /// inside a plain statement, a name and a phone number do not.
    /// </summary>
    [Theory]
    [InlineData("can you repeat that", true)]
    [InlineData("how much is a pedicure", true)]
    [InlineData("I need to change my phone number", true)]
    [InlineData("I have to go, I'll come back later", true)]
    [InlineData("I saw him leaving", false)]
    [InlineData("my name is Ana", false)]
    [InlineData("my phone number is 555 123 4567", false)]
    public void OnlyQuestionsEditsAndLeavingCutIntoAPrompt(string text, bool interrupts) =>
        Assert.Equal(interrupts, SalonIntentRouter.Instance.IsInterruptCandidate(text));

    [Fact]
    public void MuteHoldsUntilTheLastSpeakerEndsAndListeningReopens()
    {
        var guard = SpeechGuard.Instance;
        // The guard is shared, so the mute is cleared first to start from a known state.
        guard.ForceClearMute();

        guard.BeginMuteForSpeech();
        guard.PauseDuringKioskSpeech();
        // Mute is counted: one Begin and one Pause need two Ends before the kiosk stops speaking.
        guard.EndMuteForSpeech();
        Assert.True(guard.IsKioskSpeaking);
        guard.EndMuteForSpeech();
        Assert.False(guard.IsKioskSpeaking);
        // A prompt keeps listening shut until someone reopens it.
        Assert.True(guard.IgnoreKioskSpeech);
        guard.BeginListening();
        Assert.True(guard.IsListening);

        // An End with no mute open does not push the count below zero, so the following Begin
        // still mutes.
        guard.EndMuteForSpeech();
        guard.BeginMuteForSpeech();
        Assert.True(guard.IsKioskSpeaking);
        guard.ForceClearMute();
        // ForceClearMute also clears IgnoreKioskSpeech, which a plain End left set.
        Assert.False(guard.IgnoreKioskSpeech);
        // While the kiosk speaks only interrupt phrases pass the gate.
        guard.BeginMuteForSpeech();
        // With no last prompt and the kiosk speaking, a name is refused while a repeat request
        // passes.
        Assert.False(AudioFilter.ShouldAcceptRecognizedText("Ana", null, false));
        Assert.True(AudioFilter.ShouldAcceptRecognizedText("say that again", null, false));
        // Cleared again so later tests do not start with the kiosk speaking.
        guard.ForceClearMute();
    }

    /// <summary>
    /// Polls up to 100 times, 20 ms apart (about 2 seconds), then asserts so a timeout fails the
    /// test.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(20);
        Assert.True(condition());
    }
}
