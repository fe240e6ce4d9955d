/*
 * Kiosk shell control that attaches to a window, with a lock state, a refresh call and an enable
 * switch.
 */
using System.Threading.Tasks;
using System.Windows;

namespace SalonCheckin.Services.Interfaces;

public interface IKioskShellService
{
    bool IsLocked { get; }

    void Attach(Window window);
    Task RefreshAsync();
    void ApplyEnabled(bool enabled);
}
