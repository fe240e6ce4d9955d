/*
 * Lets staff edit the upsell list kept in settings. Load copies each stored upsell into Upsells,
 * sorted by name. Selecting an item fills the Edit text fields. Each command writes a copy back
 * through the settings service and then calls Load, which rebuilds the list and clears the
 * selection. AddNew is the only command that reselects afterwards, by Id, so a new upsell opens
 * straight into editing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.State;
using System.Collections.ObjectModel;
using System.Linq;

namespace SalonCheckin.ViewModels;

public partial class UpsellManagementViewModel : PageViewModelBase
{
    private readonly ISettingsService _settings;

    public ObservableCollection<UpsellDefinition> Upsells { get; } = new();

    [ObservableProperty] private UpsellDefinition? _selected;
    [ObservableProperty] private string _editName = string.Empty;
    [ObservableProperty] private string _editPrice = "0";
    [ObservableProperty] private string _editMinutes = "10";
    [ObservableProperty] private string _editCategory = "Pedicure";
    [ObservableProperty] private string _editDescription = string.Empty;
    [ObservableProperty] private bool _editPremium;
    [ObservableProperty] private string _status = string.Empty;

    public UpsellManagementViewModel(ISettingsService settings)
    {
        _settings = settings;
        Title = "Upsells";
        Subtitle = "Optional upgrades after a service — skip if you only need the main menu";
    }

    public void Load()
    {
        Upsells.Clear();
        // Items are clones, so edits to list entries reach settings only through UpdateUpsell.
        foreach (var u in _settings.Current.Upsells.OrderBy(x => x.Name))
            Upsells.Add(Clone(u));
        Selected = null;
        Status = string.Empty;
    }

    [RelayCommand]
    private void AddNew()
    {
        var u = new UpsellDefinition
        {
            Name = "New Upsell",
            Price = 10,
            ExtraMinutes = 10,
            Category = "Pedicure",
            Description = "",
            Active = true
        };
        _settings.UpdateUpsell(u);
        Load();
        // Load replaced the items with clones, so the new entry is found by Id; with no match
        // Selected stays null.
        Selected = Upsells.FirstOrDefault(x => x.Id == u.Id);
        Status = "Upsell added.";
    }

    [RelayCommand]
    private void SaveSelected()
    {
        if (Selected is null) return;
        // Unparsable input keeps the stored value, so a price of "abc" leaves 10 unchanged;
        // parsing follows the current culture.
        if (!decimal.TryParse(EditPrice, out var price)) price = Selected.Price;
        if (!int.TryParse(EditMinutes, out var minutes)) minutes = Selected.ExtraMinutes;

        // Selected is a list-owned clone, so changing it here touches settings only through the
        // copy sent below.
        Selected.Name = EditName.Trim();
        Selected.Price = price;
        Selected.ExtraMinutes = minutes;
        Selected.Category = EditCategory.Trim();
        Selected.Description = EditDescription.Trim();
        Selected.IsPremium = EditPremium;
        _settings.UpdateUpsell(Clone(Selected));
        // Load sets Selected to null, but OnSelectedChanged ignores null, so the edit fields keep
        // showing the saved values.
        Load();
        Status = "Saved.";
    }

    [RelayCommand]
    private void ToggleActive()
    {
        if (Selected is null) return;
        Selected.Active = !Selected.Active;
        _settings.UpdateUpsell(Clone(Selected));
        Load();
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        if (Selected is null) return;
        _settings.DeleteUpsell(Selected.Id);
        Load();
        Status = "Deleted.";
    }

    [RelayCommand]
    private void Back() => App?.TransitionTo(AppState.SettingsDashboard, animate: false);

    /// <summary>
    /// Builds a new instance with every field copied, so list items and stored settings never share
    /// an object.
    /// </summary>
    private static UpsellDefinition Clone(UpsellDefinition u) => new()
    {
        Id = u.Id,
        Name = u.Name,
        Price = u.Price,
        ExtraMinutes = u.ExtraMinutes,
        Category = u.Category,
        Description = u.Description,
        IsPremium = u.IsPremium,
        Active = u.Active
    };

    partial void OnSelectedChanged(UpsellDefinition? value)
    {
        if (value is null) return;
        EditName = value.Name;
        // "0.##" drops trailing zeros, so 12.50 shows as "12.5" and 10 shows as "10".
        EditPrice = value.Price.ToString("0.##");
        EditMinutes = value.ExtraMinutes.ToString();
        EditCategory = value.Category;
        EditDescription = value.Description;
        EditPremium = value.IsPremium;
    }
}
