/*
 * Kiosk settings store: the current settings object, load and save, updates and deletes by id for
 * categories, services, upsells and technicians, and an error log.
 */
using SalonCheckin.Models.Settings;

namespace SalonCheckin.Services.Interfaces;

public interface ISettingsService
{
    KioskSettings Current { get; }
    /// <summary>
    /// Raised so listeners can react to changed settings.
    /// </summary>
    event EventHandler? SettingsChanged;
    KioskSettings LoadSettings();
    void SaveSettings();
    /// <summary>
    /// Takes a delegate that edits the settings object in place.
    /// </summary>
    void UpdateSetting(Action<KioskSettings> update);
    void UpdateCategory(CategoryDefinition category);
    void UpdateService(ServiceDefinition service);
    void UpdateUpsell(UpsellDefinition upsell);
    void UpdateTechnician(TechnicianDefinition technician);
    void DeleteCategory(string id);
    void DeleteService(string id);
    void DeleteUpsell(string id);
    void DeleteTechnician(string id);
    void AppendErrorLog(string message);
    void ClearErrorLogs();
    string SettingsFilePath { get; }
}
