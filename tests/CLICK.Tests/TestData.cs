using CLICK.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CLICK.Tests;

/// <summary>Un dossier de données temporaire (AppPaths) et ses services, supprimé après le test.</summary>
public sealed class TestData : IDisposable
{
    public TestData()
    {
        Paths = new AppPaths(Path.Combine(Path.GetTempPath(), "click-tests", Guid.NewGuid().ToString("N")));
        var services = new ServiceCollection();
        services.AddSingleton(Paths);
        services.AddDbContextFactory<ClickDbContext>(o => o.UseSqlite(Paths.ConnectionString));
        services.AddSingleton<BackupService>();
        services.AddSingleton<DatabaseInitializer>();
        Services = services.BuildServiceProvider();
    }

    public AppPaths Paths { get; }
    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public ClickDbContext Db() => Get<IDbContextFactory<ClickDbContext>>().CreateDbContext();

    public void Dispose()
    {
        Services.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Paths.Root, true); } catch (IOException) { }
    }
}
