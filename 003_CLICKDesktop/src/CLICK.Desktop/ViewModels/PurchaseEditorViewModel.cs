/*
 * Runs the dialog that creates or edits a purchase. Suppliers are loaded first, and lines come
 * from barcode scans, search picks or an existing purchase passed to LoadForEditAsync.
 * ValidateAsync turns the lines into a PurchaseRequest and sends it to PurchaseService for a new
 * purchase, or to AdminService when _editing is set. Each line item gets a callback that raises
 * the Total notification, and Add and RemoveLine raise it too. On success the result is kept in
 * Saved and the dialog closes with true.
 */
using System.Collections.ObjectModel;
using CLICK.Application;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace CLICK.Desktop.ViewModels;

public sealed partial class PurchaseEditorViewModel(
    PurchaseService purchases,
    CatalogService catalog,
    StockLookupService lookup,
    AdminService admin) : DialogViewModelBase
{
    /// <summary>
    /// Null means a new purchase. It drives Title and decides which service ValidateAsync calls.
    /// </summary>
    private Purchase? _editing;

    [ObservableProperty] private Supplier? _supplier;
    [ObservableProperty] private string _invoiceNumber = "";
    [ObservableProperty] private DateTime? _date = DateTime.Today;
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _scanText = "";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string? _error;

    public override string Title => _editing is null ? "Nouvel achat" : $"Modifier l'achat {_editing.Number}";

    public async Task LoadForEditAsync(Purchase purchase)
    {
        await LoadAsync();
        _editing = purchase;
        if (purchase.Supplier is { IsActive: false } inactive) Suppliers.Add(inactive); // fournisseur désactivé depuis : gardé
        // The supplier is taken from Suppliers by Id so the selection is one of the listed
        // instances. It stays null when none matches.
        Supplier = Suppliers.FirstOrDefault(s => s.Id == purchase.SupplierId);
        InvoiceNumber = purchase.InvoiceNumber ?? "";
        Date = purchase.Date;
        Notes = purchase.Notes ?? "";
        foreach (var l in purchase.Lines)
        {
            // Each product is reloaded from the catalog, and a missing one aborts the whole load.
            var product = await catalog.GetProductAsync(l.ProductId)
                ?? throw new BusinessException($"Produit introuvable : {l.ProductName}.");
            // Lines start with pack 1, and the stored values go into the text fields: quantity 2.5
            // shows as "2.5", and a cost keeps at most four decimals.
            Lines.Add(new PurchaseLineItem(product, 1m, () => OnPropertyChanged(nameof(Total)))
            {
                QuantityText = l.Quantity.ToString("0.###"),
                CostText = l.UnitCost.ToString("0.####")
            });
        }
        // Title reads a plain field, so its change has to be announced by hand.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Total));
    }

    public override double DialogWidth => 1000;

    public ObservableCollection<Supplier> Suppliers { get; } = [];
    public ObservableCollection<PurchaseLineItem> Lines { get; } = [];
    public ObservableCollection<Product> SearchResults { get; } = [];

    public decimal Total => Lines.Sum(l => l.Total);

    public Purchase? Saved { get; private set; }

    public async Task LoadAsync()
    {
        foreach (var s in await catalog.ListSuppliersAsync(false))
            Suppliers.Add(s);
    }

    private void Add(Product p, decimal pack = 1m)
    {
        // Lines merge only on the same product and the same pack, so a pack scanned twice
        // increments one line while a single-unit pick of that product gets its own line.
        var existing = Lines.FirstOrDefault(l => l.Product.Id == p.Id && l.Pack == pack);
        if (existing is not null) existing.Increment();
        else Lines.Add(new PurchaseLineItem(p, pack, () => OnPropertyChanged(nameof(Total))));
        OnPropertyChanged(nameof(Total));
    }

    [RelayCommand]
    private Task ScanAsync() => RunAsync(async () =>
    {
        var code = ScanText.Trim();
        // The box is cleared before the lookup, so the next scan starts empty whatever the
        // outcome.
        ScanText = "";
        if (code.Length == 0) return;
        var hit = await catalog.ScanLookupAsync(code);
        if (hit is not null && hit.Value.Product.IsActive)
        {
            // The quantity returned with the scan hit becomes the line's pack.
            Add(hit.Value.Product, hit.Value.Quantity);
            return;
        }
        if (hit is not null)
        {
            Toasts.Warning($"« {hit.Value.Product.Name} » est désactivé : réactivez-le dans Produits.");
            return;
        }
        // An unknown code: offer to create the product right here instead of
        // sending the purchaser off to another screen and back.
        if (!Dialogs.Confirm("Code inconnu",
            $"Aucun produit ne porte le code {code}.\nCréer ce produit maintenant ?",
            okText: "Créer le produit")) return;
        var editor = App.Services.GetRequiredService<ProductEditorViewModel>();
        editor.AllowInitialQuantity = false;
        await editor.LoadAsync(null, code);
        // A line is added only when the dialog returns true and the editor holds a saved product.
        if (Dialogs.Show(editor) is not true || editor.Saved is not { } created) return;
        Add(created);
        if (created.Quantity > 0)
            Toasts.Warning("Un stock initial a été saisi dans la fiche : ajustez la "
                         + "quantité de la ligne pour ne pas le compter deux fois.");
    });

    /// <summary>
    /// The search is started without awaiting it.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = SearchAsync(value);

    private async Task SearchAsync(string text)
    {
        try
        {
            var hits = await lookup.SearchForPurchaseAsync(text, 12);
            // Results from an older query are dropped when the text has changed meanwhile, so a
            // slow reply cannot overwrite newer results.
            if (text != SearchText) return;
            SearchResults.Clear();
            foreach (var p in hits) SearchResults.Add(p);
        }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
    }

    [RelayCommand]
    private void Pick(Product p)
    {
        Add(p);
        // Clearing the text triggers one more search, this time with an empty string.
        SearchText = "";
    }

    [RelayCommand]
    private void RemoveLine(PurchaseLineItem line)
    {
        Lines.Remove(line);
        OnPropertyChanged(nameof(Total));
    }

    [RelayCommand]
    private Task ValidateAsync() => RunAsync(async () =>
    {
        Error = null;
        if (Lines.Count == 0) { Error = "Ajoutez au moins un produit."; return; }
        // A null stock quantity or unit cost marks a line with invalid input. The first such line
        // is named in Error, and nothing is sent.
        var bad = Lines.FirstOrDefault(l => l.StockQuantity is null || l.StockUnitCost is null);
        if (bad is not null)
        {
            Error = $"Quantité, prix ou lot invalide pour « {bad.Product.Name} ».";
            return;
        }
        // A missing date falls back to today, and a missing supplier sends a null id.
        var request = new PurchaseRequest(
            Supplier?.Id, InvoiceNumber, Date ?? DateTime.Today, Notes,
            Lines.Select(l => new PurchaseRequestLine(
                l.Product.Id, l.StockQuantity!.Value, l.StockUnitCost!.Value)).ToList());
        try
        {
            Saved = _editing is null
                ? await purchases.CreateAsync(request)
                : await admin.UpdatePurchaseAsync(_editing.Id, request);
        }
        catch (BusinessException ex) { Error = ex.Message; return; }
        Toasts.Success(_editing is null
            ? $"Achat {Saved.Number} enregistré, stock mis à jour."
            : $"Achat {Saved.Number} modifié, stock corrigé.");
        Close(true);
    });

    /// <summary>
    /// Closing with false leaves Saved unset unless a validation already succeeded.
    /// </summary>
    [RelayCommand] private void Cancel() => Close(false);
}
