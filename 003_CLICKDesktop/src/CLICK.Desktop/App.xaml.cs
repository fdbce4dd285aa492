/*
 * Starts the desktop application in a fixed order: it builds the service container, initializes
 * the database, checks for an automatic backup, shows the main window and then starts the main
 * view-model. Services must be assigned before anything resolves through App.Services, and the
 * database is ready before the backup check or any view-model uses it. The backup check runs once
 * at launch and again on every timer tick. It runs through RunAutoBackupAsync, which turns any
 * failure into a log entry and a warning toast instead of stopping startup.
 */
using System.Windows;
using System.Windows.Threading;
using CLICK.Application;
using CLICK.Desktop.Services;
using CLICK.Desktop.ViewModels;
using CLICK.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CLICK.Desktop;

/// <summary>Démarrage : services, base de données, sauvegarde automatique, fenêtre principale, licence puis connexion.</summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Shared container, null until OnStartup assigns it. Code without constructor injection
    /// resolves from it, as SaleDetailViewModel does to get a fresh ReturnViewModel.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// The timer ticks on the UI thread. Thirty minutes is only how often the due check runs;
    /// RunIfDueAsync compares against the configured interval and decides whether a backup is
    /// actually made.
    /// </summary>
    private readonly DispatcherTimer _backupTimer = new() { Interval = TimeSpan.FromMinutes(30) };

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Services = ConfigureServices().BuildServiceProvider();

        await Services.GetRequiredService<DatabaseInitializer>().InitializeAsync();
        // The first check runs before the timer starts, so a backup that is already due is made at
        // launch instead of thirty minutes later.
        await RunAutoBackupAsync();
        _backupTimer.Tick += async (_, _) => await RunAutoBackupAsync();
        _backupTimer.Start();

        var main = Services.GetRequiredService<MainViewModel>();
        // The window is shown before StartAsync runs, so dialogs opened during the start flow find
        // a visible MainWindow, which DialogService requires before it uses the window as their
        // owner.
        MainWindow = new MainWindow { DataContext = main };
        MainWindow.Show();
        await main.StartAsync();
    }

    /// <summary>
    /// Returns the collection unbuilt; OnStartup builds it. AddClickCore registers the core
    /// services with the default paths, and the desktop services are singletons, so every
    /// view-model shares one toast list and one navigator.
    /// </summary>
    private static ServiceCollection ConfigureServices()
    {
        var services = new ServiceCollection();
        services.AddClickCore(AppPaths.Default());
        services.AddLogging(b => b.AddDebug());
        services.AddSingleton<Toasts>();
        services.AddSingleton<DialogService>();
        services.AddSingleton<ReceiptPrinter>();
        services.AddSingleton<Navigator>();

        // Écrans et pages : une seule instance (la caisse garde son panier pendant la visite des autres pages).
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<PosViewModel>();
        services.AddSingleton<HomeViewModel>();
        services.AddSingleton<ProductsViewModel>();
        services.AddSingleton<CategoriesViewModel>();
        services.AddSingleton<StockViewModel>();
        services.AddSingleton<PurchasesViewModel>();
        services.AddSingleton<SuppliersViewModel>();
        services.AddSingleton<CustomersViewModel>();
        services.AddSingleton<ReportsViewModel>();
        services.AddSingleton<EmployeesViewModel>();
        services.AddSingleton<HistoryViewModel>();
        services.AddSingleton<CashRegisterViewModel>();
        services.AddSingleton<SettingsViewModel>();

        // Écrans de connexion et dialogues : une instance neuve à chaque ouverture.
        services.AddTransient<LoginViewModel>();
        services.AddTransient<SetupViewModel>();
        services.AddTransient<ProductEditorViewModel>();
        services.AddTransient<CategoryEditorViewModel>();
        services.AddTransient<PartyEditorViewModel>();
        services.AddTransient<UserEditorViewModel>();
        services.AddTransient<RoleEditorViewModel>();
        services.AddTransient<PurchaseEditorViewModel>();
        services.AddTransient<ImportProductsViewModel>();
        services.AddTransient<StockMovementViewModel>();
        services.AddTransient<CashCloseViewModel>();
        services.AddTransient<SaleDetailViewModel>();
        services.AddTransient<ReturnViewModel>();
        return services;
    }

    /// <summary>
    /// Every exception is caught here, so neither startup nor a timer tick fails because of a
    /// backup. The logger and Toasts are resolved only when an error actually occurs.
    /// </summary>
    private static async Task RunAutoBackupAsync()
    {
        try { await Services.GetRequiredService<AutoBackupService>().RunIfDueAsync(); }
        catch (Exception ex)
        {
            Services.GetRequiredService<ILogger<App>>().LogError(ex, "Sauvegarde automatique impossible");
            Services.GetRequiredService<Toasts>().Warning("Sauvegarde automatique impossible : " + ex.Message);
        }
    }
}
