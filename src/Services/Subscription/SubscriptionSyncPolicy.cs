/*
 * A sync counts as stale if there is none, or if it is more than seven days old; exactly seven
 * days old is not stale.
 */
namespace SalonCheckin.Services.Subscription;

public static class SubscriptionSyncPolicy
{
    public const int OfflineGraceDays = 7;

    public static bool IsSyncStale(DateTime? lastSyncUtc, DateTime utcNow)
    {
        if (!lastSyncUtc.HasValue)
            return true;

        return utcNow - lastSyncUtc.Value > TimeSpan.FromDays(OfflineGraceDays);
    }
}
