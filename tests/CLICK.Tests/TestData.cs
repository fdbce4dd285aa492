/*
 * Test fixtures: an adjustable clock and a per-test environment wiring the real services over a
 * temporary data folder. The container gets this clock, so moving Clock moves the time every
 * service sees. OwnerAsync and SignInEmployeeAsync set the signed-in user that later service calls
 * are checked against, and Dispose removes the folder.
 */
using CLICK.Application;
using CLICK.Domain;
using CLICK.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CLICK.Tests;

/// <summary>Horloge réglable des tests.</summary>
public sealed class TestClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;
    /// <summary>
    /// The base TimeProvider derives GetLocalNow from this, so local time follows Now as well.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => Now.ToUniversalTime();
    /// <summary>
    /// Negative spans move the clock back, as ReportTests does to date a sale yesterday.
    /// </summary>
    public void Advance(TimeSpan by) => Now += by;
}

/// <summary>Un dossier de données temporaire (AppPaths) et les services tels que AddClickCore les joint.</summary>
public sealed class TestData : IDisposable
{
    public TestData()
    {
        Paths = new AppPaths(Path.Combine(Path.GetTempPath(), "click-tests", Guid.NewGuid().ToString("N")));
        // Clock is already set here, because property initializers run before the constructor
        // body.
        Services = new ServiceCollection().AddClickCore(Paths, Clock).BuildServiceProvider();
    }

    /// <summary>
    /// 10 December 2026, 10:00 UTC. The year appears in sale numbers, and SaleTests searches
    /// December 2026.
    /// </summary>
    public TestClock Clock { get; } = new(new DateTimeOffset(2026, 12, 10, 10, 0, 0, TimeSpan.Zero));
    public AppPaths Paths { get; }
    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// A new context on each call, which the caller disposes.
    /// </summary>
    public ClickDbContext Db() => Get<IDbContextFactory<ClickDbContext>>().CreateDbContext();

    /// <summary>Base initialisée.</summary>
    public static async Task<TestData> StartAsync()
    {
        var data = new TestData();
        await data.Get<DatabaseInitializer>().InitializeAsync();
        return data;
    }

    /// <summary>Base initialisée, propriétaire créé et connecté.</summary>
    public static async Task<TestData> OwnerAsync()
    {
        var data = await StartAsync();
        var auth = data.Get<AuthService>();
        await auth.CreateOwnerAsync("patron", "Le Patron", "secret1");
        await auth.LoginAsync("patron", "secret1");
        return data;
    }

    /// <summary>Crée un employé aux droits donnés et le connecte (le propriétaire doit être connecté).</summary>
    public async Task<User> SignInEmployeeAsync(Permission rights, decimal maxDiscount = 0, string name = "employe")
    {
        var auth = Get<AuthService>();
        await auth.SaveUserAsync(null, new UserInput(name, name, "motdepasse", null, rights, maxDiscount, true));
        return await auth.LoginAsync(name, "motdepasse");
    }

    public Task<Product> ProductAsync(string name, decimal purchase, decimal sale, decimal quantity = 0, string? barcode = null,
        decimal minStock = 0) =>
        Get<CatalogService>().CreateProductAsync(new ProductInput
        {
            Name = name, PurchasePrice = purchase, SalePrice = sale, InitialQuantity = quantity, MinStock = minStock,
            Barcodes = barcode is null ? [] : [barcode],
        });

    public async Task<decimal> StockOfAsync(int productId)
    {
        await using var db = Db();
        return (await db.Products.FirstAsync(p => p.Id == productId)).Quantity;
    }

    public void Dispose()
    {
        Services.Dispose();
        // Releases pooled SQLite connections that could keep the database file open and block the
        // folder delete. A failed delete is ignored so cleanup never fails a test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Paths.Root, true); } catch (IOException) { }
    }
}
