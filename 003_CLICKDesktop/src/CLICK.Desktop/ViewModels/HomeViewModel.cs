/*
 * Fills the home dashboard each time the screen is navigated to, then sends the user to other
 * screens through the shell. OnNavigatedToAsync builds the greeting, reloads the category grid,
 * copies the report service's dashboard figures into bindable properties, and counts stock alerts
 * by kind. The shell refreshes its own alerts only after all of this is loaded. Each command asks
 * the shell to open another view model by name, sometimes with a parameter.
 */
using System.Collections.ObjectModel;
using CLICK.Application;
using CLICK.Desktop.Services;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CLICK.Desktop.ViewModels;

/// <summary>
/// Accueil : tableau de bord simple (ventes du caissier connecté) + grille des familles.
/// </summary>
public sealed partial class HomeViewModel : ViewModelBase, INavigable
{
    private readonly ShellViewModel _shell;
    private readonly CatalogService _catalog;
    private readonly ReportService _reports;
    private readonly StockService _stock;
    private readonly UserSession _session;
    private readonly SettingsService _settings;

    public HomeViewModel(ShellViewModel shell, CatalogService catalog, ReportService reports,
                         StockService stock, UserSession session, SettingsService settings)
    {
        _shell = shell;
        _catalog = catalog;
        _reports = reports;
        _stock = stock;
        _session = session;
        _settings = settings;
        // Empty lists give the non-nullable chart properties a value before the first navigation
        // replaces them.
        _week = Array.Empty<decimal>();
        _weekLabels = Array.Empty<string>();
        _greeting = "";
    }

    public ObservableCollection<Category> Categories { get; } = new();
    public ObservableCollection<Sale> RecentSales { get; } = new();

    // ---- Tableau du dashboard ----
    [ObservableProperty] private decimal _todayRevenue;
    /// <summary>
    /// A null profit hides the profit figure, because ShowProfit tests it for null.
    /// </summary>
    [ObservableProperty] private decimal? _todayProfit;
    [ObservableProperty] private decimal? _change;
    [ObservableProperty] private int _todaySales;
    [ObservableProperty] private bool _ownSalesOnly;
    [ObservableProperty] private IReadOnlyList<decimal> _week;
    [ObservableProperty] private IReadOnlyList<string> _weekLabels;
    [ObservableProperty] private int _outOfStock;
    [ObservableProperty] private int _lowStock;
    [ObservableProperty] private int _expiring;
    [ObservableProperty] private string _greeting;

    public bool CanSell => _session.Has(Permission.Sell);
    public bool CanSeeProducts => _session.Has(Permission.ManageProducts);
    public bool CanSeeStock => _session.Has(Permission.ViewStock);
    public bool CanSeeReports => _session.Has(Permission.ReportsView);
    /// <summary>
    /// ShowProfit and RevenueTitle are computed and have no generated notification, so
    /// OnNavigatedToAsync raises their change events by hand.
    /// </summary>
    public bool ShowProfit => TodayProfit is not null;

    /// <summary>« Ventes du jour » (magasin) ou « Mes ventes du jour » (caissier).</summary>
    public string RevenueTitle => OwnSalesOnly ? "Mes ventes du jour" : "Ventes du jour";

    public async Task OnNavigatedToAsync(object? parameter)
    {
        int hour = DateTime.Now.Hour;
        // The cut-off is strictly before 18: at 17:59 the greeting is "Bonjour", and at 18:00 it
        // is "Bonsoir".
        string part = hour < 18 ? "Bonjour" : "Bonsoir";
        // With no current user the name is null, and the interpolation leaves that slot empty.
        string? name = _session.Current?.DisplayName;
        Greeting = $"{part} {name}, bienvenue chez {(await _settings.GetAsync()).ShopName}";

        // Clearing first keeps repeated visits from adding the same categories again.
        Categories.Clear();
        var hidden = (await _settings.GetAsync()).HiddenHomeCategoryIds;
        // Only root categories (no ParentId) whose Id is not in the settings' hidden list reach
        // the grid.
        foreach (var c in (await _catalog.ListCategoriesAsync(false))
                 .Where(c => c.ParentId is null && !hidden.Contains(c.Id)))
            Categories.Add(c);

        var d = await _reports.DashboardAsync();
        TodayRevenue = d.TodayRevenue;
        TodayProfit = d.TodayProfit;
        Change = d.ChangeVsYesterdayPct;
        TodaySales = d.TodaySales;
        OwnSalesOnly = d.OwnSalesOnly;
        Week = d.Last7Days.Select(x => x.Revenue).ToList();
        // Day names are abbreviated in French and cut to three characters, so "lun." becomes
        // "lun".
        WeekLabels = d.Last7Days.Select(x => x.Day.ToString("ddd",
            new System.Globalization.CultureInfo("fr-FR"))[..3]).ToList();
        // The recent sales list is cleared and refilled on each visit, like the categories.
        RecentSales.Clear();
        foreach (var s in d.RecentSales) RecentSales.Add(s);

        var alerts = await _stock.AlertsAsync();
        // Alerts are counted by exact Kind text, so any other kind is not counted in these three
        // totals.
        OutOfStock = alerts.Count(a => a.Kind == "Rupture");
        LowStock = alerts.Count(a => a.Kind == "Faible");
        Expiring = alerts.Count(a => a.Kind == "Péremption");

        OnPropertyChanged(nameof(ShowProfit));
        OnPropertyChanged(nameof(RevenueTitle));

        await _shell.RefreshAlertsAsync();
    }

    [RelayCommand] private Task NewSaleAsync() => _shell.GoAsync(nameof(PosViewModel));
    /// <summary>
    /// The clicked category is passed on as the parameter for the products screen.
    /// </summary>
    [RelayCommand] private Task OpenCategoryAsync(Category c) => _shell.GoAsync(nameof(ProductsViewModel), c);
    [RelayCommand] private Task OpenStockAsync() => _shell.GoAsync(nameof(StockViewModel));
    [RelayCommand] private Task OpenReportsAsync() => _shell.GoAsync(nameof(ReportsViewModel));
    [RelayCommand] private Task OpenHistoryAsync() => _shell.GoAsync(nameof(HistoryViewModel));

    /// <summary>
    /// This opens the same stock screen as OpenStockAsync, but passes "alerts" as its parameter.
    /// </summary>
    [RelayCommand] private Task OpenAlertsAsync() => _shell.GoAsync(nameof(StockViewModel), "alerts");
}
