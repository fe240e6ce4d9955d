/*
 * Builds the technician picker for check-in. LoadAsync fetches the technicians for a service,
 * resolves the preferred technician and the smart pick, and turns each technician into a card in
 * Technicians. ApplyDirectory then fills Featured, Directory and the letter chips from that list.
 * When there are more than six cards it pulls the preferred and smart-pick cards out and filters
 * the rest by SelectedLetter. Changing SelectedLetter re-runs ApplyDirectory, and the commands
 * hand the final choice to App.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Models;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.ViewModels;

public partial class TechnicianSelectionViewModel : PageViewModelBase
{
    private readonly ITechnicianService _technicians;

    /// <summary>
    /// This is the full card list. Featured, Directory and Letters are always rebuilt from it and
    /// never edited on their own.
    /// </summary>
    public ObservableCollection<TechnicianCard> Technicians { get; } = new();
    public ObservableCollection<TechnicianCard> Featured { get; } = new();
    public ObservableCollection<TechnicianCard> Directory { get; } = new();
    public ObservableCollection<LetterChip> Letters { get; } = new();

    [ObservableProperty]
    private TechnicianCard? _selected;

    [ObservableProperty]
    private Technician? _preferredTechnician;

    [ObservableProperty]
    private Technician? _smartPick;

    [ObservableProperty]
    private bool _showDirectory;

    [ObservableProperty]
    private bool _showFeatured;

    [ObservableProperty]
    private string _selectedLetter = "All";

    [ObservableProperty]
    private string _directoryHint = string.Empty;

    private const int CardColumns = 5;
    private const double CardSlotWidth = 252d;
    /// <summary>
    /// Featured and directory panels reuse this width.
    /// </summary>
    public double CardsPanelWidth => CardColumns * CardSlotWidth; // 1260px — 5 columns
    public double FeaturedPanelWidth => CardsPanelWidth;
    public double DirectoryPanelWidth => CardsPanelWidth;

    public TechnicianSelectionViewModel(ITechnicianService technicians)
    {
        _technicians = technicians;
        Title = "Choose your technician";
        Subtitle = "Preferred technician is highlighted";
    }

    public async Task LoadAsync(int? preferredId, ServiceItem? selectedService = null)
    {
        // Choosing by name drops the preferred id, so no preferred technician or smart pick is
        // resolved and no card is highlighted.
        var skipRecommend = App?.Session.Route == RouteChoice.ByName;
        if (skipRecommend)
            preferredId = null;

        var list = await _technicians.GetForServiceAsync(selectedService, preferredId);
        PreferredTechnician = skipRecommend ? null : await _technicians.ResolvePreferredAsync(preferredId);
        // Clears the preferred technician when no fetched technician matches it by id or by
        // case-insensitive name, so the subtitle never names someone who is not shown.
        if (PreferredTechnician != null
            && list.All(t => t.Id != PreferredTechnician.Id
                             && !t.Name.Equals(PreferredTechnician.Name, StringComparison.OrdinalIgnoreCase)))
            PreferredTechnician = null;
        SmartPick = skipRecommend
            ? null
            : await _technicians.RecommendForServiceAsync(selectedService, list);

        Technicians.Clear();
        foreach (var t in list)
        {
            // A card matches by id or, failing that, by name ignoring case.
            var prefer = PreferredTechnician is not null
                         && (t.Id == PreferredTechnician.Id
                             || t.Name.Equals(PreferredTechnician.Name, StringComparison.OrdinalIgnoreCase));
            var smart = SmartPick is not null
                        && (t.Id == SmartPick.Id
                            || t.Name.Equals(SmartPick.Name, StringComparison.OrdinalIgnoreCase));

            // A card counts as skilled when there is no service or category to check, when the
            // technician lists no skill categories, or when the list holds the service's category.
            var canServe = selectedService is null
                || string.IsNullOrWhiteSpace(selectedService.CategoryId)
                || t.SkillCategoryIds.Count == 0
                || t.SkillCategoryIds.Contains(selectedService.CategoryId);

            // IsSmartPick is cleared on a preferred card, so each card carries at most one of the
            // two badges.
            Technicians.Add(new TechnicianCard
            {
                Technician = t,
                IsPreferred = prefer,
                IsSmartPick = smart && !prefer,
                IsSkilled = canServe,
                AvailabilityLabel = string.IsNullOrWhiteSpace(t.AvailabilityLabel)
                    ? t.IsAvailable
                        ? t.EstimatedWaitMinutes <= 0 ? "Available now" : $"Wait ~{t.EstimatedWaitMinutes} min"
                        : "Not working today"
                    : t.AvailabilityLabel
            });
        }

        // If the letter was not already All, the change handler runs ApplyDirectory here. The
        // explicit call below covers the case where it was already All.
        SelectedLetter = "All";
        ApplyDirectory();
        // ShowDirectory has just been set by ApplyDirectory, so the subtitle follows the layout
        // actually chosen.
        Subtitle = ShowDirectory
            ? (PreferredTechnician is not null
                ? $"{PreferredTechnician.Name} is first if they are your usual technician — or find someone by letter"
                : "Your suggested technician is first. Use a letter to find someone else.")
            : (SmartPick is not null
                ? $"Smart Turn assigned {SmartPick.Name} — tap another technician to change"
                : (selectedService is null ? "Preferred technician is highlighted" : $"Technicians who can do {selectedService.Name}"));
    }

    partial void OnSelectedLetterChanged(string value) => ApplyDirectory();

    private void ApplyDirectory()
    {
        // More than 6 technicians → featured strip and letter directory.
        ShowDirectory = Technicians.Count > 6;

        Featured.Clear();
        Directory.Clear();

        // In directory mode these cards move to Featured and are left out of Directory and its
        // letter filter.
        var special = Technicians
            .Where(c => c.IsPreferred || c.IsSmartPick)
            .ToList();

        ShowFeatured = ShowDirectory && special.Count > 0;

        // With six or fewer cards, every card goes into Directory unfiltered, in load order, and
        // nothing is featured.
        var rest = ShowDirectory
            ? Technicians.Where(c => !c.IsPreferred && !c.IsSmartPick)
            : Technicians;

        // Keeps only names beginning with the letter. For example, "B" keeps Bella but not Anna.
        // Featured cards are never filtered.
        if (ShowDirectory && !string.Equals(SelectedLetter, "All", StringComparison.OrdinalIgnoreCase))
            rest = rest.Where(c =>
                c.Name.StartsWith(SelectedLetter, StringComparison.OrdinalIgnoreCase));

        if (ShowFeatured)
            foreach (var c in special)
                Featured.Add(c);

        foreach (var c in rest)
            Directory.Add(c);

        RebuildLetters();
        OnPropertyChanged(nameof(FeaturedPanelWidth));
        OnPropertyChanged(nameof(DirectoryPanelWidth));
        DirectoryHint = !ShowDirectory
            ? string.Empty
            : Directory.Count == 0
                ? $"No technicians start with {SelectedLetter}"
                : SelectedLetter == "All"
                    ? "Or pick another technician"
                    : $"Technicians starting with {SelectedLetter}";
    }

    private void RebuildLetters()
    {
        // In directory mode the chips come only from cards that can appear in Directory. Names are
        // trimmed, and a first letter outside A–Z (a digit or an accented letter) gets no chip.
        var letters = Technicians
            .Where(c => !ShowDirectory || !c.IsPreferred && !c.IsSmartPick)
            .Select(c => c.Name.Trim())
            .Where(n => n.Length > 0)
            .Select(n => char.ToUpperInvariant(n[0]).ToString())
            .Where(ch => ch[0] is >= 'A' and <= 'Z')
            .Distinct()
            .OrderBy(ch => ch)
            .ToList();

        Letters.Clear();
        // The All chip always comes first. Each chip is rebuilt, not updated, so IsSelected needs
        // no change notice.
        Letters.Add(new LetterChip { Letter = "All", IsSelected = SelectedLetter == "All" });
        foreach (var ch in letters)
            Letters.Add(new LetterChip { Letter = ch, IsSelected = SelectedLetter == ch });
    }

    [RelayCommand]
    private void PickLetter(string? letter)
    {
        // Blank input is ignored. A trimmed letter that differs from the current one triggers
        // ApplyDirectory through the change handler.
        if (string.IsNullOrWhiteSpace(letter))
            return;
        SelectedLetter = letter.Trim();
    }

    [RelayCommand]
    private void Select(TechnicianCard? card)
    {
        if (card is null)
            return;
        // Selected is set before App is told, so the highlight stays even when App is null.
        Selected = card;
        App?.SelectTechnician(card.Technician);
    }

    [RelayCommand]
    private void Skip() => App?.SkipTechnician();

    [RelayCommand]
    private void Back() => App?.GoBack();
}

/// <summary>
/// LoadAsync fixes each card's flags when it creates the card. Name, photo and initials read
/// through to the wrapped Technician.
/// </summary>
public class TechnicianCard : ObservableObject
{
    public required Technician Technician { get; init; }
    public bool IsPreferred { get; init; }
    public bool IsSmartPick { get; init; }
    public bool IsSkilled { get; init; } = true;
    public string AvailabilityLabel { get; init; } = string.Empty;
    public string Name => Technician.Name;
    public string? PhotoPath => Technician.PhotoPath;
    /// <summary>
    /// Checks the disk on every read, so a missing file falls back to the initials.
    /// </summary>
    public bool HasPhoto => !string.IsNullOrWhiteSpace(Technician.PhotoPath)
                            && File.Exists(Technician.PhotoPath);
    public string Initials => InitialsOf(Technician.Name);

    /// <summary>
    /// A blank name gives "?". A single word gives its first two characters in upper case, so
    /// "anna" becomes "AN" and "J" stays "J". Several words give the first letters of the first and
    /// last words, so "mary jo smith" becomes "MS".
    /// </summary>
    private static string InitialsOf(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "?";
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1)
            return parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant();
        return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[^1][0])}";
    }
}

public sealed class LetterChip
{
    public required string Letter { get; init; }
    public bool IsSelected { get; init; }
}
