/*
 * Checks how spoken check-in text becomes data: phone digits, guest names, add-ons, screen intents
 * and appointment replies. Each test calls the parsers directly with sample sentences. The one
 * exception is the names-file test, which goes through the shared store and the real file on disk.
 */
using SalonCheckin.AppointmentVisitFlow;
using SalonCheckin.Configuration;
using SalonCheckin.Models;
using SalonCheckin.NameDetection;
using SalonCheckin.Services;
using SalonCheckin.VoiceSanitizer;
using Xunit;

namespace SalonCheckin.Tests;

public class VoiceInputTests
{
    [Theory]
    [InlineData("my phone number is 555-123-4567", "5551234567")]
    [InlineData("five five five one two three four five six seven", "5551234567")]
    [InlineData("five five five o one two three four five six", "5550123456")]
    [InlineData("991234567890", "1234567890")]
    public void SpokenPhoneNumberBecomesTenDigits(string spoken, string digits)
    {
        // The expected value is also checked with IsValid, so every case here must be a valid
        // ten-digit number.
        Assert.Equal(digits, PhoneSanitizer.Sanitize(spoken));
        Assert.True(PhoneSanitizer.IsValid(digits));
    }

    [Fact]
    public void ShortNumbersAndLoneWordsAreNoPhoneNumber()
    {
        // Seven digits are too few, so SanitizeValid returns an empty string instead of a partial
        // number.
        Assert.Equal("", PhoneSanitizer.SanitizeValid("555 1234"));
        // A lone "o" is zero only inside a run of digits.
        Assert.Equal("", PhoneSanitizer.Sanitize("a o b"));
    }

    [Theory]
    [InlineData("my name is maria garcia", "Maria Garcia")]
    [InlineData("Hi, I'm John.", "John")]
    [InlineData("what's your name", "")]
    [InlineData("Hi, it's Ana", "Ana")]
    [InlineData("ana tsoy garcia", "Ana Tsoy Garcia")]
    public void NameIsTakenOutOfASentence(string sentence, string name) =>
        Assert.Equal(name, NameExtractor.Extract(sentence));

    [Fact]
    public void NameSaidTwiceWithItsLeadInIsKeptAndTeachesNothing()
    {
        // A fresh learning store means the three calls share only what the first one could teach.
        var names = new NameExtractorService(new SpeechLearningStoreService());
        Assert.Equal("Ana", names.ExtractName("my name is ana my name is ana"));
        // The next guest's name is no learned lead-in or filler.
        Assert.Equal("Ana Ruiz", names.ExtractName("my name is ana ruiz"));
        // A lead-in counts only as whole words: "soy" inside "tsoy" cuts nothing.
        Assert.Equal("Ana Tsoy Garcia", names.ExtractName("ana tsoy garcia"));
    }

    [Fact]
    public void NamesFileThatCannotBeReadIsNotWrittenOver()
    {
        var store = NameJsonStore.Instance;
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SalonCheckin", "names.json");
        const string typo = "[\"Ana Lopez\", \"Beatriz\",]";
        // The trailing comma makes the file unreadable as a JSON array. The test then shows that
        // adding a name leaves the bad file byte for byte as it was.
        File.WriteAllText(path, typo);

        store.Reload();
        store.TryAdd("Carmen");
        Assert.Equal(typo, File.ReadAllText(path));
    }

    [Fact]
    public void SpokenAddOnMatchesOnNameWordsNotOnSingleLetters()
    {
        var shown = new[] { new UpsellService { Id = "paraffin", Name = "Paraffin Treatment" } };
        // "a" in the sentence is only a single letter, so it must not match the "a" inside
        // "Paraffin".
        Assert.Null(UpsellService.FindBySpokenName("a gel manicure please", shown));
        Assert.Same(shown[0], UpsellService.FindBySpokenName("add paraffin", shown));
    }

