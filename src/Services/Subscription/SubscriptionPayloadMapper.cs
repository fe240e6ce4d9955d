/*
 * Turns a subscription JSON payload into fields on a CheckinSubscriptionProfile and derives
 * display text from a profile. Apply unwraps an optional envelope, reads each field under several
 * alternative names and case-insensitively, then normalizes the status in a fixed order before
 * writing status, trial, device and acknowledgement flags. Later steps depend on fields written by
 * earlier ones, so the order of the blocks matters. ScorePayloadAccess gives a payload a number
 * from its status and period end without touching any profile, and the display helpers build their
 * labels from the same trial and status rules.
 */
using System.Globalization;
using System.Text.Json;

namespace SalonCheckin.Services.Subscription;

public static class SubscriptionPayloadMapper
{
    /// <summary>
    /// Returns false for a null profile or blank text; text that is not valid JSON makes
    /// JsonDocument.Parse throw instead of returning false.
    /// </summary>
    public static bool Apply(CheckinSubscriptionProfile profile, string payload)
    {
        if (string.IsNullOrWhiteSpace(payload) || profile == null)
        {
            return false;
        }

        using var document = JsonDocument.Parse(payload);
        return Apply(profile, document.RootElement);
    }

    public static bool Apply(CheckinSubscriptionProfile profile, JsonElement root)
    {
        var payload = ResolvePayloadRoot(root);
        // A payload flagged as a runtime fallback that says expired is rejected before anything is
        // written, so the profile keeps all its earlier values.
        if (ReadBool(payload, "runtimeFallback") && string.Equals(ReadString(payload, "status"), "expired", StringComparison.OrdinalIgnoreCase))
            return false;

        // Reads "plan" first and falls back to "tier"; an empty result leaves Plan and Tier as
        // they were.
        var tier = ReadString(payload, "plan");
        if (string.IsNullOrWhiteSpace(tier))
            tier = ReadString(payload, "tier");

        var status = SubscriptionAccessRules.NormalizeStatus(ReadString(payload, "status"));
        // Period and trial dates are written only when the payload carries them, so a missing date
        // keeps the cached value.
        var periodEnd = ReadDateTime(payload, "currentPeriodEndUtc") ?? ReadDateTime(payload, "currentPeriodEnd");
        if (periodEnd.HasValue)
            profile.CurrentPeriodEndUtc = periodEnd.Value;

        // IsPaused is always overwritten, false when absent, and a "paused" status then forces it
        // on while the profile is still treated as active.
        profile.IsPaused = ReadBool(payload, "isPaused");
        if (status == "paused")
        {
            status = "active";
            profile.IsPaused = true;
        }

        if (status == "canceling")
            status = "active";

        var trialEnd = ReadDateTime(payload, "trialEndUtc") ?? ReadDateTime(payload, "trialEndsUtc") ?? ReadDateTime(payload, "trialEndsAtUtc");
        if (trialEnd.HasValue)
            profile.TrialEndsAtUtc = trialEnd.Value;

        // Unlike the other dates, the grace end is replaced even when absent, which clears it to
        // null.
        profile.GraceEndsAtUtc = ReadDateTime(payload, "graceEndUtc") ?? ReadDateTime(payload, "graceEndsAtUtc");

        // Ids and dates are written before the status checks below so that any rule reading the
        // profile sees this payload's values.
        var subscriptionId = ReadString(payload, "subscriptionId");
        if (string.IsNullOrWhiteSpace(subscriptionId))
            subscriptionId = ReadString(payload, "stripeSubscriptionId");
        if (!string.IsNullOrWhiteSpace(subscriptionId))
            profile.SubscriptionId = subscriptionId.Trim();

        var storeId = ReadString(payload, "storeId");
        if (!string.IsNullOrWhiteSpace(storeId))
            profile.StoreId = storeId.Trim();

        // An expired status with a paid period that has not ended yet is treated as active.
        if (status == "expired" && SubscriptionAccessRules.HasCurrentPaidPeriod(profile))
            status = "active";

        // Inside the trial window, grace, pastdue or expired becomes trialing, unless a paid
        // period runs past the trial end, which means the store already has a paid plan after the
        // trial.
        if (SubscriptionAccessRules.IsWithinTrialPeriod(profile) &&
            status is "grace" or "pastdue" or "expired" &&
            !(profile.CurrentPeriodEndUtc is DateTime nativePeriodEnd &&
              profile.TrialEndsAtUtc != default &&
              nativePeriodEnd > profile.TrialEndsAtUtc))
        {
            status = "trialing";
        }

        if (!string.IsNullOrWhiteSpace(tier))
        {
            // Matching is trimmed and lower-cased, so " PRO " gives Pro; any unknown value,
            // including a numeric plan read as text, falls to Starter.
            profile.Plan = tier.Trim().ToLowerInvariant() switch
            {
                "pro" => CheckinPlanCatalog.Pro.Key,
                "growth" => CheckinPlanCatalog.Growth.Key,
                "trial" or "trialing" => CheckinPlanCatalog.Starter.Key,
                _ => CheckinPlanCatalog.Starter.Key
            };
            profile.Tier = profile.Plan;
        }

        // Must run after Plan is set, because the fallback device count comes from the plan
        // catalog for that plan.
        ApplyDeviceLimits(profile, payload);
        profile.Status = status;
        profile.LastSyncUtc = DateTime.UtcNow;

        var payloadTrial = ReadBool(payload, "isTrial");
        // A paid subscription whose period ends after the trial end turns the trial flag off, even
        // if the payload still marks a trial.
        if (SubscriptionAccessRules.HasActivePaidSubscription(profile) &&
            profile.CurrentPeriodEndUtc is DateTime paidPeriodEnd &&
            profile.TrialEndsAtUtc != default &&
            paidPeriodEnd > profile.TrialEndsAtUtc)
        {
            profile.IsTrialActive = false;
        }
        else
        {
            profile.IsTrialActive = SubscriptionAccessRules.IsWithinTrialPeriod(profile) &&
                                    (payloadTrial || status == "trialing");
        }

        // True during a trial, in grace or pastdue, or when active or pastdue with a current paid
        // period and no trial running.
        profile.IsPackageAcknowledged = (status is "active" or "pastdue" && SubscriptionAccessRules.HasCurrentPaidPeriod(profile) && !profile.IsTrialActive)
                                       || profile.IsTrialActive
                                       || status is "grace" or "pastdue";

        // An existing portal URL is kept when the payload has none; the default is set only when
        // the profile has no URL at all.
        var portalUrl = ReadString(payload, "billingPortalUrl");
        if (!string.IsNullOrWhiteSpace(portalUrl))
            profile.BillingPortalUrl = portalUrl.Trim();
        else if (string.IsNullOrWhiteSpace(profile.BillingPortalUrl))
            profile.BillingPortalUrl = "https://cymerex.com";

        return true;
    }

