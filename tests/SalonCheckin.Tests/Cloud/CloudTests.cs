/*
 * Runs the cloud-facing services against a real HTTP listener on the loopback address. Each test
 * builds a LocalCloudServer whose handler maps method, path and body to a status and JSON reply,
 * and points the client options at its BaseUrl. It then checks what the service wrote to settings,
 * to the subscription access state or to the recorded Requests. The subscription tests share one
 * cache file through SubscriptionStateStore, so each syncs a fresh salon id from NewSalon and no
 * earlier test's cached profile can grant access. LanClientHost and DeskLanClient are reached
 * through Instance and shared across tests, so the host tests stop it in finally and the desk
 * tests clear the client's up/down windows by reflection before each use.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using SalonCheckin.Configuration;
using SalonCheckin.Models.Settings;
using SalonCheckin.SalonCheckinApi;
using SalonCheckin.Services;
using SalonCheckin.Services.Onboarding;
using SalonCheckin.Services.Subscription;
using Xunit;

namespace SalonCheckin.Tests.Cloud;

/// <summary>
/// Checks that a profile pull maps the served JSON into KioskSettings and refuses a profile naming
/// a different salon.
/// </summary>
public class CatalogPullTests
{
    /// <summary>
    /// One of each catalog item, linked by id, so the pull has to resolve categoryId and serviceId;
    /// the salonId matches the one Build configures, and ProfileOfAnotherSalonIsDropped swaps it by
    /// plain text replacement.
    /// </summary>
    private const string Profile = """
        {"salonId":"SUNNY01","salonName":"Sunny Nails","salonPhone":"5552223344",
         "categories":[{"id":"hand-care","name":"Manicure","sortOrder":1,"active":true}],
         "services":[{"id":"svc-gel","name":"Gel Manicure","price":35,"durationMinutes":45,"categoryId":"hand-care","active":true}],
         "upsells":[{"id":"up-art","name":"Nail Art","price":10,"extraMinutes":10,"serviceId":"svc-gel","active":true}],
         "technicians":[{"id":"t-ana","name":"Ana","active":true}]}
        """;

    /// <summary>
    /// The settings and the API options carry the same salon id; the onboarding store shares the
    /// settings, and the settings are returned so a test can read what the pull wrote.
    /// </summary>
    private static (CloudCatalogPullService Pull, MemorySettingsService Settings) Build(string baseUrl)
    {
        var settings = new MemorySettingsService(new KioskSettings { SalonId = "SUNNY01", Technicians = new() });
        var options = new SalonCheckinPosApiOptions { BaseUrl = baseUrl, SalonId = "SUNNY01" };
        var api = new SalonCheckinPosApiClient(new HttpClient(), options);
        return (new CloudCatalogPullService(api, settings, new FirstRunOnboardingStore(settings)), settings);
    }

    [Fact]
    public async Task PullWritesTheServedCatalogIntoTheSettings()
    {
        // Only the configured salon's profile path answers 200 and any other path gets 404, so a
        // pull that asked the wrong path would fail the first assertion.
        using var cloud = new LocalCloudServer((_, path, _) =>
            path == "/api/saloncheckin/SUNNY01/profile" ? (200, Profile) : (404, "{}"));
        var (pull, settings) = Build(cloud.BaseUrl);

        Assert.True(await pull.PullAsync());

        var s = settings.Current;
        Assert.Equal("Sunny Nails", s.SalonName);
        Assert.Contains(s.Categories, c => c.Id == "hand-care" && c.Name == "Manicure" && c.Active);
        var gel = Assert.Single(s.Services);
        Assert.Equal(("svc-gel", 35m, 45, "hand-care"), (gel.Id, gel.Price, gel.DurationMinutes, gel.CategoryId));
        // The upsell names its service through its own serviceId, and the test expects the pull to
        // record that link on the service as RecommendedUpsells.
        Assert.Equal(new[] { "up-art" }, gel.RecommendedUpsells);
        Assert.Equal("Nail Art", Assert.Single(s.Upsells).Name);
        Assert.Equal("Ana", Assert.Single(s.Technicians).Name);
    }

    [Fact]
    public async Task ProfileOfAnotherSalonIsDropped()
    {
        // Every path answers with the profile, but its salonId now reads OTHER99, so only the
        // salon id check can reject it.
        using var cloud = new LocalCloudServer((_, _, _) => (200, Profile.Replace("SUNNY01", "OTHER99")));
        var (pull, settings) = Build(cloud.BaseUrl);

        Assert.False(await pull.PullAsync());
        // Build never sets a salon name, so this is the KioskSettings default, which shows that
        // nothing from the refused reply was written.
        Assert.Equal("Harbor Beauty Studio", settings.Current.SalonName);
        Assert.Empty(settings.Current.Services);
    }

    [Fact]
    public async Task DuplicateLocalTechnicianIdsDoNotAbortThePull()
    {
        using var cloud = new LocalCloudServer((_, _, _) => (200, Profile));
        var (pull, settings) = Build(cloud.BaseUrl);
        // Two local technicians whose ids differ only in case, and both match the served t-ana;
        // the pull must not throw on the clash.
        settings.Current.Technicians.Add(new TechnicianDefinition { Id = "t-ana", Name = "Ana", PhotoPath = "a.png" });
        settings.Current.Technicians.Add(new TechnicianDefinition { Id = "T-ANA", Name = "Ana B", PhotoPath = "b.png" });

        Assert.True(await pull.PullAsync());
        // One technician is left, and it keeps the first local entry's PhotoPath, a field the
        // served profile does not carry.
        Assert.Equal("a.png", Assert.Single(settings.Current.Technicians).PhotoPath);
    }
}

/// <summary>One class: the subscription cache is one file shared by these tests.</summary>
public class SubscriptionSyncTests
{
    /// <summary>
    /// Round-trip ("O") UTC timestamps 20 days ahead and 20 days behind, computed on each read so
    /// that a period end is always relative to the moment of the test.
    /// </summary>
    private static string Future => DateTime.UtcNow.AddDays(20).ToString("O");
    private static string Past => DateTime.UtcNow.AddDays(-20).ToString("O");

    /// <summary>
    /// The store is returned so a test can age the cached sync time, and timeoutSeconds becomes
    /// RequestTimeoutSeconds for the hung-server test.
    /// </summary>
    private static (CheckinSubscriptionCoordinator Coordinator, WorkspaceSubscriptionAccess Access, SubscriptionStateStore Store)
        Build(string baseUrl, int timeoutSeconds = 15)
    {
        var options = new SalonCheckinPosApiOptions { BaseUrl = baseUrl, RequestTimeoutSeconds = timeoutSeconds };
        var access = new WorkspaceSubscriptionAccess();
        var store = new SubscriptionStateStore();
        var coordinator = new CheckinSubscriptionCoordinator(
            new SubscriptionApiClient(new HttpClient(), options),
            store,
            access,
            new BillingPortalLauncher(new CloudSessionStore()));
        return (coordinator, access, store);
    }

    /// <summary>
    /// Takes the first 8 hex digits of a new GUID, so a profile that another test cached for its
    /// own salon never matches the salon being synced.
    /// </summary>
    private static string NewSalon() => "SALON-" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task ActivePaidProfileGivesFullAccess()
    {
        var salon = NewSalon();
        // Only this salon's subscription path answers, with the profile wrapped in a data object
        // and a matching storeId; with $$$ the raw string interpolates through triple braces, so
        // the JSON's own braces stay literal.
        using var cloud = new LocalCloudServer((_, path, _) =>
            path.StartsWith($"/api/saloncheckin/{salon}/subscription")
                ? (200, $$$"""{"data":{"plan":"growth","status":"active","currentPeriodEndUtc":"{{{Future}}}","storeId":"{{{salon}}}"}}""")
                : (404, "{}"));
        var (coordinator, access, _) = Build(cloud.BaseUrl);

        await coordinator.SyncAsync(salon);

        Assert.Equal(FeatureAccessMode.Full, access.Checkin);
        Assert.Equal("growth", coordinator.CurrentProfile.Plan);
        // The test expects the growth plan to allow 3 devices.
        Assert.Equal(3, SubscriptionAccessEvaluator.GetDeviceLimit(coordinator.CurrentProfile));
    }

    [Fact]
    public async Task ExpiredUnpaidProfileIsNotFull()
    {
        var salon = NewSalon();
        using var cloud = new LocalCloudServer((_, _, _) =>
            (200, $$"""{"plan":"starter","status":"canceled","currentPeriodEndUtc":"{{Past}}"}"""));
        var (coordinator, access, _) = Build(cloud.BaseUrl);

        await coordinator.SyncAsync(salon);

        Assert.Equal(FeatureAccessMode.ReadOnly, access.Checkin);
        Assert.False(access.AllowsCheckinMutation);
    }

    [Fact]
    public async Task FailedSyncWithoutCacheStaysDenied()
    {
        // A server error on the very first sync of a fresh salon leaves nothing cached to fall
        // back on.
        using var cloud = new LocalCloudServer((_, _, _) => (500, """{"error":"down"}"""));
        var (coordinator, access, _) = Build(cloud.BaseUrl);

        await coordinator.SyncAsync(NewSalon());

        Assert.Equal(FeatureAccessMode.Denied, access.Checkin);
        Assert.Null(access.Profile);
    }

    [Fact]
    public async Task CacheCarriesAFailedSyncOnlyForTheSameSalonWhileFresh()
    {
        var salon = NewSalon();
        // The handler lambda captures this variable, so setting it false after the first sync
        // makes later requests fail without restarting the server.
        var up = true;
        using var cloud = new LocalCloudServer((_, _, _) => up
            ? (200, $$"""{"plan":"pro","status":"active","currentPeriodEndUtc":"{{Future}}"}""")
            : (503, "{}"));
        var (coordinator, access, store) = Build(cloud.BaseUrl);
        await coordinator.SyncAsync(salon);
        up = false;

        // Same salon with the server down: the profile cached by the successful sync keeps access
        // Full.
        await coordinator.SyncAsync(salon);
        Assert.Equal(FeatureAccessMode.Full, access.Checkin);

        // A different salon cannot borrow that cached profile, so its failed sync is Denied.
        await coordinator.SyncAsync(NewSalon());
        Assert.Equal(FeatureAccessMode.Denied, access.Checkin);

        var stale = store.Load();
        // Backdating LastSyncUtc to one day beyond OfflineGraceDays makes the cache too old, so
        // the next failed sync for the original salon denies access.
        stale.LastSyncUtc = DateTime.UtcNow.AddDays(-(SubscriptionSyncPolicy.OfflineGraceDays + 1));
        store.Save(stale);
        await coordinator.SyncAsync(salon);
        Assert.Equal(FeatureAccessMode.Denied, access.Checkin);
    }

    [Fact]
    public async Task ReplyForAnotherStoreOrUnreadableReplyIsNotApplied()
    {
        // Active and within its period, but the storeId names another store, so the reply must be
        // dropped.
        var reply = $$"""{"status":"active","currentPeriodEndUtc":"{{Future}}","storeId":"SOMEONE-ELSE"}""";
        using var cloud = new LocalCloudServer((_, _, _) => (200, reply));
        var (coordinator, access, _) = Build(cloud.BaseUrl);

        await coordinator.SyncAsync(NewSalon());
        Assert.Equal(FeatureAccessMode.Denied, access.Checkin);

        // The handler reads reply only when a request arrives, so reassigning it changes the next
        // answer.
        reply = "not json";
        await coordinator.SyncAsync(NewSalon());
        Assert.Equal(FeatureAccessMode.Denied, access.Checkin);
    }

    [Fact]
    public async Task OfSeveralSubscriptionsTheOneGrantingMostAccessIsUsed()
    {
        var salon = NewSalon();
        // A top-level array with an expired starter entry first and an active pro entry second;
        // the coordinator has to choose the entry that grants access.
        using var cloud = new LocalCloudServer((_, _, _) => (200, $$"""
            [{"plan":"starter","status":"expired"},
             {"plan":"pro","status":"active","currentPeriodEndUtc":"{{Future}}"}]
            """));
        var (coordinator, access, _) = Build(cloud.BaseUrl);

        await coordinator.SyncAsync(salon);

        Assert.Equal(FeatureAccessMode.Full, access.Checkin);
        Assert.Equal("pro", coordinator.CurrentProfile.Plan);
        // Text is unwrapped one level, as the element is: a "payload" field inside is not a wrapper.
        Assert.Equal(100, SubscriptionPayloadMapper.ScorePayloadAccess(
            $$"""{"data":{"status":"active","currentPeriodEndUtc":"{{Future}}","payload":{"status":"expired"} } }"""));
    }

    [Fact]
    public async Task HungServerEndsWithinTheConfiguredTimeoutAndStaysDenied()
    {
        // The handler waits 30 seconds before answering, far longer than the 5-second timeout
        // given to Build.
        using var cloud = new LocalCloudServer(async (_, _, _) =>
        {
            await Task.Delay(TimeSpan.FromSeconds(30));
            return (200, "{}");
        });
        var (coordinator, access, _) = Build(cloud.BaseUrl, timeoutSeconds: 5);

        var clock = Stopwatch.StartNew();
        await coordinator.SyncAsync(NewSalon());

        // The 4 to 20 second range shows the call ended on the timeout and not on the 30-second
        // reply, with slack for a slow machine.
        Assert.InRange(clock.Elapsed.TotalSeconds, 4, 20);
        Assert.Equal(FeatureAccessMode.Denied, access.Checkin);
    }

    [Fact]
    public async Task BlankSalonOrNoCloudCallsNothingAndDenies()
    {
        using var cloud = new LocalCloudServer((_, _, _) => (200, """{"status":"active"}"""));
        var (coordinator, access, _) = Build(cloud.BaseUrl);
        // A whitespace-only salon id is rejected before any request is made, as the empty Requests
        // list confirms.
        await coordinator.SyncAsync("  ");
        Assert.Empty(cloud.Requests);
        Assert.Equal(FeatureAccessMode.Denied, access.Checkin);

        // With an empty BaseUrl there is no cloud to ask, and access stays Denied.
        var (offline, offlineAccess, _) = Build(baseUrl: "");
        await offline.SyncAsync(NewSalon());
        Assert.Equal(FeatureAccessMode.Denied, offlineAccess.Checkin);
    }
}

/// <summary>
/// Checks that the MSSTORE id and its credentials unlock nothing: it is not a tester store, no
/// credentials match, and no OTP request is handled.
/// </summary>
public class StoreTesterAccountTests
{
    [Fact]
    public void TheStoreTesterIdUnlocksNothing()
    {
        Assert.False(StoreTesterAccounts.IsTesterStore("MSSTORE"));
        Assert.False(StoreTesterAccounts.Matches("MSSTORE", "tester", "5550000000", "2468"));
        // TryHandleOtpRequest returns false and leaves ok false, so the request is not treated as
        // handled.
        Assert.False(StoreTesterAccounts.TryHandleOtpRequest("MSSTORE", "tester", "5550000000", "2468", out var ok, out _));
        Assert.False(ok);
    }
}

public class SubscriptionAccessRuleTests
{
    [Fact]
    public void AccessFollowsStatusAndDates()
    {
        var now = DateTime.UtcNow;
        // Starts from a default profile, applies one change, and returns the evaluated check-in
        // access mode.
        FeatureAccessMode Mode(Action<CheckinSubscriptionProfile> set)
        {
            var p = new CheckinSubscriptionProfile();
            set(p);
            return SubscriptionAccessEvaluator.GetCheckinAccessMode(p);
        }

        // A null or empty profile is Denied; trialing and grace give Full only while their end
        // date lies ahead and ReadOnly after it; past_due, a paused profile and an active status
        // with no period end are all ReadOnly.
        Assert.Equal(FeatureAccessMode.Denied, SubscriptionAccessEvaluator.GetCheckinAccessMode(null));
        Assert.Equal(FeatureAccessMode.Denied, Mode(_ => { }));
        Assert.Equal(FeatureAccessMode.Full, Mode(p => { p.Status = "trialing"; p.TrialEndsAtUtc = now.AddDays(3); }));
        Assert.Equal(FeatureAccessMode.ReadOnly, Mode(p => { p.Status = "trialing"; p.TrialEndsAtUtc = now.AddDays(-1); }));
        Assert.Equal(FeatureAccessMode.Full, Mode(p => { p.Status = "grace"; p.GraceEndsAtUtc = now.AddDays(2); }));
        Assert.Equal(FeatureAccessMode.ReadOnly, Mode(p => { p.Status = "grace"; p.GraceEndsAtUtc = now.AddDays(-2); }));
        Assert.Equal(FeatureAccessMode.ReadOnly, Mode(p => { p.Status = "past_due"; }));
        Assert.Equal(FeatureAccessMode.ReadOnly, Mode(p => { p.Status = "active"; p.CurrentPeriodEndUtc = now.AddDays(5); p.IsPaused = true; }));
        Assert.Equal(FeatureAccessMode.ReadOnly, Mode(p => { p.Status = "active"; }));
    }

    [Fact]
    public void StatusSpellingsAreNormalized()
    {
        // Normalizing trims, lowercases and drops the underscore, maps the trial and unpaid
        // spellings to trialing and expired, and turns null into an empty string.
        Assert.Equal("pastdue", SubscriptionAccessRules.NormalizeStatus(" Past_Due "));
        Assert.Equal("trialing", SubscriptionAccessRules.NormalizeStatus("trial"));
        Assert.Equal("expired", SubscriptionAccessRules.NormalizeStatus("unpaid"));
        Assert.Equal(string.Empty, SubscriptionAccessRules.NormalizeStatus(null));
    }

    [Fact]
    public void BillingPagesCarryTheTokenOnlyWhenSignedIn()
    {
        // A base with no path gets the page path appended, while an address that already has a
        // path is returned unchanged.
        var page = PosWebBridgeLaunchUrls.SubscribePageUrl("https://billing.example", "/client-checkin.html#pricing-section");
        Assert.Equal("https://billing.example/client-checkin.html#pricing-section", page);
        Assert.Equal("https://portal.example/p/abc", PosWebBridgeLaunchUrls.SubscribePageUrl("https://portal.example/p/abc", "/x"));

        // The token goes in as an escaped authToken query parameter placed ahead of the fragment,
        // so the space becomes %20; a blank token gives no bridged URL.
        Assert.True(PosWebBridgeLaunchUrls.TryBuildBridgedUrl(page, "tok en", out var bridged));
        Assert.Equal("https://billing.example/client-checkin.html?authToken=tok%20en#pricing-section", bridged);
        Assert.False(PosWebBridgeLaunchUrls.TryBuildBridgedUrl(page, " ", out _));
    }
}

public class CloudRegistrationTests
{
    /// <summary>
    /// Each call builds a new HttpClient with a 30-second timeout over the given base address.
    /// </summary>
    private static CloudRegistrationApiClient Client(string baseUrl) =>
        new(new HttpClient { Timeout = TimeSpan.FromSeconds(30) }, new SalonCheckinPosApiOptions { BaseUrl = baseUrl });

    [Fact]
    public async Task ActivationCodeRequestAndLoginReadTheServersAnswers()
    {
        // Routes by path; the login returns a token only when the sent JSON body holds passcode
        // 1357, and any other passcode gets 401.
        using var cloud = new LocalCloudServer((method, path, body) => path switch
        {
            "/api/saloncheckin/SUNNY01/activation/otp" => (200, """{"challengeId":"ch-42"}"""),
            "/api/saloncheckin/SUNNY01/login" when body.Contains("\"passcode\":\"1357\"") => (200, """{"accessToken":"tok-1"}"""),
            "/api/saloncheckin/SUNNY01/login" => (401, """{"error":"bad credentials"}"""),
            "/api/saloncheckin/SUNNY01/owner" => (201, "{}"),
            _ => (404, "{}")
        });
        var api = Client(cloud.BaseUrl);

        // Returns ok, the HTTP status and the raw body; the challenge id is then read out of that
        // body.
        var (ok, status, otpBody) = await api.RequestActivationOtpAsync("SUNNY01", "dev-1", "5552223344");
        Assert.True(ok);
        Assert.Equal(200, status);
        Assert.Equal("ch-42", CloudRegistrationApiClient.ReadJsonString(otpBody, "challengeId"));
        // The first recorded request is the OTP request, and its JSON body has to carry the device
        // id and phone that were passed in.
        var sent = JsonDocument.Parse(cloud.Requests[0].Body).RootElement;
        Assert.Equal("dev-1", sent.GetProperty("deviceId").GetString());
        Assert.Equal("5552223344", sent.GetProperty("phone").GetString());

        var login = await api.LoginAsync("SUNNY01", "owner", "1357");
        // ReadJsonString takes several candidate field names; this reply holds only accessToken,
        // and it is still found.
        Assert.Equal("tok-1", CloudRegistrationApiClient.ReadJsonString(login, "token", "accessToken", "verificationToken"));
        // A refused login (401) gives null instead of a body.
        Assert.Null(await api.LoginAsync("SUNNY01", "owner", "0000"));

        // The owner is registered with the token the SMS code earned.
        Assert.True((await api.RegisterStoreOwnerAsync("SUNNY01", "owner", "5552223344", "1357", "Sunny", "vt-9")).Ok);
        // Finds the owner request by its path to check that the verification token was put in its
        // body.
        var owner = JsonDocument.Parse(cloud.Requests.Single(r => r.Request.EndsWith("/owner")).Body).RootElement;
        Assert.Equal("vt-9", owner.GetProperty("verificationToken").GetString());
    }

    [Fact]
    public async Task RefusalsKeepTheirStatusAndNoConnectionIsStatusZero()
    {
        using var cloud = new LocalCloudServer((_, _, _) => (429, """{"error":"slow down"}"""));
        var (ok, status, body) = await Client(cloud.BaseUrl).RequestPosLoginOtpAsync("SUNNY01", "5552223344", "owner");
        Assert.False(ok);
        Assert.Equal(429, status);
        // A refused call still returns its body, so the server's error text can be read from it.
        Assert.Equal("slow down", CloudRegistrationApiClient.ReadJsonString(body, "error", "message"));

        // FreePort stops its probe before returning, so nothing listens on this port and the
        // connection fails.
        var closed = $"http://127.0.0.1:{LocalCloudServer.FreePort()}/";
        Assert.Equal((false, 0, (string?)null), await Client(closed).RequestActivationOtpAsync("SUNNY01", "d", "5552223344"));
        Assert.Null(await Client(closed).VerifyActivationOtpAsync("ch-1", "1234"));
        // A failed connection and an empty base URL both give status 0 and a null body instead of
        // an exception.
        Assert.Equal((false, 0, (string?)null), await Client("").RegisterStoreOwnerAsync("S", "u", "p", "1234", "Salon", "vt-1"));
    }

    [Fact]
    public async Task WrongActivationCodeIsAReplyWithoutToken()
    {
        // Only the verify path for challenge ch-1 answers, with 400 and an error body.
        using var cloud = new LocalCloudServer((_, path, _) =>
            path == "/api/saloncheckin/activation/ch-1/verify" ? (400, """{"error":"wrong code"}""") : (404, "{}"));

        var reply = await Client(cloud.BaseUrl).VerifyActivationOtpAsync("ch-1", "0000");

        // A refusal still returns its body, unlike a failed connection, which returns null; a
        // wrong code shows up as a reply without a token.
        Assert.NotNull(reply);
        Assert.Null(CloudRegistrationApiClient.ReadJsonString(reply, "verificationToken", "token"));
    }
}

public class OnboardingStoreTests
{
    [Fact]
    public void InstallWithASalonIdCountsAsOnboardedAndFlagsPersist()
    {
        // Settings that already hold a salon id when the first store is built over them count as
        // onboarded.
        var existing = new MemorySettingsService(new KioskSettings { SalonId = "SUNNY01" });
        Assert.True(new FirstRunOnboardingStore(existing).IsOnboardingFinished);

        var fresh = new MemorySettingsService();
        var store = new FirstRunOnboardingStore(fresh);
        Assert.False(store.IsOnboardingFinished);
        Assert.True(store.IsFirstRunSession);

        // A Salon ID typed in later is not an account: only finishing registration counts.
        fresh.Current.SalonId = "TYPED01";
        Assert.False(new FirstRunOnboardingStore(fresh).IsOnboardingFinished);

        // Starting the setup guide ends the first-run session.
        store.BeginSetupGuide();
        Assert.False(store.IsFirstRunSession);
        store.MarkDeskLanTested();
        store.MarkDeskPrinterTested();
        // A new store over the same settings sees the marks made through the old one; with the
        // guide begun and LAN and printer tested, onboarding counts as finished and the guide
        // banner is still wanted.
        var reloaded = new FirstRunOnboardingStore(fresh);
        Assert.True(reloaded.IsOnboardingFinished);
        Assert.True(reloaded.NeedsSetupGuideBanner);
        // Desk wiring also needs the camera mark, on top of the LAN and printer marks.
        Assert.False(reloaded.IsDeskWiringReady);
        reloaded.MarkDeskCameraSelected();
        Assert.True(reloaded.IsDeskWiringReady);
        // Dismissing the guide removes the banner for stores built later as well.
        reloaded.DismissSetupGuide();
        Assert.False(new FirstRunOnboardingStore(fresh).NeedsSetupGuideBanner);
    }
}

public class LanClientHostTests
{
    [Fact]
    public async Task HostAnswersATicketLookupWithTheRightPinAndRefusesAWrongOne()
    {
        // A day long past, so this ticket never joins the numbering of a test's salon day.
        const string code = "SU-200101-417";
        // The ticket is stored with its code and, as the second argument, the code without dashes,
        // so the host has a real ticket to look up.
        var db = new DatabaseService();
        await db.InitializeAsync();
        await db.CreateTicketAsync(code, code.Replace("-", ""));

        var port = LocalCloudServer.FreePort();
        // LAN is on, on a free port, with pin 4321; the requests below send the pin in a header,
        // send a wrong pin in the query, and send no pin.
        var settings = new MemorySettingsService(new KioskSettings { SalonId = "SUNNY01", LanEnabled = true, LanPort = port, LanPin = "4321" });
        // Instance is shared, so Stop in finally frees the port and leaves the host stopped for
        // the next test.
        var host = LanClientHost.Instance;
        host.Start(settings);
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            using var request = new HttpRequestMessage(HttpMethod.Get, "local/tickets/" + Uri.EscapeDataString(code));
            request.Headers.Add("X-Lan-Pin", "4321");
            using var found = await http.SendAsync(request);
            Assert.Equal(HttpStatusCode.OK, found.StatusCode);
            var ticket = JsonDocument.Parse(await found.Content.ReadAsStringAsync()).RootElement;
            Assert.Equal(code, ticket.GetProperty("ticketNumber").GetString());

            // A wrong pin in the query and a missing pin both get 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("local/tickets/" + code + "?pin=1111")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("local/clients")).StatusCode);
        }
        finally
        {
            host.Stop();
        }
    }

    [Fact]
    public async Task HostServesClientsAndMissesAndStopsListening()
    {
        var port = LocalCloudServer.FreePort();
        var settings = new MemorySettingsService(new KioskSettings { SalonId = "SUNNY01", LanEnabled = true, LanPort = port, LanPin = "4321" });
        var host = LanClientHost.Instance;
        host.Start(settings);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        try
        {
            // The pin also works as a query parameter, and the clients reply names the configured
            // salon.
            var clients = await http.GetAsync("local/clients?pin=4321");
            Assert.Equal(HttpStatusCode.OK, clients.StatusCode);
            Assert.Equal("SUNNY01", JsonDocument.Parse(await clients.Content.ReadAsStringAsync()).RootElement.GetProperty("salonId").GetString());
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("local/tickets/NO-SUCH-TICKET?pin=4321")).StatusCode);
            // The health path needs no pin.
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("local/health")).StatusCode);
        }
        finally
        {
            host.Stop();
        }

        // After Stop the port refuses connections and DeskUrl is empty.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("local/health"));
        Assert.Equal(string.Empty, host.DeskUrl);

        settings.Current.LanEnabled = false;
        // Restart picks up the changed setting: with LAN off it stays closed and ListenHint
        // reports that.
        host.Restart();
        Assert.Equal("LAN pull is off.", host.ListenHint);
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("local/health"));
    }
}

public class DeskLanClientTests
{
    /// <summary>A desk on 127.0.0.1 that answers the profile only to the given pin, after the given delay.</summary>
    private static LocalCloudServer Desk(string pin, int delayMs = 0) => new(async (_, path, _) =>
    {
        // Health answers at once and without a pin, so only the profile request waits out the
        // delay.
        if (path.StartsWith("/local/health")) return (200, """{"salonId":"SUNNY01"}""");
        await Task.Delay(delayMs);
        // The pin is matched against the query string of the profile request.
        return path.Contains("pin=" + pin) ? (200, """{"salonId":"SUNNY01","salonName":"Sunny Nails"}""") : (401, "{}");
    });

    /// <summary>The shared client started on a stored address and pin, with no desk marked up or down.</summary>
    private static (DeskLanClient Client, MemorySettingsService Settings) Start(string url, string pin)
    {
        // The stored desk address and pin the client starts from; the beacon test expects both to
        // be overwritten.
        var settings = new MemorySettingsService(new KioskSettings { SalonId = "SUNNY01", DeskLanUrl = url, DeskLanPin = pin });
        var client = DeskLanClient.Instance;
        client.Start(settings);
        // The client is a shared instance, so both windows are set to MinValue to clear any up or
        // down mark left by an earlier test.
        SetWindow(client, "_upUntilUtc", DateTime.MinValue);
        SetWindow(client, "_downUntilUtc", DateTime.MinValue);
        return (client, settings);
    }

    /// <summary>Stands for the time a desk stays marked up or down running out.</summary>
    private static void SetWindow(DeskLanClient client, string field, DateTime until) =>
        typeof(DeskLanClient).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(client, until);

    /// <summary>
    /// Sends the beacon to the client's beacon port on loopback every 50 ms until stopped,
    /// advertising the desk's real port and pin.
    /// </summary>
    private static async Task SendBeaconsAsync(int port, string pin, CancellationToken stop)
    {
        using var udp = new UdpClient();
        var beacon = Encoding.UTF8.GetBytes($$"""{"app":"salon-desk","salonId":"SUNNY01","port":{{port}},"pin":"{{pin}}"}""");
        while (!stop.IsCancellationRequested)
        {
            await udp.SendAsync(beacon, beacon.Length, new IPEndPoint(IPAddress.Loopback, DeskLanClient.BeaconPort));
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task DeskTooSlowToAnswerGivesNoProfile()
    {
        // The profile reply is delayed 5 seconds, and the test expects the client to give up and
        // return null rather than wait.
        using var desk = Desk("2222", delayMs: 5000);
        var (client, _) = Start(desk.BaseUrl, "2222");

        Assert.Null(await client.GetProfileAsync("SUNNY01", CancellationToken.None));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task DeskThatMovedOrChangedItsPinIsFoundAgainByItsBeacon(bool moved)
    {
        using var desk = Desk("2222");
        var port = new Uri(desk.BaseUrl).Port;
        var deskUrl = $"http://127.0.0.1:{port}";
        // Moved: the stored address points at a free port with nothing listening, but the pin is
        // right. Not moved: the address is right, but the stored pin is wrong. In both cases the
        // first call fails.
        var (client, settings) = moved ? Start($"http://127.0.0.1:{LocalCloudServer.FreePort()}", "2222") : Start(deskUrl, "1111");
        // Beacons stop after at most 10 seconds, even if the test hangs.
        using var beacons = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var sending = SendBeaconsAsync(port, "2222", beacons.Token);
        try
        {
            Assert.Null(await client.GetProfileAsync("SUNNY01", CancellationToken.None));
            // Puts the down window one second in the past so that the next call is not held back
            // by it.
            SetWindow(client, "_downUntilUtc", DateTime.UtcNow.AddSeconds(-1));

            // The second call reaches the desk through the port and pin from the beacon, and both
            // are written back into settings.
            Assert.Equal("Sunny Nails", (await client.GetProfileAsync("SUNNY01", CancellationToken.None))?.SalonName);
            Assert.Equal((deskUrl, "2222"), (settings.Current.DeskLanUrl, settings.Current.DeskLanPin));
        }
        finally
        {
            // A beacon still sent after this row would point the next row at this row's closed desk.
            beacons.Cancel();
            // Waiting for the loop makes sure no beacon is still on its way when the next row
            // starts.
            await sending;
        }
    }
}
