/*
 * Drives the signed-in screen: a fixed table of side-menu entries is filtered by the session's
 * permissions into Menu, and the Navigator's Navigated event sets CurrentPage and highlights the
 * matching entry. InitializeAsync reads the session, shop settings and license status, fills the
 * stock alerts and then opens the home page, so it must run after sign-in. Navigation goes by
 * view-model class name: GoAsync looks the type up in this assembly and passes it to the Navigator
 * with an optional parameter, which search and alerts use to hand over a filter text. A one-second
 * timer keeps Now current.
 */
namespace CLICK.Desktop.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CLICK.Application;
using CLICK.Desktop.Services;
using CLICK.Domain;

/// <summary>One entry of the side menu.</summary>
public sealed partial class NavEntry(string label, string glyph, string viewModel, Permission? permission)
    : ObservableObject
{
    public string Label { get; } = label;
    public string Glyph { get; } = glyph;
    public string ViewModel { get; } = viewModel;
    public Permission? Permission { get; } = permission;  // null = always visible

    /// <summary>
    /// Set by the shell's Navigated handler, so the menu highlight follows whichever page is shown.
    /// </summary>
    [ObservableProperty]
    private bool _isActive;
}

/// <summary>
/// The main screen once signed in: top bar, side menu and content area.
/// Navigates to the other view-models through the Navigator.
/// </summary>
public sealed partial class ShellViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private readonly Navigator _navigator;
    private readonly UserSession _session;
    private readonly SettingsService _settings;
    private readonly LicenseService _license;
    private readonly StockService _stock;
    private readonly System.Windows.Threading.DispatcherTimer _clock;

    /// <summary>
    /// Each ViewModel string must equal a class name exactly, because GoAsync builds the full type
    /// name from it and the Navigated handler compares it with the page's GetType().Name; array
    /// order is menu order.
    /// </summary>
    private static readonly NavEntry[] AllEntries =
    [
        new("Accueil", "\uE80F", "HomeViewModel", null),
        new("Nouvelle vente", "\uE7BF", "PosViewModel", Permission.Sell),
        new("Produits", "\uE7B8", "ProductsViewModel", Permission.ManageProducts),
        new("Stock", "\uE8F1", "StockViewModel", Permission.ViewStock),
        new("Achats", "\uE719", "PurchasesViewModel", Permission.Purchases),
        new("Fournisseurs", "\uE806", "SuppliersViewModel", Permission.ManageSuppliers),
        new("Clients", "\uE716", "CustomersViewModel", Permission.ManageCustomers),
        new("Rapports", "\uE9D2", "ReportsViewModel", Permission.ReportsView),
        new("Employés", "\uE77B", "EmployeesViewModel", null),   // owner only
        new("Historique", "\uE81C", "HistoryViewModel", Permission.SaleHistory),
        new("Caisse", "\uE8C7", "CashRegisterViewModel", Permission.ManageCash),
        new("Paramètres", "\uE713", "SettingsViewModel", Permission.Admin),
    ];

    public ShellViewModel(MainViewModel main, Navigator navigator, UserSession session,
        SettingsService settings, LicenseService license, StockService stock)
    {
        _main = main;
        _navigator = navigator;
        _session = session;
        _settings = settings;
        _license = license;
        _stock = stock;

        // Runs for every navigation, including ones not started from the menu; if the page's class
        // has no menu entry, no entry stays active.
        _navigator.Navigated += vm =>
        {
            CurrentPage = vm;
            var name = vm.GetType().Name;
            foreach (var entry in Menu) entry.IsActive = entry.ViewModel == name;
        };
        _settings.Changed += s => ShopName = s.ShopName;

        // A DispatcherTimer raises Tick on the UI thread, so Now can be set directly for the bound
        // clock.
        _clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => Now = DateTime.Now;
        _clock.Start();
    }

    public ObservableCollection<NavEntry> Menu { get; } = [];
    public ObservableCollection<StockAlert> Alerts { get; } = [];

    [ObservableProperty] private object? _currentPage;
    [ObservableProperty] private DateTime _now = DateTime.Now;
    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _alertsOpen;
    [ObservableProperty] private string _licenseText = "";
    [ObservableProperty] private bool _licenseWarning;
    [ObservableProperty] private string _editionLabel = "Version Pro";

    /// <summary>
    /// These getters read the session and have no change notification of their own, which is why
    /// InitializeAsync raises it for them.
    /// </summary>
    public string UserName => _session.Current?.DisplayName ?? "";
    public string UserRole => _session.Current is { IsOwner: true } ? "Propriétaire"
        : _session.Current?.Role?.Name ?? "Employé";
    public bool IsOwner => _session.Current?.IsOwner == true;

    public async Task InitializeAsync()
    {
        // Build the menu according to the current user's permissions.
        Menu.Clear();
        foreach (var entry in AllEntries)
        {
            // Employees is gated by the owner flag alone; every other entry is skipped only when
            // it carries a permission the session lacks, so Home, with no permission, is always
            // kept.
            if (entry.ViewModel == nameof(EmployeesViewModel) ? !IsOwner
                : entry.Permission is { } p && !_session.Has(p))
                continue;
            Menu.Add(entry);
        }
        OnPropertyChanged(nameof(UserName));
        OnPropertyChanged(nameof(UserRole));
        OnPropertyChanged(nameof(IsOwner));

        var settings = await _settings.GetAsync();
        ShopName = settings.ShopName;

        var check = _license.Current;
        if (check?.Data is { } data)
        {
            // Example: a paid, non-lifetime license with 12 days left gives "Licence : 12 j
            // restants" and a warning; with 45 days it gives "Licence active" and no warning; a
            // demo always warns.
            var days = check.DaysLeft(DateTime.Now);
            LicenseText = data.IsDemo ? $"DÉMO : {days} j restants"
                : data.IsLifetime ? "Licence à vie"
                : days is <= 30 ? $"Licence : {days} j restants" : "Licence active";
            LicenseWarning = data.IsDemo || days is <= 30;
            EditionLabel = data.IsDemo ? "Version Démo" : "Version Pro";
        }

        await RefreshAlertsAsync();
        await GoAsync(nameof(HomeViewModel));
    }

    public async Task RefreshAlertsAsync()
    {
        Alerts.Clear();
        foreach (var alert in await _stock.AlertsAsync()) Alerts.Add(alert);
    }

    public Task GoAsync(string viewModelName, object? parameter = null)
    {
        // An unknown name shows a warning toast and returns a completed task without navigating.
        var type = typeof(ShellViewModel).Assembly.GetType($"CLICK.Desktop.ViewModels.{viewModelName}");
        if (type == null) { Toasts.Warning("Ce module n'est pas disponible."); return Task.CompletedTask; }
        return _navigator.NavigateAsync(type, parameter);
    }

    [RelayCommand]
    private Task NavigateAsync(NavEntry entry) => GoAsync(entry.ViewModel);

    [RelayCommand] private Task NewSaleAsync() => GoAsync(nameof(PosViewModel));

    [RelayCommand]
    private Task SearchAsync()
    {
        // The box is cleared before navigating; whitespace-only input does nothing, otherwise the
        // trimmed text goes to the products page as its parameter.
        var text = SearchText.Trim();
        SearchText = "";
        return text.Length == 0 ? Task.CompletedTask : GoAsync(nameof(ProductsViewModel), text);
    }

    [RelayCommand]
    private async Task ToggleAlertsAsync()
    {
        // Alerts are reloaded only when the panel opens, so the list shown is current; closing
        // just hides it.
        if (!AlertsOpen) await RefreshAlertsAsync();
        AlertsOpen = !AlertsOpen;
    }

    [RelayCommand]
    private Task OpenAlertAsync(StockAlert alert)
    {
        AlertsOpen = false;
        // The product name is passed to the stock page as its parameter.
        return GoAsync(nameof(StockViewModel), alert.Product.Name);
    }

    [RelayCommand]
    private void About()
    {
        var data = _license.Current?.Data;
        // The version is shown to three parts, and the license lines appear only when license data
        // is loaded.
        Dialogs.Alert("À propos de CLICK",
            $"CLICK — Caisse & Gestion de Stock\nVersion {typeof(ShellViewModel).Assembly.GetName().Version?.ToString(3)}\n\n" +
            (data != null ? $"Licence : {data.ShopName} ({data.OwnerName})\nValide depuis le {data.StartDate:dd/MM/yyyy}, {data.ExpiryLabel}\n" : "") +
            $"Code PC : {_license.MachineCode}", MessageKind.Info);
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // Cancelling keeps the session; confirming hands off to MainViewModel, which handles the
        // held bill, ends the session and shows login.
        if (!Dialogs.Confirm("Déconnexion", $"Fermer la session de {UserName} ?", "Se déconnecter", false)) return;
        await _main.LogoutAsync();
    }
}
