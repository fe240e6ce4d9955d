using SalonCheckin.Models;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services;
using Xunit;

namespace SalonCheckin.Tests;

public class StorageTests
{
    [Fact]
    public async Task CustomerCreatedByPhoneIsFoundAgainByAnyFormOfThatPhone()
    {
        var db = new DatabaseService();
        await db.InitializeAsync();

        var customers = new CustomerService(db);

        var created = await customers.GetOrCreateAsync("Ana Lopez", "(555) 222-3344");
        Assert.True(created.Id > 0);

        var found = await customers.LookupByPhoneAsync("5552223344");
        Assert.NotNull(found);
        Assert.Equal(created.Id, found!.Id);
        Assert.Equal("Ana Lopez", found.Name);
        Assert.Equal(created.Id, (await customers.GetOrCreateAsync("Ana", "555.222.3344")).Id);
        // A longer name refines the stored one only when it holds it as whole words.
        Assert.Equal("Ana Lopez", (await customers.GetOrCreateAsync("Dana Lopez", "5552223344")).Name);
        Assert.Null(await customers.LookupByPhoneAsync("5559990000"));
    }

    [Fact]
    public void SettingsSavedAreLoadedBackByANewService()
    {
        var settings = new SettingsService();
        settings.UpdateSetting(s => s.SalonName = "Sunny Nails");
        // The admin pages create entries without an id and save them by id: each must be kept.
        settings.UpdateCategory(new CategoryDefinition { Name = "Pedicure" });
        settings.UpdateCategory(new CategoryDefinition { Name = "Waxing" });

        var reloaded = new SettingsService().Current;
        Assert.Equal("Sunny Nails", reloaded.SalonName);
        Assert.Contains(reloaded.Categories, c => c.Name == "Pedicure");
        Assert.Contains(reloaded.Categories, c => c.Name == "Waxing");

        // A first run gates the LAN with the admin PIN, as every later load does.
        var fresh = SettingsService.CreateDefaultSettings();
        Assert.Equal(fresh.AdminPin, fresh.LanPin);
    }

    /// <summary>A file cut short by a crash is kept beside the new one, not written over and lost.</summary>
    [Fact]
    public async Task SettingsAndRecordsFilesThatDoNotParseAreKeptAside()
    {
        var settingsPath = new SettingsService().SettingsFilePath;
        var records = Path.Combine(Path.GetDirectoryName(settingsPath)!, "CheckInRecords.json");
        var savedRecords = File.Exists(records) ? File.ReadAllText(records) : "[]";
        const string cut = "[{ \"ticketNumber\": \"A001\", \"customerName\": \"Ana";
        try
        {
            File.WriteAllText(settingsPath, "{ \"salonName\": \"Sunny Nails\", \"categories\": [");
            Assert.Equal("My Salon", new SettingsService().Current.SalonName);
            Assert.Contains("Sunny Nails", File.ReadAllText(settingsPath + ".bad"));

            File.WriteAllText(records, cut);
            await new CheckInStorageService().SaveRecord(new CheckInRecord { Timestamp = new DateTime(2001, 1, 1) });
            Assert.Equal(cut, File.ReadAllText(records + ".bad"));
        }
        finally
        {
            File.WriteAllText(records, savedRecords);
        }
    }
}