    [Theory]
    [InlineData("Go back to phone.", SpeechIntentType.GoBack, null)]
    [InlineData("555 123 4567", SpeechIntentType.Phone, "5551234567")]
    [InlineData("my phone number is 555 123 4567", SpeechIntentType.Phone, "5551234567")]
    [InlineData("by phone", SpeechIntentType.RouteByPhone, null)]
    [InlineData("my name is Ana", SpeechIntentType.Name, "Ana")]
    [InlineData("yes", SpeechIntentType.Confirm, null)]
    [InlineData("Yesenia", SpeechIntentType.Name, "Yesenia")]
    [InlineData("Shirley", SpeechIntentType.Name, "Shirley")]
    [InlineData("no thanks", SpeechIntentType.SkipUpsell, null)]
    [InlineData("I'm good", SpeechIntentType.SkipUpsell, null)]
    [InlineData("my name is Kim Goodwin", SpeechIntentType.Name, "Kim Goodwin")]
    [InlineData("a gel pedicure please", SpeechIntentType.CategoryChoice, "Gel Pedicure")]
    [InlineData("pedicure", SpeechIntentType.CategoryChoice, "Pedicure")]
    [InlineData("I'd like a deluxe pedicure", SpeechIntentType.ServiceChoice, "Deluxe Pedicure")]
    [InlineData("with Linh", SpeechIntentType.TechnicianChoice, "Linh")]
    public void IntentIsParsedFromASentence(string sentence, SpeechIntentType type, string? value)
    {
        // With the Windows fallback turned off, only the parsing is tested, and the using disposes
        // the service.
        using var speech = new SpeechService(new AzureSpeechOptions { FallbackToWindows = false });
        // The lists are offered services, technicians and categories in that order. The data bears
        // this out: "Deluxe Pedicure" gives ServiceChoice, "Linh" gives TechnicianChoice, and "Gel
        // Pedicure" gives CategoryChoice over the shorter "Pedicure".
        var intent = speech.ParseIntent(sentence, ["Classic Manicure", "Deluxe Pedicure"], ["Linh"], ["Pedicure", "Gel Pedicure"]);
        // Comparing a tuple reports the type and the value together when either one is wrong.
        Assert.Equal((type, value), (intent.Type, intent.ExtractedValue));
    }

    [Fact]
    public void SpokenNameMatchesAKnownNameOnlyAboveTheThreshold()
    {
        var known = new[] { "Mary", "Maria", "Marco" };
        // "marry" is close enough to "Mary" to be accepted, even though "Maria" and "Marco" share
        // its first letters.
        var close = NameMatcher.FindBest("marry", known);
        Assert.True(close.Accepted);
        Assert.Equal("Mary", close.Name);

        var far = NameMatcher.FindBest("Xavier", known);
        Assert.False(far.Accepted);
        // A rejected match hands back the spoken text unchanged.
        Assert.Equal("Xavier", far.Name);
    }

    [Theory]
    [InlineData("yes", AppointmentReply.Yes)]
    [InlineData("I have a 3 o'clock appointment", AppointmentReply.Yes)]
    [InlineData("No, I have an appointment", AppointmentReply.Yes)]
    [InlineData("sí", AppointmentReply.Yes)]
    [InlineData("no tengo cita", AppointmentReply.No)]
    [InlineData("That's my appointment", AppointmentReply.Yes)]
    [InlineData("yes, that is my appointment", AppointmentReply.Yes)]
    [InlineData("I have an appointment but I don't remember the time", AppointmentReply.Yes)]
    [InlineData("I don't think I have an appointment", AppointmentReply.No)]
    [InlineData("I don't", AppointmentReply.No)]
    [InlineData("I don't know", AppointmentReply.Unknown)]
    [InlineData("Do you have an appointment today?", AppointmentReply.Unknown)]
    public void AppointmentQuestionIsAnsweredYesOrNo(string reply, AppointmentReply expected)
    {
        Assert.Equal(expected, AppointmentVisitReply.Parse(reply));
        // TryParse succeeds exactly when Parse gives something other than Unknown.
        Assert.Equal(expected != AppointmentReply.Unknown, AppointmentVisitReply.TryParse(reply, out _));
    }
}