    /// <summary>
    /// Uses the same paid-after-trial test as Apply, so a paid period ending after the trial end
    /// wins over every trial signal.
    /// </summary>
    public static bool IsTrialPhase(CheckinSubscriptionProfile subscription)
    {
        if (SubscriptionAccessRules.HasActivePaidSubscription(subscription) &&
            subscription.TrialEndsAtUtc != default &&
            subscription.CurrentPeriodEndUtc is DateTime paidPeriodEnd &&
            paidPeriodEnd > subscription.TrialEndsAtUtc)
        {
            return false;
        }

        return SubscriptionAccessRules.NormalizeStatus(subscription.Status) == "trialing"
               || subscription.IsTrialActive
               || SubscriptionAccessRules.IsWithinTrialPeriod(subscription);
    }

    public static string GetDisplayStatusLabel(CheckinSubscriptionProfile subscription)
    {
        if (IsTrialPhase(subscription))
            return "trialing";

        var normalized = SubscriptionAccessRules.NormalizeStatus(subscription.Status);
        return string.IsNullOrWhiteSpace(normalized) ? "unknown" : normalized;
    }

    public static string GetDisplayPlanLabel(CheckinSubscriptionProfile subscription)
    {
        if (IsTrialPhase(subscription))
            return "Trial";

        var plan = string.IsNullOrWhiteSpace(subscription.Plan) ? subscription.Tier : subscription.Plan;
        // Only the first letter is upper-cased and the rest lower-cased, so "growth" and "GROWTH"
        // both show as "Growth".
        return string.IsNullOrWhiteSpace(plan)
            ? "Starter"
            : char.ToUpperInvariant(plan[0]) + plan[1..].ToLowerInvariant();
    }

