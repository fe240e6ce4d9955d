/*
 * Loads one day's check-in records from storage, keeps a single record per ticket, and shows them
 * newest first with search and dropdown filters plus client and revenue totals that leave out
 * cancelled check-ins. A date change reloads from storage, while search and filter changes only
 * re-filter the cached raw list in memory. Admin mode allows any date and lets records be edited
 * or cancelled. Staff reprint mode pins the date to today and blocks editing and cancelling,
 * leaving reprint. Edits are staged in the Edit* properties against the current settings catalog,
 * written onto the record and to storage, and then the day is reloaded.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Models;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.State;

namespace SalonCheckin.ViewModels;

public partial class DailyCheckInsViewModel : PageViewModelBase
{
    /// <summary>
    /// Sentinel that heads every filter list; IsAll treats it, in any letter case, or a blank value
    /// as no filter.
    /// </summary>
    private const string AllFilter = "All";

    private readonly ISettingsService _settings;
    private readonly ICheckInStorageService _checkInStorage;
    private readonly ITicketService _tickets;

    /// <summary>
    /// Both flags derive from IsStaffReprintMode and have no backing field, so
    /// OnIsStaffReprintModeChanged raises their change notifications by hand.
    /// </summary>
    public bool AllowDateChange => !IsStaffReprintMode;
    public bool CanManageRecords => !IsStaffReprintMode;

    [ObservableProperty]
    private DateTime _selectedDate = SalonClock.Today;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _selectedTechnician = AllFilter;

    [ObservableProperty]
    private string _selectedService = AllFilter;

    [ObservableProperty]
    private string _selectedCategory = AllFilter;

    [ObservableProperty]
    private string _selectedStatus = AllFilter;

    [ObservableProperty]
    private int _summaryClientCount;

    [ObservableProperty]
    private decimal _summaryRevenue;

    [ObservableProperty]
    private decimal _summaryUpsellRevenue;

    [ObservableProperty]
    private string _dailyStatus = string.Empty;

    [ObservableProperty]
    private bool _isEditDialogOpen;

    [ObservableProperty]
    private CheckInRecord? _editingRecord;

    [ObservableProperty]
    private ServiceDefinition? _editSelectedService;

    [ObservableProperty]
    private TechnicianDefinition? _editSelectedTechnician;

    [ObservableProperty]
    private decimal _editTotalPrice;

    [ObservableProperty]
    private int _editTotalDuration;

    [ObservableProperty]
    private bool _isStaffReprintMode;

    /// <summary>
    /// Screen that Back returns to: EnterStaffReprint sets RouteChoice and EnterAdminMode sets
    /// SalonInfo.
    /// </summary>
    private AppState _returnState = AppState.SalonInfo;

    /// <summary>
    /// Deduplicated records for the loaded day; filtering runs over this list so a filter change
    /// never touches storage, and each successful load replaces it.
    /// </summary>
    private List<CheckInRecord> _rawDailyRecords = new();

    public ObservableCollection<CheckInRecord> DailyRecords { get; } = new();
    public ObservableCollection<string> TechnicianFilterOptions { get; } = new();
    public ObservableCollection<string> CategoryFilterOptions { get; } = new();
    public ObservableCollection<string> ServiceFilterOptions { get; } = new();
    public ObservableCollection<string> StatusFilterOptions { get; } = new();
    public ObservableCollection<ServiceDefinition> EditServiceOptions { get; } = new();
    public ObservableCollection<TechnicianDefinition> EditTechnicianOptions { get; } = new();
    public ObservableCollection<UpsellPick> EditUpsellPicks { get; } = new();

    public DailyCheckInsViewModel(
        ISettingsService settings,
        ICheckInStorageService checkInStorage,
        ITicketService tickets)
    {
        _settings = settings;
        _checkInStorage = checkInStorage;
        _tickets = tickets;
        Title = "Daily Check-Ins";
        Subtitle = "Today’s clients, tickets, and revenue";
        // Status options are fixed here from CheckInStatuses.All, unlike the other filter lists,
        // which RebuildFilterOptions refills from each load.
        StatusFilterOptions.Add(AllFilter);
        foreach (var status in CheckInStatuses.All)
            StatusFilterOptions.Add(status);
    }

    public void EnterStaffReprint()
    {
        // The mode is set before the date so OnSelectedDateChanged already applies the today-only
        // rule; the generated setters raise their handlers only on a real change, so the date
        // reloads only if it moves and each filter reset re-filters the current list.
        IsStaffReprintMode = true;
        _returnState = AppState.RouteChoice;
        SelectedDate = SalonClock.Today;
        SearchText = string.Empty;
        SelectedTechnician = AllFilter;
        SelectedService = AllFilter;
        SelectedCategory = AllFilter;
        SelectedStatus = AllFilter;
        IsEditDialogOpen = false;
        Title = "Today's tickets";
        Subtitle = "Search by name, phone, or ticket number. Reprint if the paper was lost.";
    }

    public void EnterAdminMode()
    {
        // Date, search and filters are left as they were, unlike EnterStaffReprint.
        IsStaffReprintMode = false;
        _returnState = AppState.SalonInfo;
        Title = "Daily Check-Ins";
        Subtitle = "Today’s clients, tickets, and revenue";
    }

    public void Load()
    {
        // Executing the async command starts the load without awaiting it, so the list fills in
        // after this returns.
        LoadDailyRecordsCommand.Execute(null);
    }

    partial void OnSelectedDateChanged(DateTime value)
    {
        // Any other date is pushed back to today; that assignment re-enters this handler with
        // today, which passes the check and loads, and the return stops the outer call from
        // loading a second time.
        if (IsStaffReprintMode)
        {
            var today = SalonClock.Today;
            if (value.Date != today)
            {
                SelectedDate = today;
                return;
            }
        }

        LoadDailyRecordsCommand.Execute(null);
    }

    /// <summary>
    /// Search and filter changes only re-filter the cached records.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyDailyFilters();

    partial void OnSelectedTechnicianChanged(string value) => ApplyDailyFilters();

    partial void OnSelectedServiceChanged(string value) => ApplyDailyFilters();

    partial void OnSelectedCategoryChanged(string value) => ApplyDailyFilters();

    partial void OnSelectedStatusChanged(string value) => ApplyDailyFilters();

    /// <summary>
    /// Only the service changes the totals here; upsell toggles recalculate through the handler
    /// attached in RefreshEditCatalog, and the technician has no effect on price or duration.
    /// </summary>
    partial void OnEditSelectedServiceChanged(ServiceDefinition? value) => RecalculateEditTotals();

    partial void OnIsStaffReprintModeChanged(bool value)
    {
        OnPropertyChanged(nameof(AllowDateChange));
        OnPropertyChanged(nameof(CanManageRecords));
    }

    [RelayCommand]
    private void Back()
    {
        App?.TransitionTo(_returnState, false);
    }

    [RelayCommand]
    private async Task LoadDailyRecordsAsync()
    {
        // In reprint mode the day is today whatever SelectedDate holds; correcting SelectedDate
        // raises OnSelectedDateChanged, which starts a further load of the same day.
        var day = IsStaffReprintMode ? SalonClock.Today : SelectedDate.Date;
        if (SelectedDate.Date != day)
            SelectedDate = day;

        try
        {
            // Filter options are rebuilt before filtering so stale selections fall back to All
            // first; each such reset also runs ApplyDailyFilters through its change handler.
            _rawDailyRecords = DeduplicateByTicket(
                await _checkInStorage.LoadRecords(day));

            RebuildFilterOptions();
            ApplyDailyFilters();
            // The count is of the deduplicated day, not of the filtered rows, shown with a short
            // weekday, month and day.
            DailyStatus = $"{_rawDailyRecords.Count} check-in(s) for {day:ddd, MMM d}";
        }
        catch (Exception ex)
        {
            // On failure the previous raw list, filter options and totals stay in place.
            DailyStatus = "Could not load check-ins: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ApplyDailyFilters()
    {
        // Filters are combined with AND, each skipped when its selection is All or blank; search
        // is a trimmed, case-insensitive substring match on name, phone or ticket number, so "
        // 0412 " matches ticket "A-0412".
        IEnumerable<CheckInRecord> query = _rawDailyRecords;

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var term = SearchText.Trim();
            query = query.Where(r =>
                r.CustomerName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                r.CustomerPhone.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                r.TicketNumber.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        if (!IsAll(SelectedTechnician))
            query = query.Where(r => r.SelectedTechnician.Equals(SelectedTechnician, StringComparison.OrdinalIgnoreCase));

        if (!IsAll(SelectedCategory))
            query = query.Where(r => r.Category.Equals(SelectedCategory, StringComparison.OrdinalIgnoreCase));

        if (!IsAll(SelectedService))
            query = query.Where(r => r.SelectedService.Equals(SelectedService, StringComparison.OrdinalIgnoreCase));

        if (!IsAll(SelectedStatus))
            query = query.Where(r => r.Status.Equals(SelectedStatus, StringComparison.OrdinalIgnoreCase));

        var filtered = query
            .OrderByDescending(r => r.Timestamp)
            .ToList();

        // Clearing and re-adding keeps the same collection instance the view is bound to.
        DailyRecords.Clear();
        foreach (var record in filtered)
            DailyRecords.Add(record);

        // Cancelled rows still appear in the list but are left out of the totals: filtered rows
        // priced 40, 25 and 30 with the 25 cancelled give 2 clients and 70 revenue.
        var counted = filtered
            .Where(r => !r.Status.Equals("Cancelled", StringComparison.OrdinalIgnoreCase))
            .ToList();

        SummaryClientCount = counted.Count;
        SummaryRevenue = counted.Sum(r => r.TotalPrice);
        SummaryUpsellRevenue = counted.Sum(r => r.UpsellRevenue);
    }

    [RelayCommand]
    private async Task ReprintTicketAsync(CheckInRecord? record)
    {
        // No CanManageRecords check, so reprinting works in both modes.
        if (record == null)
            return;

        try
        {
            DailyStatus = "Reprint " + record.TicketNumber + "…";
            await _tickets.ReprintTicketAsync(record, null);
            // The ticket service records a printer failure instead of throwing it.
            var printer = _settings.Current.PrinterSettings;
            // The status string is compared case-sensitively against "Failed".
            DailyStatus = printer.LastPrintStatus == "Failed"
                ? "Reprint failed: " + printer.LastPrintError
                : "Reprinted " + record.TicketNumber + ".";
        }
        catch (Exception ex)
        {
            DailyStatus = "Reprint failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private void EditRecord(CheckInRecord? record)
    {
        if (!CanManageRecords || record == null)
            return;

        // Both guards only set a message or return; the dialog is never opened for a cancelled
        // record.
        if (record.Status.Equals("Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            DailyStatus = "Cancelled check-ins cannot be edited.";
            return;
        }

        EditingRecord = record;
        // The catalog is rebuilt from current settings each time, so only active entries are
        // offered; a record whose service or technician is no longer active or matches no name
        // gets null here, and saving is refused until one is picked.
        RefreshEditCatalog();
        EditSelectedService = EditServiceOptions.FirstOrDefault(s =>
            s.Name.Equals(record.SelectedService, StringComparison.OrdinalIgnoreCase));
        EditSelectedTechnician = EditTechnicianOptions.FirstOrDefault(t =>
            t.Name.Equals(record.SelectedTechnician, StringComparison.OrdinalIgnoreCase));

        // Upsells are matched by name ignoring case; stored upsells with no active catalog entry
        // are not carried into the dialog and would be dropped on save.
        var selectedUpsells = new HashSet<string>(record.SelectedUpsells, StringComparer.OrdinalIgnoreCase);
        foreach (var pick in EditUpsellPicks)
            pick.IsSelected = selectedUpsells.Contains(pick.Name);

        // Called explicitly because EditSelectedService may end up unchanged, in which case its
        // change handler does not run.
        RecalculateEditTotals();
        IsEditDialogOpen = true;
    }

    [RelayCommand]
    private void CloseEditDialog()
    {
        // The Edit* selections are left behind; the next EditRecord overwrites them.
        IsEditDialogOpen = false;
        EditingRecord = null;
    }

    [RelayCommand]
    private async Task SaveEditRecordAsync()
    {
        if (!CanManageRecords)
            return;

        if (EditingRecord == null || EditSelectedService == null || EditSelectedTechnician == null)
        {
            DailyStatus = "Select a service and technician before saving.";
            return;
        }

        // Recalculated again so the saved totals match the selections at the moment of saving.
        RecalculateEditTotals();

        EditingRecord.SelectedService = EditSelectedService.Name;
        // The category name is looked up in settings by the service's CategoryId and becomes empty
        // when no category has that id.
        EditingRecord.Category = ResolveCategoryName(EditSelectedService);
        EditingRecord.SelectedTechnician = EditSelectedTechnician.Name;
        EditingRecord.SelectedUpsells = EditUpsellPicks
            .Where(p => p.IsSelected)
            .Select(p => p.Name)
            .ToList();
        EditingRecord.TotalPrice = EditTotalPrice;
        // The sum of the selected upsell prices, which equals EditTotalPrice minus the service
        // price.
        EditingRecord.UpsellRevenue = EditUpsellPicks.Where(p => p.IsSelected).Sum(p => p.Price);
        EditingRecord.TotalDuration = EditTotalDuration;

        try
        {
            await _checkInStorage.UpdateRecord(EditingRecord);
            IsEditDialogOpen = false;
            EditingRecord = null;
            // Reloading from storage rebuilds deduplication, filter options and totals, and the
            // message set afterwards replaces the count message the reload writes.
            await LoadDailyRecordsAsync();
            DailyStatus = "Check-in updated.";
        }
        catch (Exception ex)
        {
            DailyStatus = "Update failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task CancelRecordAsync(CheckInRecord? record)
    {
        if (!CanManageRecords || record == null)
            return;

        if (record.Status.Equals("Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            DailyStatus = "Already cancelled.";
            return;
        }

        // Blocking WPF confirmation; any answer other than Yes leaves the record untouched.
        var confirm = System.Windows.MessageBox.Show(
            $"Cancel ticket {record.TicketNumber} for {record.CustomerName}?",
            "Cancel check-in",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (confirm != System.Windows.MessageBoxResult.Yes)
            return;

        // Status is changed before the storage call, and set back if the update throws.
        var previousStatus = record.Status;
        record.Status = "Cancelled";
        try
        {
            await _checkInStorage.UpdateRecord(record);
            // Only re-filters: the same record instance is in the raw list, so its new status
            // removes it from the totals without a reload.
            ApplyDailyFilters();
            DailyStatus = "Cancelled " + record.TicketNumber + ".";
        }
        catch (Exception ex)
        {
            record.Status = previousStatus;
            DailyStatus = "Cancel failed: " + ex.Message;
        }
    }

    private void RebuildFilterOptions()
    {
        // Each list gets All first, then the non-blank values, distinct ignoring case, sorted.
        void Rebuild(ObservableCollection<string> target, IEnumerable<string> values)
        {
            target.Clear();
            target.Add(AllFilter);
            foreach (var value in values
                         .Where(s => !string.IsNullOrWhiteSpace(s))
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(s => s))
            {
                target.Add(value);
            }
        }

        Rebuild(TechnicianFilterOptions, _rawDailyRecords.Select(r => r.SelectedTechnician));
        Rebuild(CategoryFilterOptions, _rawDailyRecords.Select(r => r.Category));
        Rebuild(ServiceFilterOptions, _rawDailyRecords.Select(r => r.SelectedService));

        // A selection missing from the rebuilt list resets to All; Contains here compares exactly,
        // so a selection differing only in letter case also resets.
        if (string.IsNullOrWhiteSpace(SelectedTechnician) || !TechnicianFilterOptions.Contains(SelectedTechnician))
            SelectedTechnician = AllFilter;
        if (string.IsNullOrWhiteSpace(SelectedCategory) || !CategoryFilterOptions.Contains(SelectedCategory))
            SelectedCategory = AllFilter;
        if (string.IsNullOrWhiteSpace(SelectedService) || !ServiceFilterOptions.Contains(SelectedService))
            SelectedService = AllFilter;
        if (string.IsNullOrWhiteSpace(SelectedStatus) || !StatusFilterOptions.Contains(SelectedStatus))
            SelectedStatus = AllFilter;
    }

    private void RefreshEditCatalog()
    {
        var settings = _settings.Current;

        EditServiceOptions.Clear();
        // Only active entries are listed; services follow SortOrder and then name, technicians and
        // upsells follow name.
        foreach (var service in settings.Services
                     .Where(x => x.Active)
                     .OrderBy(x => x.SortOrder)
                     .ThenBy(x => x.Name))
        {
            EditServiceOptions.Add(service);
        }

        EditTechnicianOptions.Clear();
        foreach (var tech in settings.Technicians
                     .Where(x => x.Active)
                     .OrderBy(x => x.Name))
        {
            EditTechnicianOptions.Add(tech);
        }

        EditUpsellPicks.Clear();
        foreach (var upsell in settings.Upsells
                     .Where(x => x.Active)
                     .OrderBy(x => x.Name))
        {
            var pick = new UpsellPick
            {
                Id = upsell.Id,
                Name = upsell.Name,
                Price = upsell.Price,
                ExtraMinutes = upsell.ExtraMinutes,
                IsSelected = false
            };
            // Each new pick hooks its IsSelected changes to the totals, so ticking an upsell
            // updates price and duration at once.
            pick.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(UpsellPick.IsSelected))
                    RecalculateEditTotals();
            };
            EditUpsellPicks.Add(pick);
        }
    }

    private void RecalculateEditTotals()
    {
        // A missing service counts as zero: service 35 at 45 minutes with upsells 10/15 and 5/0
        // selected gives 50 and 60 minutes.
        decimal basePrice = EditSelectedService?.Price ?? 0;
        int baseDuration = EditSelectedService?.DurationMinutes ?? 0;
        decimal upsellPrice = EditUpsellPicks.Where(p => p.IsSelected).Sum(p => p.Price);
        int upsellDuration = EditUpsellPicks.Where(p => p.IsSelected).Sum(p => p.ExtraMinutes);
        EditTotalPrice = basePrice + upsellPrice;
        EditTotalDuration = baseDuration + upsellDuration;
    }

    private string ResolveCategoryName(ServiceDefinition service)
    {
        var category = _settings.Current.Categories
            .FirstOrDefault(c => c.Id == service.CategoryId);
        return category?.Name ?? string.Empty;
    }

    private static bool IsAll(string value) =>
        string.IsNullOrWhiteSpace(value) || value.Equals(AllFilter, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Records are grouped by trimmed ticket number, or by Id when the ticket is blank, ignoring
    /// case; each group keeps its highest ScoreRecord, with ties going to the latest Timestamp. Two
    /// "A12" records, an earlier one with service and technician (score 6) and a later one with
    /// only a phone (score 1), keep the earlier.
    /// </summary>
    private static List<CheckInRecord> DeduplicateByTicket(IEnumerable<CheckInRecord> records)
    {
        return records
            .GroupBy(r =>
            {
                if (!string.IsNullOrWhiteSpace(r.TicketNumber))
                    return r.TicketNumber.Trim();
                return r.Id;
            }, StringComparer.OrdinalIgnoreCase)
            .Select(g => g
                .OrderByDescending(ScoreRecord)
                .ThenByDescending(r => r.Timestamp)
                .First())
            .OrderByDescending(r => r.Timestamp)
            .ToList();
    }

    /// <summary>
    /// A service counts 4, a technician 2, and a phone, a real name and a positive price 1 each,
    /// for at most 9; technician, phone, name and price together (5) outrank a service alone (4).
    /// </summary>
    private static int ScoreRecord(CheckInRecord r)
    {
        var score = 0;
        if (!string.IsNullOrWhiteSpace(r.SelectedService))
            score += 4;
        if (!string.IsNullOrWhiteSpace(r.SelectedTechnician))
            score += 2;
        if (!string.IsNullOrWhiteSpace(r.CustomerPhone))
            score += 1;
        // Placeholder names "Walk-in" and "Guest" do not count as a real name.
        if (!string.IsNullOrWhiteSpace(r.CustomerName) &&
            !r.CustomerName.Equals("Walk-in", StringComparison.OrdinalIgnoreCase) &&
            !r.CustomerName.Equals("Guest", StringComparison.OrdinalIgnoreCase))
            score += 1;
        if (r.TotalPrice > 0)
            score += 1;
        return score;
    }

    public sealed partial class UpsellPick : ObservableObject
    {
        /// <summary>
        /// Observable so the handler hooked in RefreshEditCatalog sees toggles; the other
        /// properties are set once from the upsell definition when the pick is built.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected;

        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public int ExtraMinutes { get; set; }
    }
}
