/*
 * Install form of the app: unpackaged, Store, or sideloaded MSIX.
 */
namespace SalonCheckin.Services.AppUpdates;

public enum AppDistributionKind
{
    Unpackaged,
    MicrosoftStore,
    SideloadMsix
}
