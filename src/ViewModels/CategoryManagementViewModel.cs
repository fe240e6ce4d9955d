/*
 * Edits the category list kept by the settings service. Each editing command stores its change
 * through UpdateCategory or DeleteCategory, then calls Load to rebuild Categories from the
 * service's current data. Load reselects by id, because the rebuilt list holds new objects and the
 * old Selected reference is no longer in it. Choosing a category fills EditName and EditIcon
 * through OnSelectedChanged, and SaveSelected copies them back. MoveUp and MoveDown reorder
 * categories by swapping the SortOrder of two neighbours.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.ViewModels;

public partial class CategoryManagementViewModel : PageViewModelBase
{
    private readonly ISettingsService _settings;

    public ObservableCollection<CategoryDefinition> Categories { get; } = new();

    /// <summary>
    /// The icons offered to the view; the first entry is also the fallback icon used by EditIcon,
    /// AddNew and SaveSelected.
    /// </summary>
    public ObservableCollection<string> IconOptions { get; } = new(new[]
    {
        "◆", "💅", "✨", "🦶", "🖐\uFE0F", "💆", "🌸", "💎", "🧴", "🎀", "⭐", "🛁"
    });

    [ObservableProperty]
    private CategoryDefinition? _selected;

    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    private string _editIcon = "◆";

    [ObservableProperty]
    private string _status = string.Empty;

    public CategoryManagementViewModel(ISettingsService settings)
    {
        _settings = settings;
        Title = "Categories";
        Subtitle = "Add groups first — every service belongs to a category";
    }

    /// <summary>
    /// Rebuilds Categories from copies sorted by SortOrder, then Name. A null or empty keepId
    /// leaves nothing selected, but only a null keepId also clears Status.
    /// </summary>
    public void Load(string? keepId = null)
    {
        Categories.Clear();
        foreach (var c in _settings.Current.Categories.OrderBy(x => x.SortOrder).ThenBy(x => x.Name))
            Categories.Add(Clone(c));

        Selected = keepId is { Length: > 0 } ? Categories.FirstOrDefault(c => c.Id == keepId) : null;
        if (keepId is null)
            Status = string.Empty;
    }

    [RelayCommand]
    private void PickIcon(string icon)
    {
        if (!string.IsNullOrWhiteSpace(icon))
            EditIcon = icon;
    }

    [RelayCommand]
    private void AddNew()
    {
        // With no categories, DefaultIfEmpty yields 0, so the first one gets SortOrder 1; with
        // orders 1, 2 and 5 the new one gets 6.
        var cat = new CategoryDefinition
        {
            Name = "New Category",
            Icon = "◆",
            // After the highest order in use, which a deleted category may have left above the count.
            SortOrder = Categories.Select(c => c.SortOrder).DefaultIfEmpty().Max() + 1,
            Active = true
        };
        _settings.UpdateCategory(cat);
        // Selecting the new id fills the edit fields with its default name and icon.
        Load(cat.Id);
        Status = "Category added.";
    }

    [RelayCommand]
    private void SaveSelected()
    {
        if (Selected is null)
        {
            Status = "Select a category from the list first.";
            return;
        }

        try
        {
            var keepId = Selected.Id;
            // Checked before Selected is touched, so a refused save leaves no edits for a later
            // Toggle Active to store.
            if (EditName.Trim().Length == 0)
            {
                Status = "Name is required.";
                return;
            }

            Selected.Name = EditName.Trim();
            Selected.Icon = string.IsNullOrWhiteSpace(EditIcon) ? "◆" : EditIcon.Trim();

            // Selected is the list's own copy; the service gets a further copy, and Load then
            // swaps in fresh copies for the list and the selection.
            _settings.UpdateCategory(Clone(Selected));
            Load(keepId);
            Status = "Saved.";
        }
        catch (Exception ex)
        {
            Status = "Could not save: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ToggleActive()
    {
        if (Selected is null)
        {
            Status = "Select a category from the list first.";
            return;
        }

        var keepId = Selected.Id;
        Selected.Active = !Selected.Active;
        _settings.UpdateCategory(Clone(Selected));
        Load(keepId);
        // Selected is the reloaded copy here, so it reports the value that was just stored.
        Status = Selected.Active ? "Set active." : "Set inactive.";
    }

    [RelayCommand]
    private void MoveUp()
    {
        if (Selected is null) return;
        var id = Selected.Id;
        // Sorted by SortOrder alone. Index 0 has no upper neighbour. Example: orders 1, 2, 3 with
        // the third selected become 1, 3, 2, and every category is written back.
        var list = Categories.OrderBy(c => c.SortOrder).ToList();
        var index = list.FindIndex(c => c.Id == id);
        if (index <= 0) return;

        var a = list[index - 1];
        var b = list[index];
        (a.SortOrder, b.SortOrder) = (b.SortOrder, a.SortOrder);
        foreach (var c in list)
            _settings.UpdateCategory(Clone(c));
        Load(id);
    }

    [RelayCommand]
    private void MoveDown()
    {
        if (Selected is null) return;
        var id = Selected.Id;
        var list = Categories.OrderBy(c => c.SortOrder).ToList();
        var index = list.FindIndex(c => c.Id == id);
        // A missing id or the last item has no lower neighbour.
        if (index < 0 || index >= list.Count - 1) return;

        var a = list[index];
        var b = list[index + 1];
        (a.SortOrder, b.SortOrder) = (b.SortOrder, a.SortOrder);
        foreach (var c in list)
            _settings.UpdateCategory(Clone(c));
        Load(id);
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        if (Selected is null) return;
        // Load with no id clears the selection, but the edit fields keep the deleted category's
        // values because OnSelectedChanged ignores null.
        _settings.DeleteCategory(Selected.Id);
        Load();
        Status = "Deleted.";
    }

    [RelayCommand]
    private void Back()
    {
        App?.ReturnFromSetupChild();
    }

    private static CategoryDefinition Clone(CategoryDefinition c) => new()
    {
        Id = c.Id,
        Name = c.Name,
        Icon = c.Icon,
        SortOrder = c.SortOrder,
        Active = c.Active
    };

    partial void OnSelectedChanged(CategoryDefinition? value)
    {
        // Clearing the selection leaves the edit fields as they were.
        if (value is null) return;
        EditName = value.Name;
        EditIcon = value.Icon;
    }
}
