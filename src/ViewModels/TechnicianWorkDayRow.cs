using CommunityToolkit.Mvvm.ComponentModel;

namespace SalonCheckin.ViewModels;

/// <summary>One weekday row in the add/edit technician working-hours editor.</summary>
public partial class TechnicianWorkDayRow : ObservableObject
{
    /// <summary>
    /// Plain property without change notification, so a UI bound to it won't update if it is
    /// reassigned.
    /// </summary>
    public DayOfWeek Day { get; set; }

    [ObservableProperty]
    private string _dayLabel = string.Empty;

    /// <summary>
    /// New rows start as a working day, 9:00 AM to 7:00 PM.
    /// </summary>
    [ObservableProperty]
    private bool _working = true;

    /// <summary>Display text such as 9:00 AM.</summary>
    [ObservableProperty]
    private string _openText = "9:00 AM";

    [ObservableProperty]
    private string _closeText = "7:00 PM";
}
