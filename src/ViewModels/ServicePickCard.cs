using CommunityToolkit.Mvvm.ComponentModel;
using SalonCheckin.Models;
using SalonCheckin.Services;

namespace SalonCheckin.ViewModels;

/// <summary>
/// One tappable pick on the service screen.
/// </summary>
public partial class ServicePickCard : ObservableObject
{
    public ServicePickCard(ServiceItem service)
    {
        Service = service;
    }

    public ServiceItem Service { get; }

    public string Name => Service.Name;

    public string Description => Service.Description ?? string.Empty;

    /// <summary>Second line only when the service has a real explanation.</summary>
    public bool HasDescription => !string.IsNullOrWhiteSpace(Service.Description);

    /// <summary>
    /// Read straight from Service on every get, so edits to the same ServiceItem object show
    /// without rebuilding the card.
    /// </summary>
    public decimal Price => Service.Price;

    public int DurationMinutes => Service.DurationMinutes;

    /// <summary>Category glyph, or a diamond when the service has none.</summary>
    public string CategoryIcon =>
        !string.IsNullOrWhiteSpace(Service.CategoryIcon) ? Service.CategoryIcon! : "◆";

    /// <summary>
    /// Toggled by the service screen; Service stays fixed for the card's life, so only this flag
    /// raises change notifications.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
