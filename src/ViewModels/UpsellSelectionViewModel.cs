/*
 * Shows upgrade cards for the chosen service and tracks the add-ons picked for the visit.
 * LoadForService copies the session's selected upsells, lists the recommendations for the service
 * and sizes the card grid. Adds are passed to App, and AddFromVoice records them here. Skip and
 * Continue both call App.SkipUpsells.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace SalonCheckin.ViewModels;

public partial class UpsellSelectionViewModel : PageViewModelBase
{
    public ObservableCollection<UpsellService> Upsells { get; } = new();
    public ObservableCollection<UpsellService> SelectedUpsells { get; } = new();

    [ObservableProperty] private string _selectedSummary = "No upgrades selected";
    [ObservableProperty] private int _cardColumns = 3;

    /// <summary>
    /// Computed from CardColumns, so 2 columns give 776.
    /// </summary>
    public double CardsPanelWidth => CardColumns * 388;

    public UpsellSelectionViewModel()
    {
        Title = "Add upgrades?";
        Subtitle = "Tap Add on any upgrade, or Skip to continue";
    }

    public void LoadForService(ServiceItem? service)
    {
        Upsells.Clear();
        // The page shows the visit's add-ons, also when the guest comes back to change them.
        SelectedUpsells.Clear();
        foreach (var u in App?.Session.SelectedUpsells ?? [])
            SelectedUpsells.Add(u);
        RefreshSummary();

        // With no service the selection and summary still reload, but no cards are listed and the
        // column count keeps its last value.
        if (service is null)
            return;

        foreach (var u in UpsellService.GetRecommendedFor(service))
            Upsells.Add(u);

        // No recommendations still give 1 column, and 5 give 3.
        CardColumns = Math.Clamp(Upsells.Count, 1, 3);
        // CardsPanelWidth has no backing field, so its change must be raised here.
        OnPropertyChanged(nameof(CardsPanelWidth));
    }

    [RelayCommand]
    private void Add(UpsellService? upsell)
    {
        if (upsell is null) return;
        // Tapped and spoken adds both go through App, which lists them here.
        App?.AddUpsell(upsell);
    }

    [RelayCommand]
    private void Skip() => App?.SkipUpsells();

    [RelayCommand]
    private void Continue() => App?.SkipUpsells();

    [RelayCommand]
    private void Back() => App?.GoBack();

    public void AddFromVoice(UpsellService upsell)
    {
        // Entries are matched by Id, so a repeated add leaves the list and summary unchanged.
        if (SelectedUpsells.Any(u => u.Id == upsell.Id))
            return;
        SelectedUpsells.Add(upsell);
        RefreshSummary();
    }

    public bool IsSelected(UpsellService? upsell) =>
        upsell is not null && SelectedUpsells.Any(u => u.Id == upsell.Id);

    private void RefreshSummary()
    {
        if (SelectedUpsells.Count == 0)
        {
            SelectedSummary = "No upgrades selected";
            return;
        }

        var total = SelectedUpsells.Sum(u => u.Price);
        // Total is the sum of Price in current-culture currency, for example "2 selected ·
        // $25.00".
        SelectedSummary = $"{SelectedUpsells.Count} selected · {total:C} — tap Continue when ready";
    }
}
