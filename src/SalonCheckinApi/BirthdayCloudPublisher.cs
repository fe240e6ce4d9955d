/*
 * Sends a customer's birthday month and day to a marketing clients endpoint without delaying the
 * caller. Start must run first. Queue reads the options on each call, checks the input on the
 * calling thread, then posts JSON from a thread-pool task and discards any exception.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.Configuration;

namespace SalonCheckin.SalonCheckinApi;

/// <summary>
/// Đẩy ngày sinh (tháng/ngày) lên POS marketing khi máy khách in ticket.
/// Không blocking UI — dùng singleton Instance.Queue sau khi in xong.
/// </summary>
public sealed class BirthdayCloudPublisher
{
    public static BirthdayCloudPublisher Instance { get; } = new();

    /// <summary>
    /// Stays null until Start runs, so any Queue call made before then returns without sending.
    /// </summary>
    private IServiceProvider? _services;
    private BirthdayCloudPublisher() { }

    public void Start(IServiceProvider services) => _services = services;

    /// <summary>Gọi sau in check-in (nền).</summary>
    public void Queue(string? phone, string? name, int month, int day)
    {
        if (_services?.GetService<SalonCheckinPosApiOptions>() is not { } opt
            || string.IsNullOrWhiteSpace(opt.BaseUrl)
            || string.IsNullOrWhiteSpace(opt.SalonId))
            return;

        // Day is checked only against 1–31, so month 2 with day 31 still passes.
        if (string.IsNullOrWhiteSpace(phone) || month is < 1 or > 12 || day is < 1 or > 31)
            return;

        // The trailing slash keeps the base's last segment: a base ending in /pos becomes /pos/,
        // so the post goes to /pos/api/marketing/clients instead of replacing pos.
        var baseUrl = opt.BaseUrl.TrimEnd('/') + "/";
        // A configured 0 becomes 5 seconds and 120 becomes 60.
        var timeout = TimeSpan.FromSeconds(Math.Clamp(opt.RequestTimeoutSeconds, 5, 60));
        var salonId = opt.SalonId.Trim();

        _ = Task.Run(async () =>
        {
            try
            {
                using var http = new HttpClient
                {
                    BaseAddress = new Uri(baseUrl),
                    Timeout = timeout
                };
                var payload = new
                {
                    SalonId = salonId,
                    PhoneNumberDigits = phone,
                    MembershipDisplayName = name ?? string.Empty,
                    BirthdayMonth = month,
                    BirthdayDay = day,
                    BirthdayNotificationsEnabled = true,
                    LoyaltyTierCode = "kiosk"
                };

                using var response = await http.PostAsJsonAsync("api/marketing/clients", payload).ConfigureAwait(false);
                _ = response.IsSuccessStatusCode;
            }
            catch { /* mạng / kiosk */ }
        });
    }
}
