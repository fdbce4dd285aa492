/*
 * Drives the stock screen. It loads the product list once into `_all`, computes the stock value
 * and the low, out and expiring counts, and rebuilds the bound `Items` collection from the current
 * filter and search text. Movement history is loaded separately into `Movements` for a date range,
 * optionally limited to the selected product. After a movement is recorded or reversed, or on
 * refresh, the view model reloads both products and history. `OnNavigatedToAsync` must read the
 * expiry settings before the first load, because `IsExpiring` depends on them.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

using CLICK.Application;

using CLICK.Desktop.Services;

using CLICK.Domain;



using CommunityToolkit.Mvvm.ComponentModel;

using CommunityToolkit.Mvvm.Input;



using Microsoft.Extensions.DependencyInjection;



namespace CLICK.Desktop.ViewModels;



/// <summary>Catalogue du stock et suivi des ressources (alertes, historique).</summary>
[RequiresPermission(Permission.ViewStock)]
public sealed partial class StockViewModel :
    ViewModelBase, INavigable

{
    private readonly StockLookupService lookup;

    private readonly StockService stock;

    private readonly SettingsService settings;

    private readonly UserSession session;

    private readonly AdminService admin;   // annulation de mouvement


    [ObservableProperty]
    private MovementRow? _selectedMovement;

    /// <summary>
    /// Full unfiltered list from the last load. `ApplyFilter` rebuilds `Items` from it, so changing
    /// the search or filter does not call the lookup service.
    /// </summary>
    private List<Product> _all = new();

    /// <summary>
    /// Stays at 30 until `OnNavigatedToAsync` replaces it with the shop setting.
    /// </summary>
    private int _expiryDays = 30;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private StockFilter _filter = StockFilter.All;

    [ObservableProperty]
    private Product? _selected;

    [ObservableProperty]
    private decimal _stockValue;

    [ObservableProperty]
    private int _productCount;

    [ObservableProperty]
    private int _lowCount;

    [ObservableProperty]
    private int _outCount;

    [ObservableProperty]
    private int _expiryCount;

    [ObservableProperty]
    private bool _expiryEnabled;

    [ObservableProperty]
    private int _tabIndex;

    [ObservableProperty]
    private DateTime? _historyFrom = DateTime.Today.AddDays(-30);                 // défaut : 30 jours

    [ObservableProperty]
    private DateTime? _historyTo = DateTime.Today;

    [ObservableProperty]
    private bool _historySelectedOnly;                      // ne montrer que le produit sélectionné


    public StockViewModel(StockLookupService lookup, StockService stock,
        SettingsService settings, UserSession session, AdminService admin)
    {
        this.lookup = lookup;
        this.stock = stock;
        this.settings = settings;
        this.session = session;
        this.admin = admin;
        Items = new ObservableCollection<Product>();
        Movements = new ObservableCollection<MovementRow>();
    }


    /// <summary>
    /// False when no user is signed in.
    /// </summary>
    public bool IsOwner => session.Current?.IsOwner ?? false;

    [RelayCommand]
    private async Task ReverseMovementAsync()
    {
        MovementRow? row = SelectedMovement;
        // The row is captured first, so the confirmation and the reversal use the same movement
        // even if the selection changes meanwhile.
        if (row is null) { Toasts.Warning("Sélectionnez un mouvement."); return; }
        if (!Dialogs.Confirm("Annuler le mouvement",
            $"Annuler ce mouvement ({row.Movement.Quantity:+0.###;-0.###} sur « {row.Movement.Product?.Name} ») ?\nUn mouvement inverse sera enregistré.",
            "Annuler le mouvement", danger: true)) return;

        // Reloads only when `RunAsync` reports that the reversal succeeded. Both reloads then run
        // inside a single `RunAsync`.
        if (await RunAsync(() => admin.ReverseStockMovementAsync(row.Movement.Id), "Mouvement annulé, stock corrigé."))
        {
            // recalcule le stock affiché sur les quantités corrigées
            await RunAsync(async () =>
            {
                await LoadAsync();
                await LoadHistoryCoreAsync();
            });
        }
    }

    /// <summary>Produits (filtrés).</summary>
    public ObservableCollection<Product> Items { get; }

    /// <summary>Mouvements du produit sélectionné.</summary>
    public ObservableCollection<MovementRow> Movements { get; }

    /// <summary>Le propriétaire voit prix d'achat et valeur.</summary>
    public bool ShowCost => session.Has(Permission.ProfitsView);

    /// <summary>Ajout, modification, mouvements.</summary>
    public bool CanEdit => session.Has(Permission.StockAdjust);


    public async Task OnNavigatedToAsync(object? parameter)
    {
        ShopSettings s = await settings.GetAsync();
        ExpiryEnabled = s.ExpiryEnabled;
        _expiryDays = s.ExpiryAlertDays;
        // The "alerts" parameter selects the Alerts filter, and any other string becomes the
        // search text. Either setter runs `ApplyFilter` on the old `_all`, which `LoadAsync` then
        // refreshes.
        if (parameter is string p && p == "alerts") Filter = StockFilter.Alerts;
        else if (parameter is string q) SearchText = q;
        await LoadAsync();
        await LoadHistoryCoreAsync();
    }


    private async Task LoadAsync()
    {
        // The product objects are replaced on reload, so the selection is restored by Id. If the
        // product no longer passes the filter, `Selected` becomes null.
        int? keep = Selected?.Id;
        _all = await lookup.StockListAsync();

        // Only products with positive quantity add to the value, so negative stock never reduces
        // the total.
        StockValue = _all.Where(p => p.Quantity > 0).Sum(p => p.StockValue);
        ProductCount = _all.Count;
        LowCount = _all.Count(p => p.State == StockState.Low);
        OutCount = _all.Count(p => p.State == StockState.Out);
        ExpiryCount = _all.Count(IsExpiring);

        ApplyFilter();
        Selected = Items.FirstOrDefault(p => p.Id == keep); // reste sélectionné après un mouvement
    }


    /// <summary>
    /// With 30 days, a product counts if its expiry date is on or before today plus 30 days, which
    /// includes dates already past. When expiry is disabled, no product counts.
    /// </summary>
    private bool IsExpiring(Product p)
        => ExpiryEnabled && p.ExpiryDate.HasValue
            && p.ExpiryDate.Value <= DateTime.Today.AddDays(_expiryDays);


    private void ApplyFilter()
    {
        // Trimming means a search of only spaces applies no text filter.
        string t = SearchText.Trim();
        // Alerts combines Low, Out and any other non-Ok state with expiring products. An unknown
        // filter value keeps every product.
        var q = _all.Where(p => Filter switch
        {
            StockFilter.Low => p.State == StockState.Low,
            StockFilter.Out => p.State == StockState.Out,
            StockFilter.Expiry => IsExpiring(p),
            StockFilter.Alerts => p.State != StockState.Ok || IsExpiring(p),
            _ => true,
        });
        // Name, reference and category use culture-aware, case-insensitive matching. Barcodes use
        // the default ordinal, case-sensitive `Contains`.
        if (t.Length > 0)
            q = q.Where(p => p.Name.Contains(t, StringComparison.CurrentCultureIgnoreCase)
                || (p.Reference?.Contains(t, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (p.Category?.Name.Contains(t, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || p.Barcodes.Any(b => b.Code.Contains(t)));

        // The same collection instance is cleared and refilled, so the view's binding stays
        // attached.
        Items.Clear();
        foreach (Product p in q) Items.Add(p);
    }


    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnFilterChanged(StockFilter value) => ApplyFilter();


    partial void OnSelectedChanged(Product? value)
    {
        // The selection matters to the history only when it is restricted to the selected product.
        if (HistorySelectedOnly) _ = LoadHistoryAsync();
    }

    /// <summary>
    /// The task is discarded, so each date change starts a reload without awaiting the previous
    /// one.
    /// </summary>
    partial void OnHistoryFromChanged(DateTime? value) => _ = LoadHistoryAsync();

    partial void OnHistoryToChanged(DateTime? value) => _ = LoadHistoryAsync();

    partial void OnHistorySelectedOnlyChanged(bool value) => _ = LoadHistoryAsync();


    [RelayCommand]
    private Task LoadHistoryAsync() => RunAsync(LoadHistoryCoreAsync);


    private async Task LoadHistoryCoreAsync()
    {
        // When restricted but nothing is selected, -1 is sent instead of null, which keeps the
        // query distinct from the unrestricted one. The upper bound is the day after `HistoryTo`,
        // so a To of the 10th includes the whole 10th. At most 1000 movements are loaded.
        IReadOnlyList<StockMovement> rows = await stock.HistoryAsync(
            productId: HistorySelectedOnly ? (Selected?.Id ?? -1) : (int?)null,
            from: HistoryFrom?.Date,
            to: HistoryTo?.Date.AddDays(1),
            take: 1000);

        Movements.Clear();
        foreach (StockMovement m in rows) Movements.Add(new MovementRow(m));
    }


    [RelayCommand]
    private async Task MoveAsync(string operation)
    {
        if (Selected is null)
        {
            Toasts.Warning("Sélectionnez d'abord un produit dans la liste.");
            return;
        }

        // A fresh dialog view model is resolved for each movement. `Enum.Parse` throws if the
        // command parameter does not name a `StockOperation`.
        StockMovementViewModel vm = App.Services.GetRequiredService<StockMovementViewModel>();
        vm.Init(Selected, Enum.Parse<StockOperation>(operation));
        // Reloads only when the dialog returns true.
        if (Dialogs.Show(vm) != true) return;

        await RunAsync(async () =>
        {
            await LoadAsync();
            await LoadHistoryCoreAsync();
        });
    }


    [RelayCommand]
    private Task RefreshAsync() => RunAsync(async () =>
    {
        await LoadAsync();
        await LoadHistoryCoreAsync();
    });


    [RelayCommand]
    private void Export()
    {
        string? path = Dialogs.SaveFile("Classeur Excel (*.xlsx)|*.xlsx", $"Stock {DateTime.Now:yyyy-MM-dd}.xlsx");
        if (path is null) return;

        // This column order must match the order in which each row is built below. The cost
        // columns depend on `ShowCost` in both places.
        List<string> cols = ["Produit", "Code-barres", "Catégorie", "Quantité"];
        if (ShowCost) cols.Add("Prix d'achat");
        cols.Add("Prix de vente");
        if (ShowCost) cols.Add("Valeur du stock");
        cols.AddRange(["Stock minimum", "État"]);

        // Exports `Items`, which is the filtered view, not the full list.
        List<IReadOnlyList<object?>> rows = Items.Select(p =>
        {
            var row = new List<object?>
            {
                p.Name, p.Barcodes.FirstOrDefault()?.Code, p.Category?.Name, p.Quantity,
            };
            if (ShowCost) row.Add(p.PurchasePrice);
            row.Add(p.SalePrice);
            if (ShowCost) row.Add(p.StockValue);
            // Any state other than Low or Out is labelled as in stock.
            row.AddRange([p.MinStock, p.State switch
            {
                StockState.Low => "Stock faible",
                StockState.Out => "Rupture",
                _ => "En stock",
            }]);
            return (IReadOnlyList<object?>)row;
        }).ToList();

        var summary = new List<(string, string)>
        {
            ("Produits", ProductCount.ToString()),
            ("Stock faible", LowCount.ToString()),
            ("Ruptures", OutCount.ToString()),
        };
        // When cost is visible, the stock value is inserted as the first summary line.
        if (ShowCost) summary.Insert(0, ("Valeur du stock (prix d'achat)", StockValue.Format()));

        // Only `IOException` is reported as a toast. Other exceptions propagate to the caller.
        try
        {
            ExportService.ToExcel(path, "État du stock", summary, [new ExportService.Section("Stock", cols, rows)]);
            Toasts.Success("Export Excel enregistré.");
        }
        catch (IOException e) { Toasts.Error("Export impossible : " + e.Message); }
    }
}
