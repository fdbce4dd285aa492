/*
 * Registers the application core in a dependency-injection container: the paths object, a clock
 * (the system clock unless one is supplied), a SQLite context factory built from the paths'
 * connection string, and each listed service as one shared instance. It then scans the assembly
 * holding ServiceBase and adds any concrete subclass not yet registered. It returns the same
 * collection so calls can chain.
 */
using System.Reflection;
using CLICK.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CLICK.Application;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddClickCore(this IServiceCollection services, AppPaths paths, TimeProvider? clock = null)
    {
        services.AddSingleton(paths);
        services.AddSingleton(clock ?? TimeProvider.System);
        // A factory is registered instead of a context, so each caller creates and disposes its
        // own context against the same SQLite connection string.
        services.AddDbContextFactory<ClickDbContext>(o => o.UseSqlite(paths.ConnectionString));
        services.AddSingleton<BackupService>();
        services.AddSingleton<DatabaseInitializer>();
        services.AddSingleton<UserSession>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<AuthService>();
        services.AddSingleton<CatalogService>();
        services.AddSingleton<StockService>();
        services.AddSingleton<SaleService>();
        services.AddSingleton<PurchaseService>();
        services.AddSingleton<CashService>();
        services.AddSingleton<ReportService>();
        services.AddSingleton<ImportService>();
        services.AddSingleton<LicenseService>();
        services.AddSingleton<AutoBackupService>();
        // Filet : tout service restant de la bibliothèque est enregistré (un service déjà
        // déclaré est ignoré).
        foreach (var t in typeof(ServiceBase).Assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false } && t.IsSubclassOf(typeof(ServiceBase))))
            if (services.All(d => d.ServiceType != t))
                services.AddSingleton(t);
        return services;
    }
}
