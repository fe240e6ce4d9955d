/*
 * Holds one staff entry for the Phone App list in Manage, where the blocked flag drives the
 * status, action and detail text shown for it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SalonCheckin.ViewModels;

/// <summary>One Phone App staff row in Manage (allow / revoke).</summary>
public partial class PhoneAppStaffRow : ObservableObject
{
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string PhoneMasked { get; set; } = string.Empty;
    public string Role { get; set; } = "Technician";

    [ObservableProperty]
    private bool _blocked;

    public string StatusLabel => Blocked ? "Blocked" : "Allowed";
    public string ActionLabel => Blocked ? "Allow" : "Revoke";
    public string DetailLine => $"{Role}  ·  {PhoneMasked}  ·  {StatusLabel}";

    /// <summary>
    /// The three labels are computed from Blocked, so they need explicit change notices or the
    /// bound view would show stale text.
    /// </summary>
    partial void OnBlockedChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(ActionLabel));
        OnPropertyChanged(nameof(DetailLine));
    }
}