    public static string BuildRefreshSummary(CheckinSubscriptionProfile subscription)
    {
        var status = GetDisplayStatusLabel(subscription);
        // Dates are shown in local time in the current culture's short format, with a dash when a
        // date is missing.
        var period = subscription.CurrentPeriodEndUtc?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "—";
        var lastSync = subscription.LastSyncUtc?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "—";
        var access = SubscriptionAccessEvaluator.CanAccessCheckin(subscription) ? "Check-in allowed" : "Check-in blocked until renewal";
        var kiosks = subscription.UnlimitedDevices ? "unlimited" : SubscriptionAccessEvaluator.GetDeviceLimit(subscription).ToString(CultureInfo.InvariantCulture);

        return string.Format(
            CultureInfo.CurrentCulture,
            "Plan: {0} | Status: {1} | Period ends: {2} | Kiosks: {3} | Synced: {4} | {5}",
            GetDisplayPlanLabel(subscription),
            status,
            period,
            kiosks,
            lastSync,
            access);
    }

    public static int ScorePayloadAccess(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return int.MinValue;
        }

        using var document = JsonDocument.Parse(payload);
        return ScorePayloadAccess(document.RootElement);
    }

    /// <summary>
    /// Reads only status and period end, with no profile and no trial rules; a period end counts
    /// only if it is later than now.
    /// </summary>
    public static int ScorePayloadAccess(JsonElement root)
    {
        var payload = ResolvePayloadRoot(root);
        var status = SubscriptionAccessRules.NormalizeStatus(ReadString(payload, "status"));
        var currentPeriodEnd = ReadDateTime(payload, "currentPeriodEndUtc") ?? ReadDateTime(payload, "currentPeriodEnd");
        var hasPaidPeriod = currentPeriodEnd.HasValue && currentPeriodEnd.Value > DateTime.UtcNow;

        // Example: active with a future period end scores 100, active without one 50, and pastdue
        // without one 0, the same as an unknown status.
        return status switch
        {
            "active" when hasPaidPeriod => 100,
            "active" => 50,
            "grace" when hasPaidPeriod => 80,
            "grace" => 30,
            "pastdue" when hasPaidPeriod => 60,
            "pastdue" => 0,
            "trialing" => 40,
            "expired" when hasPaidPeriod => 20,
            "expired" => 10,
            _ => 0
        };
    }

    /// <summary>
    /// Takes devicesAllowed, then maxDevices, then the plan default, treating zero or less as
    /// missing; for example maxDevices "3" gives 3.
    /// </summary>
    private static void ApplyDeviceLimits(CheckinSubscriptionProfile profile, JsonElement root)
    {
        var allowed = ReadInt(root, "devicesAllowed");
        if (allowed <= 0)
            allowed = ReadInt(root, "maxDevices");

        var defaults = CheckinPlanCatalog.FallbackForTier(profile.Plan);
        if (allowed <= 0)
            allowed = defaults.DevicesAllowed;

        // Any count of 99 or more, or an unlimited plan default, sets unlimited and stores 99, so
        // 150 becomes 99 with UnlimitedDevices true.
        profile.UnlimitedDevices = allowed >= 99 || defaults.UnlimitedDevices;
        profile.DevicesAllowed = profile.UnlimitedDevices ? 99 : allowed;
    }

    private static JsonElement ResolvePayloadRoot(JsonElement root)
    {
        // Only one level is unwrapped: the first of data, result, subscription and payload whose
        // value is an object is used, otherwise the root itself.
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var wrapper in new[] { "data", "result", "subscription", "payload" })
            {
                if (TryGetPropertyIgnoreCase(root, wrapper, out var child) && child.ValueKind == JsonValueKind.Object)
                    return child;
            }
        }

        return root;
    }

    private static bool ReadBool(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out var value))
            return false;

        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var parsed) && parsed,
            _ => false
        };
    }

    private static string ReadString(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out var value))
            return string.Empty;

        // Numbers come back as their raw JSON text and booleans as "true" or "false", so a field
        // can be sent either as text or as a value.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => string.Empty
        };
    }

    private static DateTime? ReadDateTime(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out var value))
            return null;

        if (value.ValueKind == JsonValueKind.String)
        {
            // RoundtripKind keeps an offset or Z if the text has one; text without either is
            // treated as local time by ToUniversalTime.
            return DateTime.TryParse(value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed.ToUniversalTime()
                : null;
        }

        // A numeric value is read as Unix time in milliseconds, not seconds.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var millis))
            return DateTimeOffset.FromUnixTimeMilliseconds(millis).UtcDateTime;

        return null;
    }

    private static int ReadInt(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out var value))
            return 0;

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var number) => number,
            JsonValueKind.String when int.TryParse(value.GetString(), out var number) => number,
            _ => 0
        };
    }

    private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
    {
        // An exact match is tried first; the scan below only runs when the letter case differs,
        // and the first property that matches wins.
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out value))
            return true;

        if (element.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }

        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
