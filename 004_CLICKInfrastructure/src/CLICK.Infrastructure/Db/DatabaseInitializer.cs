/*
 * Prepares the SQLite database at startup and offers a read-only integrity check. InitializeAsync
 * makes one context from the factory. If the database file already exists, is not empty and has
 * pending migrations, it first creates a backup through BackupService. It then migrates, switches
 * the journal to WAL and seeds default data. SeedAsync fills each reference table only when that
 * table is empty, except the Cartouche unit, which is added whenever it is missing. A separate
 * design-time factory lets EF Core tooling build a context without the application's services.
 */
using CLICK.Domain;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace CLICK.Infrastructure;

/// <summary>Prépare la base au démarrage : sauvegarde avant migration, migrations, WAL et données par défaut.</summary>
public sealed class DatabaseInitializer
{
    private readonly IDbContextFactory<ClickDbContext> _factory;
    private readonly AppPaths _paths;
    private readonly BackupService _backups;

    public DatabaseInitializer(IDbContextFactory<ClickDbContext> factory, AppPaths paths, BackupService backups)
    {
        _factory = factory;
        _paths = paths;
        _backups = backups;
    }

    public async Task InitializeAsync()
    {
        // One context serves migration and seeding, and it is disposed once seeding finishes.
        await using var db = await _factory.CreateDbContextAsync();

        // Une base existante et non vide est sauvegardée avant d'appliquer des migrations en attente.
        if (File.Exists(_paths.DatabasePath) && new FileInfo(_paths.DatabasePath).Length > 0)
        {
            // Pending migrations are those defined in the assembly but not yet recorded as applied
            // in the file. A missing or empty file skips this check because there is nothing to
            // back up.
            var pending = (await db.Database.GetPendingMigrationsAsync()).ToList();
            if (pending.Count > 0)
                await _backups.CreateBackupAsync("avant-migration");
        }

        // This runs after the backup, so the copy holds the pre-migration schema. On a new file it
        // creates the whole schema.
        await db.Database.MigrateAsync();
        // This is set again on every start. SQLite stores WAL mode in the database file itself, so
        // repeating it changes nothing once it is active.
        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;");
        await SeedAsync(db);
    }

    /// <summary>Rôles, unités, modes de paiement et catégories par défaut : créés quand ils sont absents.</summary>
    private static async Task SeedAsync(ClickDbContext db)
    {
        // Each block checks its own table, so a table that is emptied later is refilled on the
        // next start while the others are left alone.
        if (!await db.Roles.AnyAsync())
        {
            db.Roles.AddRange(
                new Role { Name = "Propriétaire", Permissions = Permission.All, IsSystem = true },
                new Role { Name = "Gérant", Permissions = (Permission)122879L, IsSystem = true },
                new Role { Name = "Caissier", Permissions = (Permission)16515L, IsSystem = true },
                new Role { Name = "Responsable stock", Permissions = (Permission)126L, IsSystem = true },
                new Role { Name = "Employé", Permissions = (Permission)3L, IsSystem = true });
        }

        if (!await db.Units.AnyAsync())
        {
            (string Name, string Symbol, bool AllowsDecimal)[] units =
            [
                ("Pièce","pc",false),("Paquet","paq",false),("Carton","ctn",false),("Bouteille","btl",false),("Flacon","flc",false),
                ("Kilogramme","kg",true),("Gramme","g",true),("Litre","L",true),("Millilitre","mL",true),("Mètre","m",true),
            ];
            db.Units.AddRange(units.Select(u => new Unit { Name = u.Name, Symbol = u.Symbol, AllowsDecimal = u.AllowsDecimal, IsSystem = true }));
            // Units are saved right away, unlike the other blocks. The query below reads the
            // database, not additions that are still pending.
            await db.SaveChangesAsync();
        }

        // This is checked by name outside the empty-table block, so existing databases also get
        // this unit. The final save persists it.
        if (!await db.Units.AnyAsync(u => u.Name == "Cartouche"))
            db.Units.Add(new Unit { Name = "Cartouche", Symbol = "cart.", AllowsDecimal = false, IsSystem = true });

        if (!await db.PaymentMethods.AnyAsync())
        {
            db.PaymentMethods.AddRange(
                new PaymentMethod { Name = "Espèces", Kind = PaymentKind.Cash, SortOrder = 0 },
                new PaymentMethod { Name = "Carte bancaire", Kind = PaymentKind.Card, SortOrder = 1 },
                new PaymentMethod { Name = "Autre", Kind = PaymentKind.Other, SortOrder = 2 });
        }

        if (!await db.Categories.AnyAsync())
        {
            (string Name, string Description, string Icon, string Color)[] categories =
            [
                ("Cosmétiques", "Maquillage, soins, parfums…", "💄", "#EC4899"),
                ("Alimentaire", "Conserves, pâtes, épicerie…", "🛒", "#22C55E"),
                ("Détergents", "Produits d'entretien…", "🧴", "#3B82F6"),
                ("Tabac", "Cigarettes et accessoires", "🚬", "#F97316"),
                ("Hygiène", "Shampoings, dentifrices…", "🧼", "#06B6D4"),
                ("Maison", "Papier, vaisselle, etc.", "🏠", "#8B5CF6"),
                ("Boissons", "Eaux, sodas, jus…", "🥤", "#10B981"),
                ("Autres produits", "Toutes autres marchandises", "📦", "#64748B"),
            ];
            // Select runs lazily while AddRange enumerates it, so i gives the eight categories
            // SortOrder 0 to 7 in array order.
            var i = 0;
            db.Categories.AddRange(categories.Select(c => new Category
            {
                Name = c.Name, Description = c.Description, Icon = c.Icon, Color = c.Color, SortOrder = i++,
            }));
        }

        // This single save commits the roles, the Cartouche unit, the payment methods and the
        // categories added above.
        await db.SaveChangesAsync();
    }

    /// <summary>Exécute PRAGMA integrity_check en lecture seule sur le fichier indiqué ("ok" si la base est saine).</summary>
    public static async Task<string> IntegrityCheckAsync(string dbPath)
    {
        // Read-only mode keeps the check from writing to the file. With pooling off, disposing the
        // connection releases the file instead of keeping it open in a pool.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        await using var conn = new SqliteConnection(builder.ToString());
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check;";
        // integrity_check returns either one row per problem or a single row "ok". ExecuteScalar
        // keeps only the first row's value, and a null result becomes "erreur".
        var result = await cmd.ExecuteScalarAsync();
        return (string?)result ?? "erreur";
    }
}

/// <summary>
/// EF Core command-line tools use this to create a context when generating migrations. It points at
/// a local design.db file, not at the application's database path.
/// </summary>
public sealed class DesignTimeFactory : IDesignTimeDbContextFactory<ClickDbContext>
{
    public ClickDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<ClickDbContext>().UseSqlite("Data Source=design.db").Options;
        return new ClickDbContext(options);
    }
}
