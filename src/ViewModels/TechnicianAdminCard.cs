/*
 * Wraps a technician definition so admin lists can bind to its name, photo and speed rating.
 */
using SalonCheckin.Models.Settings;

namespace SalonCheckin.ViewModels;

public sealed class TechnicianAdminCard
{
    public required TechnicianDefinition Tech { get; init; }
    public string Name => Tech.Name;
    public string PhotoPath => Tech.PhotoPath;
    public int SpeedRating => Tech.SpeedRating;
}
