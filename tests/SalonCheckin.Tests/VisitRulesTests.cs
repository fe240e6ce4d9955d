/*
 * Checks guest-step rules the main view-model relies on: which add-ons UpsellService offers for a
 * service, how a CheckInSession totals add-ons and gives out its category welcome once per visit,
 * and how InactivityService counts pauses. UpsellService's list is static, so the test that
 * replaces it restores the default settings' list afterwards.
 */
using SalonCheckin.Models;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services;
using Xunit;

namespace SalonCheckin.Tests;

/// <summary>Rules the main view-model's guest steps rest on (the view-model itself needs WPF).</summary>
public class VisitRulesTests
{
    [Fact]
    public void AddOnStepIsShownOnlyForAServiceWithActiveAddOnsItDoesNotAlreadyInclude()
    {
        // The finally block restores the default add-ons so other tests see the usual list.
        try
        {
            UpsellService.RefreshFromSettings(
            [
                new UpsellDefinition { Id = "gel", Name = "Gel polish", Price = 10, ServiceId = "mani" },
                new UpsellDefinition { Id = "mask", Name = "Hydrating mask", Price = 15 },
                new UpsellDefinition { Id = "paraffin", Name = "Paraffin dip", Price = 12, Active = false },
            ]);

            // Selecting a service goes to the add-on page only when this list is not empty.
            var manicure = new ServiceItem { SettingsId = "mani" };
            // An add-on the service already includes is not offered again.
            var comboWithGel = new ServiceItem { SettingsId = "mani", IncludedUpsells = ["gel"] };
            // Recommended ids match regardless of case ("MASK" finds mask), and the inactive
            // paraffin dip is dropped.
            var spa = new ServiceItem { SettingsId = "spa", RecommendedUpsells = ["MASK", "paraffin"] };
            // A service with no linked or recommended add-ons gets an empty list, so the add-on
            // page is skipped.
            var plain = new ServiceItem { Id = 7, SettingsId = "brows" };

            // Only the add-on linked by ServiceId is offered; mask, with no ServiceId, is not
            // offered to a plain manicure.
            Assert.Equal(["gel"], UpsellService.GetRecommendedFor(manicure).Select(u => u.Id));
            Assert.Empty(UpsellService.GetRecommendedFor(comboWithGel));
            Assert.Equal(["mask"], UpsellService.GetRecommendedFor(spa).Select(u => u.Id));
            Assert.Empty(UpsellService.GetRecommendedFor(plain));
        }
        finally
        {
            UpsellService.RefreshFromSettings(SettingsService.CreateDefaultSettings().Upsells);
        }
    }

    [Fact]
    public void VisitTotalsAndTheOneCategoryWelcomeLastUntilTheVisitIsReset()
    {
        var session = new CheckInSession
        {
            Route = RouteChoice.ByQr,
            QrToken = new CheckInQrToken { Phone = "5551234567" },
            Customer = new Customer { Id = 3, Name = "Ana" },
            SelectedService = new ServiceItem { Name = "Pedicure", Price = 40, DurationMinutes = 45 },
        };
        session.SelectedUpsells.Add(new UpsellService { Id = "gel", Price = 10, ExtraMinutes = 10 });
        session.SelectedUpsells.Add(new UpsellService { Id = "mask", Price = 15, ExtraMinutes = 5 });

        // Totals sum the selected add-ons: 10 + 15 = 25 in price and 10 + 5 = 15 extra minutes.
        Assert.Equal(25m, session.UpsellTotal);
        Assert.Equal(15, session.UpsellExtraMinutes);
        // The category welcome can be claimed once per visit; the second claim returns false.
        Assert.True(session.TryClaimCategoryWelcome());
        Assert.False(session.TryClaimCategoryWelcome());

        var printed = session.SelectedUpsells;
        // Reset gives the session a new add-on list rather than emptying the old one, which the
        // next assertion relies on.
        session.Reset();

        // A list handed to the printer before the reset keeps its add-ons.
        Assert.Equal(2, printed.Count);
        Assert.Empty(session.SelectedUpsells);
        Assert.Equal(0m, session.UpsellTotal);
        Assert.Equal(RouteChoice.None, session.Route);
        Assert.Null(session.QrToken);
        Assert.Null(session.Customer);
        // After the reset the welcome can be claimed again for the next visit.
        Assert.True(session.TryClaimCategoryWelcome());
    }

    /// <summary>The idle timer (CheckInactivityTimeout) skips while the speech view-model holds a pause.</summary>
    [Fact]
    public void InactivityTimeoutWaitsUntilEveryPauseIsResumed()
    {
        // Pauses are counted: two pauses and one resume leave the service paused.
        var idle = new InactivityService();
        idle.Pause();
        idle.Pause();
        idle.Resume();
        Assert.True(idle.IsPaused);

        // An unmatched resume does not leave the next pause without effect.
        idle.Resume();
        // Resumes past zero do not go negative, so a single pause afterwards still takes effect.
        idle.Resume();
        idle.Pause();
        Assert.True(idle.IsPaused);
        // ForceResume ends the pause whatever the count.
        idle.ForceResume();
        Assert.False(idle.IsPaused);
    }
}
