/*
 * Runs a birthday picker that collects only a month and a day: month chips and a day grid are kept
 * in step with SelectedMonth and SelectedDay. Changing the month through the generated change hook
 * resyncs the chips, rebuilds the day cells and drops a day the new month cannot hold; changing
 * the day refreshes the label and CanConfirm. Confirm hands the pair to App, and Skip and Back
 * also go through App.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SalonCheckin.ViewModels;

public partial class BirthdayInputViewModel : PageViewModelBase
{
    private static readonly string[] MonthNames =
    {
        "January","February","March","April","May","June",
        "July","August","September","October","November","December"
    };

    public ObservableCollection<MonthChip> Months { get; } = new();
    public ObservableCollection<DayCell>   Days   { get; } = new();

    [ObservableProperty] private int? _selectedMonth;
    [ObservableProperty] private int? _selectedDay;
    [ObservableProperty] private bool _canConfirm;
    [ObservableProperty] private string _selectedLabel = "Pick a month, then a day";

    public BirthdayInputViewModel()
    {
        Title    = "Your birthday";
        Subtitle = "Optional — for promotions and discounts. Month and day only.";

        // Each chip keeps the full name and its first three letters, so month 1 gives "Jan" and
        // "January".
        for (int m = 1; m <= 12; m++)
            Months.Add(new MonthChip(m, MonthNames[m - 1][..3], MonthNames[m - 1]));

        RebuildDays(1);
        SelectedMonth = 1;

        SyncMonthSelection();
    }

    public void Reset()
    {
        // The generated setter raises no change when the value is equal, so if the month is
        // already current the hook never runs; the calls below do its work directly.
        SelectedMonth = DateTime.Now.Month;
        SelectedDay   = null;
        SyncMonthSelection();
        RebuildDays(SelectedMonth!.Value);
        UpdateLabel();
    }

    // External setter for keyboard-pop flow. Sets month, rebuilds the
    // day list for that month, then selects the day if it fits the month,
    // otherwise clears the day. No-op if the month is out of range.
    public void SetMonthDay(int month, int day)
    {
        if (month < 1 || month > 12) return;
        SelectedMonth = month;
        SyncMonthSelection();
        // The day list must match the new month before SelectDay runs, since SelectDay only sets
        // flags on the cells that exist.
        RebuildDays(month);
        if (day >= 1 && day <= DaysInMonth(month))
            SelectDay(day);
        else
        {
            SelectedDay = null;
            UpdateLabel();
        }
    }

    [RelayCommand]
    private void SelectMonth(int month)
    {
        // Activity is recorded before validation, so even a rejected tap counts as user activity.
        App?.RecordUserActivity();
        if (month < 1 || month > 12) return;
        SelectedMonth = month;
    }

    [RelayCommand]
    private void SelectDay(int day)
    {
        App?.RecordUserActivity();
        var m = SelectedMonth;
        if (m is null) return;
        if (day < 1 || day > DaysInMonth(m.Value)) return;
        SelectedDay = day;
        // Flags are set by hand here because the selected day changes without a rebuild, and
        // RebuildDays reads the selection only when it creates the cells.
        foreach (var d in Days)
            d.IsSelected = d.Day == day;
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // Returns without doing anything unless both month and day are chosen, matching
        // CanConfirm.
        if (App is null || SelectedMonth is not { } m || SelectedDay is not { } d) return;
        await App.SubmitBirthdayAsync(m, d);
    }

    [RelayCommand]
    private async Task SkipAsync()
    {
        if (App is null) return;
        await App.SkipBirthdayAsync();
    }

    [RelayCommand]
    private void Back() => App?.GoBack();

    /// <summary>
    /// Marks whichever chip's <see cref="MonthChip.Month"/> equals
    /// <see cref="SelectedMonth"/> as selected; clears the selection on every
    /// other chip.
    /// </summary>
    private void SyncMonthSelection()
    {
        foreach (var chip in Months)
            chip.IsSelected = chip.Month == SelectedMonth.GetValueOrDefault() &&
                              SelectedMonth is not null;
    }

    private void RebuildDays(int month)
    {
        Days.Clear();
        int max = DaysInMonth(month);
        for (int d = 1; d <= max; d++)
            Days.Add(new DayCell(d) { IsSelected = d == SelectedDay.GetValueOrDefault() && SelectedDay is not null });
    }

    private void UpdateLabel()
    {
        // CanConfirm is true only in the last branch: month 3 with day 5 gives "March 5", and
        // month 3 with no day gives "March — pick a day".
        if (SelectedMonth is not { } m) { SelectedLabel = "Pick a month, then a day"; CanConfirm = false; return; }
        if (SelectedDay is not { } d)   { SelectedLabel = $"{MonthNames[m - 1]} — pick a day"; CanConfirm = false; return; }
        SelectedLabel = $"{MonthNames[m - 1]} {d}";
        CanConfirm = true;
    }

    private static int DaysInMonth(int month) => month switch
    {
        2 => 29,
        4 or 6 or 9 or 11 => 30,
        _ => 31
    };

    partial void OnSelectedMonthChanged(int? value)
    {
        // Null or out-of-range values leave the chips, days and label unchanged.
        if (value is not { } m || m < 1 || m > 12) return;
        SyncMonthSelection();
        RebuildDays(value.Value);
        // Example: day 31 is chosen and the month then becomes 4, which has 30 days, so the day is
        // cleared. Clearing it also triggers OnSelectedDayChanged.
        if (SelectedDay is { } d && d > DaysInMonth(value.Value))
            SelectedDay = null;
        UpdateLabel();
    }

    partial void OnSelectedDayChanged(int? value) => UpdateLabel();
}

public partial class MonthChip : ObservableObject
{
    public MonthChip(int month, string shortName, string fullName)
    {
        Month = month;
        ShortName = shortName;
        FullName = fullName;
    }

    public int    Month     { get; }
    public string ShortName { get; }
    public string FullName  { get; }

    [ObservableProperty] private bool _isSelected;
}

public partial class DayCell : ObservableObject
{
    public DayCell(int day) { Day = day; }
    public int Day { get; }
    /// <summary>
    /// The invariant culture keeps the digits the same whatever the device locale.
    /// </summary>
    public string Label => Day.ToString(System.Globalization.CultureInfo.InvariantCulture);
    [ObservableProperty] private bool _isSelected;
}
