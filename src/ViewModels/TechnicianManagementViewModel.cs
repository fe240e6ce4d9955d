/*
 * Lets an admin list, add, edit and delete technicians and manage their phone app access. Load
 * builds cards from copies of the stored technicians; choosing one fires OnSelectedChanged, which
 * fills the Edit* fields, SkillPicks and WorkDays through FillEditor. SaveSelected builds a new
 * definition from those editor fields and hands it to the settings service, then reloads with the
 * same Id so the selection survives. Nothing reaches the stored settings until UpdateTechnician or
 * DeleteTechnician is called. The phone app staff list comes separately from the POS API client,
 * and toggling a row writes straight to that API.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.ViewModels;

public partial class TechnicianManagementViewModel : PageViewModelBase
{
    private readonly ISettingsService _settings;
    private readonly ISalonCheckinPosApiClient _api;

    public ObservableCollection<TechnicianAdminCard> Technicians { get; } = new();
    public ObservableCollection<TechnicianWorkDayRow> WorkDays { get; } = new();
    /// <summary>Categories the selected technician can do (stored in Skills by category id).</summary>
    public ObservableCollection<CategoryChip> SkillPicks { get; } = new();
    public ObservableCollection<PhoneAppStaffRow> PhoneAppStaff { get; } = new();

    [ObservableProperty] private TechnicianAdminCard? _selected;
    [ObservableProperty] private string _editName = string.Empty;
    [ObservableProperty] private string _editPhotoPath = string.Empty;
    /// <summary>
    /// Kept as text for the editor box; it is parsed only when saving.
    /// </summary>
    [ObservableProperty] private string _editSpeedRating = "0";
    [ObservableProperty] private bool _editActive = true;
    [ObservableProperty] private bool _editOffToday;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _phoneAppStatus = string.Empty;

    public TechnicianManagementViewModel(ISettingsService settings, ISalonCheckinPosApiClient api)
    {
        _settings = settings;
        _api = api;
        Title = "Technicians";
        Subtitle = "Staff, photos, skills and working days";
    }

    /// <summary>Lists copies of the stored technicians; a non-empty keepId reselects that one.</summary>
    public void Load(string? keepId = null)
    {
        // Cards hold clones, so editing a card never changes the stored technician before a save.
        Technicians.Clear();
        foreach (var t in _settings.Current.Technicians.OrderBy(x => x.Name))
            Technicians.Add(new TechnicianAdminCard { Tech = Clone(t) });

        // keepId picks one of three paths. null means a fresh visit: nothing is selected, Status
        // is cleared and phone staff reload. An empty string (after a delete) also selects nothing
        // but keeps Status and the staff list. Any other Id reselects that technician, or nothing
        // if it is gone.
        Selected = keepId is { Length: > 0 } ? Technicians.FirstOrDefault(c => c.Tech.Id == keepId) : null;
        // Needed because OnSelectedChanged fills the editor only for a non-null card, and setting
        // an already-null Selected to null raises no change; without it, stale edit fields would
        // remain.
        if (Selected is null)
            FillEditor(null);
        if (keepId is null)
        {
            Status = string.Empty;
            // Executing the async command starts the staff load without awaiting it, so Load
            // returns before the list arrives.
            LoadPhoneAppStaffCommand.Execute(null);
        }
    }

    [RelayCommand]
    private void AddNew()
    {
        // The new technician's week is built from the salon's opening hours, so each day starts
        // with the salon's shift.
        var (open, close) = TechnicianWorkSchedule.ParseSalonHours(_settings.Current.SalonHours);
        var tech = new TechnicianDefinition
        {
            Name = "New Technician",
            PhotoPath = string.Empty,
            Skills = new List<string>(),
            Active = true,
            IsAvailable = true,
            WorkDays = TechnicianWorkSchedule.EnsureWeek(null, open, close)
        };
        _settings.UpdateTechnician(tech);
        // Reloading with the new Id selects it and fills the editor. Status is set after Load so
        // the message isn't lost.
        Load(tech.Id);
        Status = "Technician added.";
    }

    [RelayCommand]
    private void BrowsePhoto()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp",
            Title = "Select technician photo"
        };

        // ShowDialog returns true only when a file was picked; on cancel the current path stays.
        if (dialog.ShowDialog() == true)
            EditPhotoPath = dialog.FileName;
    }

    [RelayCommand]
    private void SaveSelected()
    {
        if (Selected is null)
        {
            Status = "Select a technician from the list first.";
            return;
        }

        var name = EditName.Trim();
        if (name.Length == 0)
        {
            Status = "Name is required.";
            return;
        }

        // Works on another copy so a failed save leaves the listed card unchanged.
        var tech = Clone(Selected.Tech);
        tech.Name = name;
        tech.PhotoPath = EditPhotoPath.Trim();
        tech.Active = EditActive;
        tech.OffToday = EditOffToday;
        // A rating that doesn't parse as an int keeps the old rating. Next, skills matching any
        // chip are dropped and the ticked chip ids appended. Example: stored ["Nails","x1"], chip
        // Nails (id n1) unticked, chip Hair (id h1) ticked gives ["x1","h1"].
        if (int.TryParse(EditSpeedRating, out var speed))
            tech.SpeedRating = speed;
        // Skills that match no category here (e.g. names from the cloud) are kept as they were.
        tech.Skills = tech.Skills
            .Where(s => !SkillPicks.Any(p => MatchesSkill(p, s)))
            .Concat(SkillPicks.Where(p => p.IsSelected).Select(p => p.Id))
            .ToList();
        tech.WorkDays = WorkDays.Select(ToDefinition).ToList();

        // If UpdateTechnician throws, the editor keeps the typed values and the message is shown
        // instead.
        try
        {
            _settings.UpdateTechnician(tech);
            Load(tech.Id);
            Status = "Saved.";
        }
        catch (Exception ex)
        {
            Status = "Could not save: " + ex.Message;
        }
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        if (Selected is null) return;
        _settings.DeleteTechnician(Selected.Tech.Id);
        // An empty keepId clears the selection and the editor without wiping Status, so "Deleted."
        // set next stays.
        Load(string.Empty);
        Status = "Deleted.";
    }

    [RelayCommand]
    private async Task LoadPhoneAppStaffAsync()
    {
        PhoneAppStatus = "Loading phone app staff…";
        // ConfigureAwait(true) resumes on the calling context, where the bound PhoneAppStaff
        // collection is changed.
        var rows = await _api.ListStaffMobileAsync().ConfigureAwait(true);
        PhoneAppStaff.Clear();
        foreach (var r in rows)
        {
            PhoneAppStaff.Add(new PhoneAppStaffRow
            {
                Name = r.Name ?? string.Empty,
                Phone = r.Phone ?? string.Empty,
                PhoneMasked = MaskPhone(r.Phone),
                Role = string.IsNullOrWhiteSpace(r.Role) ? "Technician" : r.Role,
                Blocked = r.Blocked
            });
        }

        // An empty result gives the cloud-account hint; three rows give "3 staff on the phone
        // app."
        PhoneAppStatus = PhoneAppStaff.Count == 0
            ? "No phone app staff found (needs the salon's cloud account)."
            : $"{PhoneAppStaff.Count} staff on the phone app.";
    }

    /// <summary>Allows a blocked row or revokes an allowed one.</summary>
    [RelayCommand]
    private async Task TogglePhoneAppAccessAsync(PhoneAppStaffRow? row)
    {
        if (row is null) return;
        // Flips the current state: a row with Blocked false is sent with revoke true, and a
        // blocked row is sent with revoke false to allow it.
        var revoke = !row.Blocked;
        var ok = await _api.SetStaffMobileAccessAsync(row.Phone, row.Name, revoke).ConfigureAwait(true);
        // Blocked changes only when the API reports success, so on failure the row still shows its
        // old state.
        if (ok)
            row.Blocked = revoke;
        PhoneAppStatus = ok
            ? $"{row.Name}: {row.StatusLabel}."
            : $"Could not change phone app access for {row.Name}.";
    }

    [RelayCommand]
    private void Back()
    {
        App?.ReturnFromSetupChild();
    }

    /// <summary>
    /// Hook called by the generated Selected setter when the selection changes.
    /// </summary>
    partial void OnSelectedChanged(TechnicianAdminCard? value)
    {
        if (value is not null)
            FillEditor(value.Tech);
    }

    private void FillEditor(TechnicianDefinition? tech)
    {
        EditName = tech?.Name ?? string.Empty;
        EditPhotoPath = tech?.PhotoPath ?? string.Empty;
        EditSpeedRating = (tech?.SpeedRating ?? 0).ToString();
        EditActive = tech?.Active ?? true;
        EditOffToday = tech?.OffToday ?? false;

        SkillPicks.Clear();
        WorkDays.Clear();
        // With no technician the editor stays at the defaults set above, with no skill chips and
        // no days.
        if (tech is null) return;

        foreach (var c in _settings.Current.Categories.OrderBy(x => x.SortOrder))
        {
            var chip = new CategoryChip { Id = c.Id, Name = c.Name, Icon = c.Icon };
            // A chip is ticked if any stored skill equals its id or its name, ignoring case.
            chip.IsSelected = tech.Skills.Any(s => MatchesSkill(chip, s));
            SkillPicks.Add(chip);
        }

        var (open, close) = TechnicianWorkSchedule.ParseSalonHours(_settings.Current.SalonHours);
        // EnsureWeek fills in the rows for the technician's week; default times come from the
        // salon hours.
        foreach (var d in TechnicianWorkSchedule.EnsureWeek(tech.WorkDays, open, close))
        {
            TechnicianWorkSchedule.TryParseTime(d.Open, out var o);
            TechnicianWorkSchedule.TryParseTime(d.Close, out var c);
            WorkDays.Add(new TechnicianWorkDayRow
            {
                Day = (DayOfWeek)d.Day,
                DayLabel = TechnicianWorkSchedule.DayLabel((DayOfWeek)d.Day),
                Working = d.Working,
                OpenText = TechnicianWorkSchedule.FormatAmPm(o),
                CloseText = TechnicianWorkSchedule.FormatAmPm(c)
            });
        }
    }

    /// <summary>Unreadable times fall back to the default shift rather than failing the save.</summary>
    private static TechnicianWorkDayDefinition ToDefinition(TechnicianWorkDayRow row) => new()
    {
        Day = (int)row.Day,
        Working = row.Working,
        Open = TechnicianWorkSchedule.Format(
            TechnicianWorkSchedule.TryParseTime(row.OpenText, out var o) ? o : TechnicianWorkSchedule.DefaultOpen),
        Close = TechnicianWorkSchedule.Format(
            TechnicianWorkSchedule.TryParseTime(row.CloseText, out var c) ? c : TechnicianWorkSchedule.DefaultClose)
    };

    /// <summary>A skill entry may hold the category id or its name (as TechnicianService reads it).</summary>
    private static bool MatchesSkill(CategoryChip chip, string skill) =>
        skill.Equals(chip.Id, StringComparison.OrdinalIgnoreCase) ||
        skill.Equals(chip.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps digits only and shows the last four. For example, "(555) 123-4567" gives "•••4567",
    /// "123" stays "123" and null gives "".
    /// </summary>
    private static string MaskPhone(string? phone)
    {
        var digits = new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length <= 4 ? digits : "•••" + digits[^4..];
    }

    /// <summary>
    /// Skills and WorkDays get new lists and new day objects, so changing the copy never changes
    /// the stored definition.
    /// </summary>
    private static TechnicianDefinition Clone(TechnicianDefinition t) => new()
    {
        Id = t.Id,
        Name = t.Name,
        PhotoPath = t.PhotoPath,
        Skills = t.Skills.ToList(),
        Active = t.Active,
        OffToday = t.OffToday,
        IsAvailable = t.IsAvailable,
        EstimatedWaitMinutes = t.EstimatedWaitMinutes,
        SpeedRating = t.SpeedRating,
        WorkDays = t.WorkDays.Select(d => new TechnicianWorkDayDefinition
        {
            Day = d.Day,
            Working = d.Working,
            Open = d.Open,
            Close = d.Close
        }).ToList()
    };
}
