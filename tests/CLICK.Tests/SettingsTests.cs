/*
 * Checks SettingsService defaults, saving with its Changed event, read-back through a new
 * instance, the rights and ticket-width rules on saving, and raw key-value storage.
 */
using CLICK.Application;
using CLICK.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace CLICK.Tests;

public class SettingsTests
{
    [Fact]
    public async Task Saved_settings_are_announced_and_read_back()
    {
        using var data = await TestData.OwnerAsync();
        var svc = data.Get<SettingsService>();
        var s = await svc.GetAsync();
        Assert.Equal(("Mon commerce", 80), (s.ShopName, s.TicketWidthMm));
        ShopSettings? announced = null;
        svc.Changed += x => announced = x;
        await svc.SaveAsync(new ShopSettings { ShopName = "Chez Ali", TicketWidthMm = 58 });
        Assert.Equal("Chez Ali", announced?.ShopName);
        // A new instance from the same container reads the saved values back, not the first
        // instance's state.
        var fresh = await ActivatorUtilities.CreateInstance<SettingsService>(data.Services).GetAsync();
        Assert.Equal(("Chez Ali", 58), (fresh.ShopName, fresh.TicketWidthMm));
    }

    [Fact]
    public async Task Saving_needs_admin_right_and_58_or_80_mm_ticket()
    {
        using var data = await TestData.OwnerAsync();
        var svc = data.Get<SettingsService>();
        var auth = data.Get<AuthService>();
        // The owner is signed in, so this save is refused for the 70 mm width, not for lack of
        // rights.
        await Assert.ThrowsAsync<BusinessException>(() => svc.SaveAsync(new ShopSettings { TicketWidthMm = 70 }));
        await auth.SaveUserAsync(null, new UserInput("adm", "adm", "pass1", null, Permission.Admin, 0, true));
        // Every right except Admin is still not enough to save.
        await data.SignInEmployeeAsync(Permission.All & ~Permission.Admin);
        await Assert.ThrowsAsync<PermissionDeniedException>(() => svc.SaveAsync(new ShopSettings { ShopName = "X" }));
        await auth.LoginAsync("adm", "pass1");
        await svc.SaveAsync(new ShopSettings { ShopName = "Adm" });
        auth.Logout();
        await svc.SaveInternalAsync(new ShopSettings { ShopName = "Auto" }); // no signed-in user needed
        // Settings are kept as text under the raw key "Shop", so the saved name shows up in it.
        Assert.Contains("Auto", await svc.GetRawAsync("Shop"));
    }

    [Fact]
    public async Task Raw_values_are_written_and_read_by_key()
    {
        using var data = await TestData.StartAsync();
        var svc = data.Get<SettingsService>();
        // Runs with no user signed in. A missing key reads as null, and writing a key again
        // overwrites its value.
        Assert.Null(await svc.GetRawAsync("Licence"));
        await svc.SetRawAsync("Licence", "a");
        await svc.SetRawAsync("Licence", "b");
        Assert.Equal("b", await svc.GetRawAsync("Licence"));
    }
}
