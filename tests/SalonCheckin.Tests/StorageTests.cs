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

        var created = await db.CreateCustomerAsync("Ana Lopez", "(555) 222-3344");
        Assert.True(created.Id > 0);

        var found = await db.GetCustomerByPhoneAsync("555.222.3344");
        Assert.NotNull(found);
        Assert.Equal(created.Id, found!.Id);
        Assert.Equal("Ana Lopez", found.Name);
        Assert.Null(await db.GetCustomerByPhoneAsync("5559990000"));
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
    }
}
