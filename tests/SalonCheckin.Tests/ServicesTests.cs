/*
 * Tests services end to end against the real DatabaseService, SettingsService and
 * CheckInStorageService: ticket numbering per salon day, signed QR check-in codes, the scheduled
 * PC power-off, navigation history, technician ranking and lookup by spoken name. Tests that
 * depend on the date or hour switch the static SalonClock to a fixed Etc zone and restore the
 * local zone in finally, so the change cannot leak into other tests. Data stays in those stores
 * between tests, so the tests read the current highest ticket sequence or use a random phone
 * number instead of assuming an empty database.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.Configuration;
using SalonCheckin.Helpers;
using SalonCheckin.Models;
using SalonCheckin.Models.Settings;
using SalonCheckin.QrScanner;
using SalonCheckin.Services;
using SalonCheckin.Services.PcPower;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.State;
using Xunit;

namespace SalonCheckin.Tests;

public class ServicesTests
{
    /// <summary>
    /// UTC-12 and UTC+14 are 26 hours apart, so the salon day under the second is always a later
    /// one.
    /// </summary>
    [Fact]
    public async Task TicketsFollowEachOtherOnOneSalonDayAndANewDayStartsAtOne()
    {
        // The salon name feeds the ticket code, as FormatPrinted's first argument shows in the
        // next test.
        var settings = new SettingsService();
        settings.UpdateSetting(s => s.SalonName = "Sunny Nails");
        var db = new DatabaseService();
        await db.InitializeAsync();
        var tickets = new TicketService(db, settings, new CheckInStorageService());
        try
        {
            // Etc/GMT+12 is UTC-12, because the Etc zones reverse the sign.
            SalonClock.Use("Etc/GMT+12");
            var first = await tickets.GenerateTicketAsync();
            var second = await tickets.GenerateTicketAsync();
            // The sequence is parsed from the first ticket instead of assumed, since earlier runs
            // may already have numbered tickets on this day.
            var day = SalonClock.Now.ToString("yyMMdd", CultureInfo.InvariantCulture);
            Assert.True(SalonTicketCode.TryParseSequence(first.TicketNumber, day, out var a));
            // If the first sequence is 7, the second ticket prints as SU-{day}-008 and its barcode
            // reads SU{day}0008: three digits with dashes in the printed code, four digits without
            // dashes in the barcode.
            Assert.Equal($"SU-{day}-{a + 1:D3}", second.TicketNumber);
            Assert.Equal($"SU{day}{a + 1:D4}", second.BarcodeValue);
            // The database's maximum for the day equals the second ticket's sequence, so generated
            // tickets are written there.
            Assert.Equal(a + 1, await db.GetMaxTicketSequenceForDayAsync(day));

            // At any moment UTC+14 is a later calendar day than UTC-12, so the numbering restarts
            // at 001.
            SalonClock.Use("Etc/GMT-14");
            var nextDay = await tickets.GenerateTicketAsync();
            Assert.Equal($"SU-{SalonClock.Now.ToString("yyMMdd", CultureInfo.InvariantCulture)}-001", nextDay.TicketNumber);
        }
        finally
        {
            SalonClock.Use(TimeZoneInfo.Local.Id);
        }
    }

    [Fact]
    public async Task TicketNumberingContinuesAfterTheDaysCheckInRecords()
    {
        var settings = new SettingsService();
        settings.UpdateSetting(s => s.SalonName = "Sunny Nails");
        var db = new DatabaseService();
        await db.InitializeAsync();
        var storage = new CheckInStorageService();
        SalonClock.Use("Etc/GMT+12");
        try
        {
            var day = SalonClock.Now.ToString("yyMMdd", CultureInfo.InvariantCulture);
            // The base is the higher of the database maximum and the check-in storage maximum for
            // the day.
            var stored = Math.Max(await db.GetMaxTicketSequenceForDayAsync(day), await storage.GetMaxTicketSequenceForDay(day));
            // A record 40 above that base exists only in check-in storage, so the new ticket must
            // follow it at base + 41 and not follow the database's number.
            await storage.SaveRecord(new CheckInRecord
            {
                TicketNumber = SalonTicketCode.FormatPrinted("Sunny Nails", day, stored + 40),
                Timestamp = SalonClock.Now
            });

            var ticket = await new TicketService(db, settings, storage).GenerateTicketAsync();

            Assert.Equal(SalonTicketCode.FormatPrinted("Sunny Nails", day, stored + 41), ticket.TicketNumber);
        }
        finally
        {
            SalonClock.Use(TimeZoneInfo.Local.Id);
        }
    }

    [Fact]
    public async Task SignedDemoQrFindsOrCreatesTheCustomerAndTamperedOrExpiredCodesAreRefused()
    {
        // The salon id and signing secret reach the scanner, the validator and the demo input
        // through the service provider.
        var options = new QrCheckInOptions { SalonId = "sunny-1", SigningSecret = "sunny-secret" };
        var db = new DatabaseService();
        await db.InitializeAsync();
        var services = new ServiceCollection()
            .AddSingleton(options)
            .AddSingleton<IDatabaseService>(db)
            .AddSingleton<IQRScanService, QRScanService>()
            .AddSingleton<HttpClient>()
            .AddSingleton<ITokenValidationService, TokenValidationService>()
            .BuildServiceProvider();
        var scanner = services.GetRequiredService<IQRScanService>();
        var validator = services.GetRequiredService<ITokenValidationService>();

        var demo = new DemoScannerInput();
        demo.Enable();
        string? captured = null;
        demo.PayloadCaptured += (_, p) => captured = p;
        Assert.True(demo.TryEmit(services));

        var decoded = scanner.Decode(captured!);
        Assert.True(decoded.Success);
        // The first validation creates a customer for the demo phone under the configured salon.
        var created = await validator.ValidateAsync(decoded.Token!);
        Assert.True(created.IsValid, created.Error);
        Assert.Equal(SimplePhoneNameQrDefaults.DemoPhone, created.Customer!.Phone);
        Assert.Equal("sunny-1", created.Customer.SalonId);

        // Validating the same code again finds that customer, with the same Id, instead of
        // creating another.
        var again = await validator.ValidateAsync(scanner.Decode(captured!).Token!);
        Assert.True(again.IsValid);
        Assert.Equal(created.Customer.Id, again.Customer!.Id);

        // Changing the name in the raw payload keeps the old signature, so the signature check
        // fails.
        var tampered = scanner.Decode(captured!.Replace(SimplePhoneNameQrDefaults.DemoName, "Someone Else")).Token!;
        var refused = await validator.ValidateAsync(tampered);
        Assert.False(refused.IsValid);
        Assert.Equal("Invalid QR signature.", refused.Error);

        // Built by hand and correctly signed, but one minute older than TokenMaxAgeMinutes allows,
        // so only the age rule can reject it.
        var old = new CheckInQrToken
        {
            Phone = "5557654321",
            Name = "Old Code",
            ClientId = "c-9",
            Timestamp = DateTimeOffset.UtcNow.AddMinutes(-(options.TokenMaxAgeMinutes + 1)).ToUnixTimeSeconds()
        };
        old.Signature = QRScanService.ComputeHmac(old.PayloadToSign, options.SigningSecret);
        var expired = await validator.ValidateAsync(old);
        Assert.False(expired.IsValid);
        Assert.Contains("expired", expired.Error);
        // No customer was created for the expired code's phone.
        Assert.Null(await db.GetCustomerByPhoneAsync("5557654321"));
    }

    /// <summary>The keyboard-wedge scan (AppStateViewModel.OnScannerKeyDown) and the camera both submit here.</summary>
    [Fact]
    public void ScannedPayloadReachesTheQrServiceOnce()
    {
        var qr = new QRScanService();
        var captured = new List<string>();
        qr.QrPayloadCaptured += (_, p) => captured.Add(p);

        // Surrounding spaces and CR/LF are trimmed, and a blank payload raises no event, so only
        // one entry is captured.
        qr.SubmitRawPayload(" {\"phone\":\"5551112222\"}\r\n");
        qr.SubmitRawPayload("  ");

        Assert.Equal(["{\"phone\":\"5551112222\"}"], captured);
    }

    [Fact]
    public async Task QrRulesRefuseWhatCannotBeACheckInCode()
    {
        var scanner = new QRScanService();
        // Empty text and text that is not JSON both fail to decode.
        Assert.False(scanner.Decode("").Success);
        Assert.False(scanner.Decode("MB-not-json").Success);

        var options = new QrCheckInOptions();
        var db = new DatabaseService();
        await db.InitializeAsync();
        // Signs with whatever secret options holds at the moment of the call.
        CheckInQrToken Signed(string phone, string clientId, long ts)
        {
            var t = new CheckInQrToken { Phone = phone, Name = "Ana", ClientId = clientId, Timestamp = ts };
            t.Signature = QRScanService.ComputeHmac(t.PayloadToSign, options.SigningSecret);
            return t;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A configuration without a signing secret leaves it blank: no signed code passes.
        Assert.Equal("Invalid QR signature.",
            (await SimplePhoneNameQrValidator.ValidateAsync(Signed("5551112222", "c-1", now), db, options)).Error);
        // With the secret set, each failure below comes from the rule named in its message.
        options.SigningSecret = "sunny-secret";
        // A five-digit phone fails the phone rule.
        Assert.Equal("Invalid phone in QR token.",
            (await SimplePhoneNameQrValidator.ValidateAsync(Signed("55512", "c-1", now), db, options)).Error);
        Assert.Equal("Invalid client id in QR token.",
            (await SimplePhoneNameQrValidator.ValidateAsync(Signed("5551112222", " ", now), db, options)).Error);
        // A timestamp 600 seconds ahead counts as being in the future.
        Assert.Equal("Token timestamp is in the future.",
            (await SimplePhoneNameQrValidator.ValidateAsync(Signed("5551112222", "c-1", now + 600), db, options)).Error);

        // The signature is hex of HMAC-SHA256, compared without regard to case.
        var upper = Signed("5551112222", "c-1", now);
        upper.Signature = upper.Signature.ToUpperInvariant();
        Assert.True((await SimplePhoneNameQrValidator.ValidateAsync(upper, db, options)).IsValid);
        // 64 hex characters are the 32 bytes of an HMAC-SHA256.
        Assert.Equal(64, upper.Signature.Length);
    }

    [Fact]
    public async Task ServerAcceptingAnOldSignedCodeWithoutANameKeepsTheStoredName()
    {
        var db = new DatabaseService();
        await db.InitializeAsync();
        // A random seven-digit tail makes it unlikely that earlier runs against the persistent
        // database already hold this phone.
        var phone = "555" + Random.Shared.Next(1000000, 9999999);
        var maria = await db.CreateCustomerAsync("Maria Lopez", phone);
        // The validation server accepts the code and returns the stored customer's id, with no
        // name in its reply.
        using var server = new Cloud.LocalCloudServer((_, _, _) => (200, $$"""{"isValid":true,"customerId":{{maria.Id}}}"""));
        var options = new QrCheckInOptions { SalonId = "sunny-1", SigningSecret = "sunny-secret", ValidationEndpoint = server.BaseUrl };
        var token = new CheckInQrToken { CustomerId = maria.Id, SalonId = "sunny-1", TimestampUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        token.Signature = QRScanService.ComputeHmac(token.PayloadToSign, options.SigningSecret);

        // Setting ValidationEndpoint sends the check to the server; the stored name has to
        // survive, both in the result and in the database.
        var result = await new TokenValidationService(options, db, new HttpClient()).ValidateAsync(token);

        Assert.True(result.IsValid, result.Error);
        Assert.Equal("Maria Lopez", result.Customer!.Name);
        Assert.Equal("Maria Lopez", (await db.GetCustomerByIdAsync(maria.Id))!.Name);
    }

    [Fact]
    public void PcPowerScheduleFromSettingsGivesPowerOffWarningAndSkipTonight()
    {
        var now = SalonClock.Now;
        // Power-off falls three minutes after the current salon minute, with a 5-minute warning
        // window.
        var offAt = now.Date.AddHours(now.Hour).AddMinutes(now.Minute + 3);
        var settings = new SettingsService();
        settings.UpdateSetting(s => s.PcPower = new PcPowerSettings
        {
            ScheduledShutdownEnabled = true,
            ScheduledShutdownTime = PcPowerOptionsFormat(offAt),
            WarningMinutes = 5,
            PostponeMinutes = 15
        });
        var power = new PcPowerService(settings);

        // Ten minutes before power-off is outside the warning window; four minutes before is
        // inside it.
        power.Tick(offAt.AddMinutes(-10));
        Assert.False(power.IsWarningVisible);
        power.Tick(offAt.AddMinutes(-4));
        Assert.True(power.IsWarningVisible);
        Assert.Contains("sleep at " + PcPowerOptions.FormatAmPm(offAt.TimeOfDay), power.WarningBody);

        // Skipping tonight hides the warning and keeps it hidden at the same time today, but it
        // returns at that time on the next day.
        power.SkipTonight();
        Assert.False(power.IsWarningVisible);
        power.Tick(offAt.AddMinutes(-4));
        Assert.False(power.IsWarningVisible);
        power.Tick(offAt.AddDays(1).AddMinutes(-4));
        Assert.True(power.IsWarningVisible);
    }

    [Fact]
    public void PcPowerRules()
    {
        // Builds options from settings alone, without creating a service.
        static PcPowerOptions From(PcPowerSettings p) =>
            PcPowerService.FromSettings(new KioskSettings { PcPower = p });

        // The shutdown time accepts 12-hour with AM/PM, 24-hour, and a bare hour.
        Assert.Equal(new TimeSpan(21, 30, 0), From(new PcPowerSettings { ScheduledShutdownTime = "9:30 PM" }).ShutdownTime);
        Assert.Equal(new TimeSpan(22, 15, 0), From(new PcPowerSettings { ScheduledShutdownTime = "22:15" }).ShutdownTime);
        Assert.Equal(new TimeSpan(9, 0, 0), From(new PcPowerSettings { ScheduledShutdownTime = "9" }).ShutdownTime);
        // An unreadable time falls back to 9 PM, a zero warning length to 5 minutes, and Shutdown
        // mode is not sleep.
        var fallback = From(new PcPowerSettings { ScheduledShutdownTime = "late", WarningMinutes = 0, PowerOffMode = "Shutdown" });
        Assert.Equal(new TimeSpan(21, 0, 0), fallback.ShutdownTime);
        Assert.Equal(5, fallback.WarningMinutes);
        Assert.False(fallback.IsSleep);

        // Off by default: nothing is scheduled and no warning shows.
        var settings = new SettingsService();
        settings.UpdateSetting(s => s.PcPower = new PcPowerSettings());
        var off = new PcPowerService(settings);
        // One minute before the 9 PM fallback nothing shows, because scheduling is off.
        off.Tick(SalonClock.Now.Date.AddHours(21).AddMinutes(-1));
        Assert.False(off.IsWarningVisible);

        // Postponing moves the power-off and hides the warning until shortly before the new time.
        var now = SalonClock.Now;
        var offAt = now.Date.AddHours(now.Hour).AddMinutes(now.Minute + 3);
        settings.UpdateSetting(s => s.PcPower = new PcPowerSettings
        {
            ScheduledShutdownEnabled = true,
            ScheduledShutdownTime = PcPowerOptionsFormat(offAt),
            PowerOffMode = "Shutdown"
        });
        var power = new PcPowerService(settings);
        // One minute before power-off in Shutdown mode the warning is visible and says shut down.
        power.Tick(offAt.AddMinutes(-1));
        Assert.Contains("shut down", power.WarningBody);
        power.Postpone();
        power.Tick(offAt.AddMinutes(-1));
        Assert.False(power.IsWarningVisible);
        // Postponing moves power-off 15 minutes later, so 12 minutes after the old time is 3
        // minutes before the new one and inside the warning window again.
        power.Tick(offAt.AddMinutes(12));
        Assert.True(power.IsWarningVisible);
        Assert.Contains(PcPowerOptions.FormatAmPm(offAt.AddMinutes(15).TimeOfDay), power.WarningBody);
    }

    private static string PcPowerOptionsFormat(DateTime at) => at.ToString("HH:mm", CultureInfo.InvariantCulture);

    [Fact]
    public void NavigationGoesBackThroughRecordedHistory()
    {
        var nav = new NavigationService();
        var seen = new List<AppState>();
        nav.Navigated += (_, s) => seen.Add(s);

        nav.NavigateTo(AppState.RouteChoice);
        nav.NavigateTo(AppState.InputPhone);
        // With recordHistory false, the state being left (InputPhone) is not pushed, so the back
        // stack becomes Idle, RouteChoice, CustomerLookup and going back never returns to
        // InputPhone.
        nav.NavigateTo(AppState.CustomerLookup, recordHistory: false);
        nav.NavigateTo(AppState.ServiceSelection);

        nav.GoBack();
        Assert.Equal(AppState.CustomerLookup, nav.CurrentState);
        nav.GoBack();
        Assert.Equal(AppState.RouteChoice, nav.CurrentState);
        nav.GoBack();
        Assert.Equal(AppState.Idle, nav.CurrentState);
        Assert.False(nav.CanGoBack);
        // GoBack on an empty history leaves the state unchanged.
        nav.GoBack();
        Assert.Equal(AppState.Idle, nav.CurrentState);

        nav.NavigateTo(AppState.InputName);
        // Going to the welcome page clears history and raises Navigated for Greeting.
        nav.NavigateToWelcomePage();
        Assert.Equal(AppState.Greeting, nav.CurrentState);
        Assert.False(nav.CanGoBack);
        Assert.Equal(AppState.Greeting, seen[^1]);
    }

    /// <summary>
    /// Uses a salon zone in which it is now between noon and one o'clock, so both technicians are
    /// on shift whatever the time of the test run.
    /// </summary>
    [Fact]
    public async Task TechnicianWithFewerTurnsIsRecommendedAndWaitsComeFromTodaysQueue()
    {
        // Picks the offset that makes the salon hour 12: at 15:00 UTC the offset is -3, giving
        // Etc/GMT+3, which is UTC-3, where it is noon.
        var offset = 12 - DateTime.UtcNow.Hour;
        SalonClock.Use(offset >= 0 ? $"Etc/GMT-{offset}" : $"Etc/GMT+{-offset}");
        try
        {
            var settings = new SettingsService();
            settings.UpdateSetting(s =>
            {
                // Hours covering nearly the whole day keep the salon open at noon.
                s.SalonHours = "12:00 AM - 11:59 PM";
                s.TurnEngine = new TurnEngineSettings();
                s.Technicians = new List<TechnicianDefinition>
                {
                    new() { Id = "t-anna", Name = "Anna", Active = true },
                    // This id hashes to int.MinValue.
                    new() { Id = "aczhhmsm", Name = "Ben", Active = true }
                };
            });
            var storage = new CheckInStorageService();
            var now = SalonClock.Now;
            // Two 30-minute tickets from 10 and 5 minutes ago give the first technician a queue;
            // the second has none.
            foreach (var (n, minutesAgo) in new[] { (1, 10), (2, 5) })
                await storage.SaveRecord(new CheckInRecord
                {
                    TicketNumber = $"T{n}",
                    Timestamp = now.AddMinutes(-minutesAgo),
                    SelectedTechnician = "Anna",
                    TotalDuration = 30,
                    TotalPrice = 40
                });

            var db = new DatabaseService();
            await db.InitializeAsync();
            var api = new SalonCheckinPosApiClient(new HttpClient(), new SalonCheckinPosApiOptions());
            var technicians = new TechnicianService(settings, db, new LocalTurnEngine(settings, storage), api, storage);

            var list = await technicians.GetAvailableTechniciansAsync();
            // The technician with no tickets leads with a wait of 0; the other's wait of 49 to 50
            // minutes matches 60 minutes of work less the 10 minutes since the first ticket began.
            Assert.Equal(new[] { "Ben", "Anna" }, list.Select(t => t.Name));
            Assert.Equal(0, list[0].EstimatedWaitMinutes);
            Assert.InRange(list[1].EstimatedWaitMinutes, 49, 50);

            // The recommendation goes to the technician with fewer turns.
            var pick = await technicians.RecommendForServiceAsync(new ServiceItem { Name = "Gel Manicure" }, list);
            Assert.Equal("Ben", pick!.Name);

            // The preferred technician leads the list even with the longer wait.
            var preferred = await technicians.GetAvailableTechniciansAsync(list[1].Id);
            Assert.Equal("Anna", preferred[0].Name);
        }
        finally
        {
            SalonClock.Use(TimeZoneInfo.Local.Id);
        }
    }

    [Fact]
    public async Task TechnicianIsFoundBySpokenNameThatHoldsAShorterOne()
    {
        var settings = new SettingsService();
        settings.UpdateSetting(s => s.Technicians = new List<TechnicianDefinition>
        {
            new() { Id = "t-kim", Name = "Kim", Active = true },
            new() { Id = "t-kimberly", Name = "Kimberly", Active = true }
        });
        var storage = new CheckInStorageService();
        var db = new DatabaseService();
        var api = new SalonCheckinPosApiClient(new HttpClient(), new SalonCheckinPosApiOptions());
        var technicians = new TechnicianService(settings, db, new LocalTurnEngine(settings, storage), api, storage);

        // A phrase holding the longer name resolves to it rather than to the shorter name it
        // contains, while a phrase with only the shorter name resolves to that one.
        Assert.Equal("Kimberly", (await technicians.FindBySpokenNameAsync("Kimberly"))?.Name);
        Assert.Equal("Kimberly", (await technicians.FindBySpokenNameAsync("with Kimberly please"))?.Name);
        Assert.Equal("Kim", (await technicians.FindBySpokenNameAsync("with Kim please"))?.Name);
        // Bare hours, as in "9-7", are hours of the day, not days.
        Assert.Equal((TimeSpan.FromHours(9), TimeSpan.FromHours(19)), TechnicianWorkSchedule.ParseSalonHours("Mon–Sat 9-7"));
    }

    [Fact]
    public async Task ServiceIsFoundBySpokenName()
    {
        var settings = new SettingsService();
        settings.UpdateSetting(s =>
        {
            s.Categories = new List<CategoryDefinition> { new() { Id = "mani", Name = "Manicure" }, new() { Id = "pedi", Name = "Pedicure" } };
            s.Services = new List<ServiceDefinition>
            {
                new() { Id = "s1", Name = "Classic Manicure", CategoryId = "mani", Price = 20, DurationMinutes = 30 },
                new() { Id = "s2", Name = "Gel Manicure", CategoryId = "mani", Price = 35, DurationMinutes = 45 },
                // This id hashes to int.MinValue.
                new() { Id = "aczhhmsm", Name = "Deluxe Pedicure", CategoryId = "pedi", Price = 50, DurationMinutes = 60 }
            };
        });
        var catalog = new ServiceCatalogService(settings);

        // Case and surrounding spaces are ignored.
        Assert.Equal("Gel Manicure", (await catalog.FindBySpokenNameAsync("  gel manicure "))?.Name);
        // A phrase that names only the category word finds the single service in that category.
        Assert.Equal("Deluxe Pedicure", (await catalog.FindBySpokenNameAsync("I'd like a pedicure please"))?.Name);
        // Blank text and a request that matches no service both return null.
        Assert.Null(await catalog.FindBySpokenNameAsync("   "));
        Assert.Null(await catalog.FindBySpokenNameAsync("a haircut"));
    }
}
