/*
 * Checks database setup and backups. The initializer creates and seeds a new database, and a
 * backup can be integrity-checked, listed and restored. A damaged file is refused on restore. Each
 * test works in its own TestData folder.
 */
using CLICK.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace CLICK.Tests;

public class DatabaseTests
{
    [Fact]
    public async Task Initializer_creates_and_seeds_a_new_database_once()
    {
        using var data = await TestData.StartAsync();
        await data.Get<DatabaseInitializer>().InitializeAsync();

        await using var db = data.Db();
        // Expected seed: 5 roles, 11 units including 'Cartouche', 3 payment methods and 8
        // categories.
        Assert.Equal(5, await db.Roles.CountAsync());
        Assert.Equal(11, await db.Units.CountAsync());
        Assert.True(await db.Units.AnyAsync(u => u.Name == "Cartouche"));
        Assert.Equal(3, await db.PaymentMethods.CountAsync());
        Assert.Equal(8, await db.Categories.CountAsync());
        // IntegrityCheckAsync returns the text 'ok' for a sound file, and the tests compare
        // against that text.
        Assert.Equal("ok", await DatabaseInitializer.IntegrityCheckAsync(data.Paths.DatabasePath));
    }

    [Fact]
    public async Task Backup_then_restore_brings_back_the_saved_data()
    {
        using var data = await TestData.StartAsync();
        var backups = data.Get<BackupService>();

        var file = await backups.CreateBackupAsync("test");
        Assert.Equal("ok", await DatabaseInitializer.IntegrityCheckAsync(file));
        // The newest backup is listed first.
        Assert.Equal(file, backups.List().First().FullName);
        Assert.Equal([file], Directory.GetFiles(Path.GetDirectoryName(file)!)); // ni -wal ni -shm

        await using (var db = data.Db())
        {
            // Deleting every category makes the restore observable: afterwards the eight seeded
            // categories are back.
            db.Categories.RemoveRange(db.Categories);
            await db.SaveChangesAsync();
        }
        await backups.RestoreAsync(file);

        await using (var db = data.Db())
            Assert.Equal(8, await db.Categories.CountAsync());
        // Restoring first saves the current database as a backup whose name contains
        // 'avant-restauration'.
        Assert.Contains(backups.List(), f => f.Name.Contains("avant-restauration"));
    }

    [Fact]
    public async Task Restore_refuses_a_damaged_file()
    {
        using var data = await TestData.StartAsync();
        var bad = Path.Combine(data.Paths.Root, "bad.db");
        // Plain text, so the file is not a valid database.
        await File.WriteAllTextAsync(bad, "ceci n'est pas une base");

        await Assert.ThrowsAsync<CLICK.Domain.BusinessException>(() => data.Get<BackupService>().RestoreAsync(bad));
        await using var db = data.Db();
        // The refused restore leaves the existing data untouched.
        Assert.Equal(8, await db.Categories.CountAsync());
    }
}
