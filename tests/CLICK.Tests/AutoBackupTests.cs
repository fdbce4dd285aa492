/*
 * Checks that the automatic backup service writes a backup only after its configured interval has
 * passed, records the backup time in the settings and keeps only the configured number of files.
 * It also checks that the service stays idle when switched off. Each test starts its own TestData
 * and moves time through its controllable clock.
 */
using CLICK.Application;

namespace CLICK.Tests;

public class AutoBackupTests
{
    [Fact]
    public async Task Backs_up_when_due_into_the_chosen_folder_and_keeps_the_newest()
    {
        using var data = await TestData.StartAsync();
        var settings = data.Get<SettingsService>();
        var folder = Path.Combine(data.Paths.Root, "usb");
        var s = await settings.GetAsync();
        s.BackupFolder = folder;
        s.AutoBackupHours = 24;
        s.BackupKeepCount = 1;
        await settings.SaveInternalAsync(s);
        var auto = data.Get<AutoBackupService>();

        var first = await auto.RunIfDueAsync();
        Assert.NotNull(first);
        Assert.Equal(data.Clock.Now.LocalDateTime, (await settings.GetAsync()).LastBackupAt);
        // 23 hours after the first backup is still inside the 24-hour interval, so RunIfDueAsync
        // returns null. The next advance brings the total to 25 hours, which makes a backup due
        // again.
        data.Clock.Advance(TimeSpan.FromHours(23));
        Assert.Null(await auto.RunIfDueAsync());

        data.Clock.Advance(TimeSpan.FromHours(2));
        var second = await auto.RunIfDueAsync();
        // With BackupKeepCount at 1, the first file has been pruned, so only the second backup
        // remains in the folder.
        Assert.Equal([second!], Directory.GetFiles(folder, "*.db"));
    }

    [Fact]
    public async Task Does_nothing_when_disabled()
    {
        using var data = await TestData.StartAsync();
        var settings = data.Get<SettingsService>();
        var s = await settings.GetAsync();
        s.AutoBackupEnabled = false;
        await settings.SaveInternalAsync(s);

        Assert.Null(await data.Get<AutoBackupService>().RunIfDueAsync());
        // The backup list is also empty, so a disabled service writes no file at all.
        Assert.Empty(data.Get<CLICK.Infrastructure.BackupService>().List());
    }
}
