using System.Text.Json;
using SalonCheckin.Helpers;

namespace SalonCheckin.Services.Subscription;

/// <summary>
/// Syncs the check-in subscription and applies it to <see cref="WorkspaceSubscriptionAccess"/>.
/// Access stays Denied unless a synced profile, or a cached one for the same salon that is not
/// older than <see cref="SubscriptionSyncPolicy"/> allows, says otherwise.
/// </summary>
public sealed class CheckinSubscriptionCoordinator
{
    private readonly SubscriptionApiClient _api;
    private readonly SubscriptionStateStore _store;
    private readonly WorkspaceSubscriptionAccess _access;
    private readonly BillingPortalLauncher _billing;

    public CheckinSubscriptionCoordinator(
        SubscriptionApiClient api,
        SubscriptionStateStore store,
        WorkspaceSubscriptionAccess access,
        BillingPortalLauncher billing)
    {
        _api = api;
        _store = store;
        _access = access;
        _billing = billing;
    }

    /// <summary>The profile last applied; blank (Denied) before any sync.</summary>
    public CheckinSubscriptionProfile CurrentProfile { get; private set; } = new();

    public async Task SyncAsync(string salonId)
    {
        var id = (salonId ?? string.Empty).Trim();
        var json = id.Length == 0 ? null : await _api.GetCheckinSubscriptionJsonAsync(id).ConfigureAwait(true);
        var synced = json is null ? null : TryMap(json, id);
        if (synced is not null)
            _store.Save(synced);

        var profile = synced ?? LoadCached(id);
        CurrentProfile = profile ?? new CheckinSubscriptionProfile();
        if (profile is null)
            _access.ApplyDenied();
        else
            _access.Apply(profile);
    }

    /// <summary>The cached profile of this salon while it is fresh enough to trust offline.</summary>
    public CheckinSubscriptionProfile? LoadCached(string salonId)
    {
        var id = (salonId ?? string.Empty).Trim();
        if (id.Length == 0)
            return null;

        var cached = _store.Load();
        if (!SalonTenant.IdsMatch(cached.StoreId, id)
            || SubscriptionSyncPolicy.IsSyncStale(cached.LastSyncUtc, DateTime.UtcNow))
        {
            return null;
        }

        return cached;
    }

    public void OpenBillingPortal(string? url) => _billing.Open(url);

    public void OpenSmsPurchasePortal() => _billing.OpenSmsPurchase();

    /// <summary>
    /// Maps the reply; of several subscriptions the one granting the most access wins. A reply for
    /// another salon, or one the mapper refuses, gives null.
    /// </summary>
    private static CheckinSubscriptionProfile? TryMap(string json, string salonId)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
            {
                var candidates = root.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList();
                if (candidates.Count == 0)
                    return null;
                root = candidates.OrderByDescending(SubscriptionPayloadMapper.ScorePayloadAccess).First();
            }

            var profile = new CheckinSubscriptionProfile { StoreId = salonId };
            if (!SubscriptionPayloadMapper.Apply(profile, root) || !SalonTenant.IdsMatch(profile.StoreId, salonId))
                return null;

            return profile;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
