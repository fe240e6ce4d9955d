/*
 * Runs a two-level picker: categories load from the catalog service, and opening one (by tap or by
 * speech) switches the page to that category's services, where choosing a service hands it to App.
 * Services holds the open category's items. Directory is the copy of it that is shown, filtered by
 * letter once there are more than eight. Letters holds the A–Z chips built from Services. Changing
 * SelectedLetter refilters only while services are showing. LoadAsync and BackToCategories return
 * to the category level, and the card columns and panel widths are recalculated after each content
 * change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Models;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.ViewModels;

public partial class ServiceSelectionViewModel : PageViewModelBase
{
    private readonly IServiceCatalogService _catalog;
    /// <summary>
    /// Reentrancy flag for LoadAsync: 1 while a load runs, 0 otherwise, swapped atomically so an
    /// overlapping call returns at once instead of refilling Categories in parallel.
    /// </summary>
    private int _loadBusy;

    [ObservableProperty]
    private CategoryDefinition? _selectedCategory;

    [ObservableProperty]
    private ServiceItem? _selectedService;

    [ObservableProperty]
    private bool _showingServices;

    /// <summary>Show A–Z search when a category has many services.</summary>
    [ObservableProperty]
    private bool _showDirectory;

    /// <summary>
    /// Each card column is 360 wide, so 4 columns give 1440; the width is computed, so
    /// SetCardColumns raises its change notice by hand.
    /// </summary>
    public double CardsPanelWidth => CardColumns * 360;

    /// <summary>
    /// Clamped to between 1 and 3 columns of 360, so zero matches still give 360 and twenty matches
    /// give 1080.
    /// </summary>
    public double DirectoryPanelWidth =>
        Math.Min(3, Math.Max(1, Directory.Count)) * 360;

    public ObservableCollection<CategoryDefinition> Categories { get; } = new();
    public ObservableCollection<ServiceItem> Services { get; } = new();
    public ObservableCollection<ServiceItem> Directory { get; } = new();
    public ObservableCollection<LetterChip> Letters { get; } = new();

    [ObservableProperty]
    private int _cardColumns = 3;

    [ObservableProperty]
    private string _selectedLetter = "All";

    [ObservableProperty]
    private string _directoryHint = string.Empty;

    public ServiceSelectionViewModel(IServiceCatalogService catalog)
    {
        _catalog = catalog;
        Title = "Choose a category";
        Subtitle = "Pick a category first, then choose your service";
    }

    public async Task LoadAsync()
    {
        // Exchange returns the previous value, and 1 means another load already holds the flag.
        if (Interlocked.Exchange(ref _loadBusy, 1) == 1)
        {
            return;
        }

        try
        {
            ShowingServices = false;
            SelectedCategory = null;
            Title = "Choose a category";
            Subtitle = "Pick a category first, then choose your service";

            // Resumes on the captured context so that the collection updates below stay on the
            // caller's thread.
            var categories = await _catalog.GetCategoriesAsync().ConfigureAwait(true);
            Categories.Clear();
            foreach (var category in categories)
            {
                Categories.Add(category);
            }

            SetCardColumns(Categories.Count);
            Services.Clear();
        }
        finally
        {
            // Released in finally so that a failed catalog call does not block later loads.
            Interlocked.Exchange(ref _loadBusy, 0);
        }
    }

    [RelayCommand]
    private async Task OpenCategory(CategoryDefinition? category)
    {
        if (category == null)
        {
            return;
        }

        App?.RecordUserActivity();
        var items = await _catalog.GetServicesByCategoryAsync(category.Id);
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Collection and property changes must happen on the dispatcher thread, so they are
        // marshalled there when this continuation runs elsewhere.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            await dispatcher.InvokeAsync(() => ApplyOpenCategory(category, items));
        }
        else
        {
            ApplyOpenCategory(category, items);
        }

        App?.OnServiceCategoryOpened();
    }

    private void ApplyOpenCategory(CategoryDefinition category, IReadOnlyList<ServiceItem> items)
    {
        SelectedCategory = category;
        ShowingServices = true;
        Title = category.Name;
        Subtitle = "Choose a service — tap a card or say its name";
        Services.Clear();
        foreach (var item in items)
        {
            Services.Add(item);
        }

        // A newly opened category starts unfiltered; ApplyDirectory is called directly because the
        // change handler does not run when the letter was already All.
        SelectedLetter = "All";
        ApplyDirectory();
        // Reads ShowDirectory, which ApplyDirectory has just set.
        Subtitle = ShowDirectory
            ? "Find a service by letter, or say the name"
            : "Choose a service — tap a card or say its name";
    }

    public async Task<bool> TryOpenCategoryFromSpeechAsync(string spoken)
    {
        if (string.IsNullOrWhiteSpace(spoken))
        {
            return false;
        }

        var lower = spoken.Trim().ToLowerInvariant();
        // Tried in order: an exact name match ignoring case, then the name containing the phrase
        // or the phrase containing the name (so "a haircut please" matches "Haircut"), and only
        // then the catalog's own spoken-name lookup.
        var category = Categories.FirstOrDefault(
            c => c.Name.Equals(spoken.Trim(), StringComparison.OrdinalIgnoreCase))
                       ?? Categories.FirstOrDefault(
                           c => c.Name.Contains(spoken.Trim(), StringComparison.OrdinalIgnoreCase) ||
                                lower.Contains(c.Name.ToLowerInvariant()))
                       ?? await _catalog.FindCategoryBySpokenNameAsync(spoken);

        if (category == null)
        {
            return false;
        }

        // Prefers the instance already in Categories with the same Id, so the selection refers to
        // the bound object.
        category = Categories.FirstOrDefault(c => c.Id == category.Id) ?? category;
        await OpenCategory(category);
        return true;
    }

    [RelayCommand]
    private void BackToCategories()
    {
        App?.RecordUserActivity();
        ShowingServices = false;
        SelectedCategory = null;
        Title = "Choose a category";
        Subtitle = "Pick a category first, then choose your service";
        Services.Clear();
        Directory.Clear();
        Letters.Clear();
        ShowDirectory = false;
        SelectedLetter = "All";
        DirectoryHint = string.Empty;
        SetCardColumns(Categories.Count);
    }

    /// <summary>
    /// Ignored at the category level, where Services has been cleared.
    /// </summary>
    partial void OnSelectedLetterChanged(string value)
    {
        if (ShowingServices)
        {
            ApplyDirectory();
        }
    }

    private void ApplyDirectory()
    {
        // More than eight services turns on the A–Z directory; with eight or fewer, Directory
        // simply mirrors Services.
        ShowDirectory = Services.Count > 8;

        Directory.Clear();
        IEnumerable<ServiceItem> source = Services;

        // A prefix match ignoring case; null names count as empty and so never match a letter.
        if (ShowDirectory && !string.Equals(SelectedLetter, "All", StringComparison.OrdinalIgnoreCase))
        {
            source = source.Where(
                s => (s.Name ?? string.Empty).StartsWith(SelectedLetter, StringComparison.OrdinalIgnoreCase));
        }

        foreach (var item in source)
        {
            Directory.Add(item);
        }

        RebuildLetters();
        // In directory mode the cards are capped at 3 columns by the number of matches, for
        // example 2 matches give 2 columns.
        SetCardColumns(ShowDirectory ? Math.Min(3, Directory.Count) : Services.Count);
        OnPropertyChanged(nameof(DirectoryPanelWidth));
        // For example, letter B with no matches gives "No services start with B".
        DirectoryHint = !ShowDirectory
            ? string.Empty
            : Directory.Count == 0
                ? "No services start with " + SelectedLetter
                : SelectedLetter == "All"
                    ? "Or pick a service below"
                    : "Services starting with " + SelectedLetter;
    }

    private void RebuildLetters()
    {
        // Takes the uppercased first letter of each trimmed name and keeps only A–Z, so names that
        // start with a digit or an accented letter get no chip.
        var letters = Services
            .Select(s => (s.Name ?? string.Empty).Trim())
            .Where(n => n.Length > 0)
            .Select(n => char.ToUpperInvariant(n[0]).ToString())
            .Where(ch => ch[0] is >= 'A' and <= 'Z')
            .Distinct()
            .OrderBy(ch => ch)
            .ToList();

        Letters.Clear();
        Letters.Add(new LetterChip { Letter = "All", IsSelected = SelectedLetter == "All" });
        foreach (var letter in letters)
        {
            Letters.Add(new LetterChip { Letter = letter, IsSelected = SelectedLetter == letter });
        }
    }

    [RelayCommand]
    private void PickLetter(string? letter)
    {
        if (string.IsNullOrWhiteSpace(letter))
        {
            return;
        }

        // Assigning triggers OnSelectedLetterChanged, which refilters the list and rebuilds the
        // chips.
        SelectedLetter = letter.Trim();
    }

    private void SetCardColumns(int count)
    {
        // 0 or less gives 1, 1–3 keep their count, 4 gives 2 (a 2×2 grid), 5–6 give 3, 7–12 give
        // 4, and anything above gives 5.
        CardColumns = count <= 0 ? 1 : count <= 3 ? count : count == 4 ? 2 : count <= 6 ? 3 : count <= 12 ? 4 : 5;
        OnPropertyChanged(nameof(CardsPanelWidth));
    }

    [RelayCommand]
    private void Select(ServiceItem? service)
    {
        if (service == null)
        {
            return;
        }

        App?.RecordUserActivity();
        SelectedService = service;
        App?.SelectService(service);
    }

    [RelayCommand]
    private void Back()
    {
        // Steps from the services back to the categories first; only at the category level does it
        // leave the page.
        App?.RecordUserActivity();
        if (ShowingServices)
        {
            BackToCategories();
            return;
        }

        App?.GoBack();
    }
}
