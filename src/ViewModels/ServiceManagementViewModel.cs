/*
 * Backs a settings page for editing salon services. Load copies the categories, the upsells and
 * cloned services out of the settings service. Picking a service fills the Edit fields and two
 * upsell checklists. Each command writes a fresh clone back through the settings service and then
 * reloads, so the items on screen are never the stored objects themselves. Reloading with a
 * service id reselects that service's new copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.ViewModels;

public partial class UpsellPickItem : ObservableObject
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Observable so that a bound checkbox change is seen; SaveSelected later reads this flag back
    /// to collect the chosen ids.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}

public partial class ServiceManagementViewModel : PageViewModelBase
{
    private readonly ISettingsService _settings;

    /// <summary>
    /// Holds clones of the stored services, so edits to an item stay local until a command stores
    /// them.
    /// </summary>
    public ObservableCollection<ServiceDefinition> Services { get; } = new();
    public ObservableCollection<CategoryDefinition> Categories { get; } = new();
    public ObservableCollection<UpsellDefinition> Upsells { get; } = new();
    /// <summary>
    /// Two parallel checklists with one item per upsell, both in the same name order as Upsells.
    /// </summary>
    public ObservableCollection<UpsellPickItem> IncludedPicks { get; } = new();
    public ObservableCollection<UpsellPickItem> RecommendedPicks { get; } = new();

    [ObservableProperty]
    private ServiceDefinition? _selected;

    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    private string _editDescription = string.Empty;

    [ObservableProperty]
    private string _editPrice = "0";

    [ObservableProperty]
    private string _editDuration = "30";

    [ObservableProperty]
    private CategoryDefinition? _editCategory;

    [ObservableProperty]
    private string _status = string.Empty;

    public ServiceManagementViewModel(ISettingsService settings)
    {
        _settings = settings;
        Title = "Services";
        Subtitle = "Add prices and minutes, or sync later from Salon Management";
    }

    /// <summary>
    /// Replaces every collection with fresh data from the settings service, then reselects the
    /// service whose id is keepId.
    /// </summary>
    public void Load(string? keepId = null)
    {
        Categories.Clear();
        foreach (CategoryDefinition c in _settings.Current.Categories.OrderBy(static x => x.SortOrder))
        {
            Categories.Add(c);
        }

        Upsells.Clear();
        foreach (UpsellDefinition u in _settings.Current.Upsells.OrderBy(static x => x.Name))
        {
            Upsells.Add(u);
        }

        Services.Clear();
        foreach (ServiceDefinition s in _settings.Current.Services
                     .OrderBy(static x => x.SortOrder)
                     .ThenBy(static x => x.Name))
        {
            Services.Add(Clone(s));
        }

        // An empty id, or one that matches no service, leaves nothing selected.
        Selected = keepId is { Length: > 0 }
            ? Services.FirstOrDefault(s => s.Id == keepId)
            : null;

        // Setting Selected raises OnSelectedChanged only when the value changes, so when it stays
        // null the checklists are rebuilt here against the freshly loaded upsells.
        if (Selected is null)
        {
            RebuildPicks(Array.Empty<string>(), Array.Empty<string>());
        }

        // Only a plain reload clears the status; reloads that keep an id leave it for the caller
        // to set.
        if (keepId is null)
        {
            Status = string.Empty;
        }
    }

    private void RebuildPicks(IEnumerable<string> included, IEnumerable<string> recommended)
    {
        // Ids match case-insensitively. Ids on the service that match no upsell get no item, so a
        // later save keeps only ids that have one.
        var includedSet = new HashSet<string>(included, StringComparer.OrdinalIgnoreCase);
        var recommendedSet = new HashSet<string>(recommended, StringComparer.OrdinalIgnoreCase);

        IncludedPicks.Clear();
        RecommendedPicks.Clear();

        foreach (UpsellDefinition u in Upsells)
        {
            IncludedPicks.Add(new UpsellPickItem
            {
                Id = u.Id,
                Name = u.Name,
                IsSelected = includedSet.Contains(u.Id)
            });

            RecommendedPicks.Add(new UpsellPickItem
            {
                Id = u.Id,
                Name = u.Name,
                IsSelected = recommendedSet.Contains(u.Id)
            });
        }
    }

    [RelayCommand]
    private void AddNew()
    {
        // SortOrder is one past the current count: with five services listed, the new one gets 6.
        var row = new ServiceDefinition
        {
            Name = "New Service",
            Price = 40m,
            DurationMinutes = 45,
            CategoryId = Categories.FirstOrDefault()?.Id ?? string.Empty,
            Description = string.Empty,
            Active = true,
            SortOrder = Services.Count + 1
        };

        _settings.UpdateService(row);
        // Reloading with the new id selects its copy, which fills the edit fields.
        Load(row.Id);
        Status = "Service added.";
    }

    [RelayCommand]
    private void SaveSelected()
    {
        if (Selected is null)
        {
            Status = "Select a service from the list first.";
            return;
        }

        try
        {
            // Unparsable text keeps the stored value, so an EditPrice of "abc" on a 40 service
            // still saves 40.
            if (!decimal.TryParse(EditPrice, out decimal price))
            {
                price = Selected.Price;
            }

            if (!int.TryParse(EditDuration, out int minutes))
            {
                minutes = Selected.DurationMinutes;
            }

            string serviceId = Selected.Id;

            // Checked before Selected is touched, so a refused save leaves no edits for a later
            // Toggle Active to store.
            if (string.IsNullOrWhiteSpace(EditName))
            {
                Status = "Name is required.";
                return;
            }

            Selected.Name = EditName.Trim();
            Selected.Description = EditDescription.Trim();
            Selected.Price = price;
            Selected.DurationMinutes = minutes;
            // With no category chosen, the current one is kept.
            Selected.CategoryId = EditCategory?.Id ?? Selected.CategoryId;
            Selected.IncludedUpsells = IncludedPicks.Where(p => p.IsSelected).Select(p => p.Id).ToList();
            Selected.RecommendedUpsells = RecommendedPicks.Where(p => p.IsSelected).Select(p => p.Id).ToList();

            // Selected is the list's copy, so a further clone is stored and the list and the
            // settings never share one object.
            _settings.UpdateService(Clone(Selected));
            Load(serviceId);
            Status = "Saved.";
        }
        catch (Exception ex)
        {
            Status = $"Could not save: {ex.Message}";
        }
    }

    [RelayCommand]
    private void ToggleActive()
    {
        if (Selected is null)
        {
            Status = "Select a service from the list first.";
            return;
        }

        string serviceId = Selected.Id;

        Selected.Active = !Selected.Active;
        _settings.UpdateService(Clone(Selected));
        Load(serviceId);
        // Reads the copy that Load has just selected.
        Status = Selected.Active ? "Set active." : "Set inactive.";
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        if (Selected is null)
        {
            return;
        }

        _settings.DeleteService(Selected.Id);
        // Load with no id clears both the selection and the status before the message is set.
        Load();
        Status = "Deleted.";
    }

    [RelayCommand]
    private void Back()
    {
        // With no App set, the null-conditional call does nothing.
        App?.ReturnFromSetupChild();
    }

    partial void OnSelectedChanged(ServiceDefinition? value)
    {
        if (value is null)
        {
            RebuildPicks(Array.Empty<string>(), Array.Empty<string>());
            return;
        }

        EditName = value.Name;
        EditDescription = value.Description;
        // Shows up to two decimals with no trailing zeros: 40 shows as "40" and 42.5 as "42.5".
        EditPrice = value.Price.ToString("0.##");
        EditDuration = value.DurationMinutes.ToString();
        // An unknown category id falls back to the first category, so a save then moves the
        // service there. With no categories, EditCategory is null and the save keeps the old id.
        EditCategory = Categories.FirstOrDefault(c => c.Id == value.CategoryId) ?? Categories.FirstOrDefault();
        RebuildPicks(value.IncludedUpsells, value.RecommendedUpsells);
    }

    /// <summary>
    /// Copies the upsell id lists as new lists, so changes to one copy's lists do not reach the
    /// other.
    /// </summary>
    private static ServiceDefinition Clone(ServiceDefinition s)
    {
        return new ServiceDefinition
        {
            Id = s.Id,
            Name = s.Name,
            Price = s.Price,
            DurationMinutes = s.DurationMinutes,
            CategoryId = s.CategoryId,
            Description = s.Description,
            IncludedUpsells = s.IncludedUpsells.ToList(),
            RecommendedUpsells = s.RecommendedUpsells.ToList(),
            Active = s.Active,
            SortOrder = s.SortOrder
        };
    }
}
