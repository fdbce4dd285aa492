/*
 * Drives the dialog that creates or edits a product. LoadAsync fills the lookup lists and, for an
 * existing product, copies its stored values into the text and selection properties. Commands then
 * edit barcodes, packs, the photo and units, and SaveAsync validates the text fields, builds a
 * ProductInput and calls the catalog's create or update. LoadAsync must run first, because it sets
 * _id, which drives Title, IsNew, ShowInitialQuantity and CanEditPrices, and fills _allCategories,
 * which OnCategoryChanged filters into SubCategories. Prices stay as text until save, so the pack
 * price summary reparses them each time.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CLICK.Application;
using CLICK.Domain;
using CLICK.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CLICK.Desktop.ViewModels;

/// <summary>Création / modification d'un produit.</summary>
public sealed partial class ProductEditorViewModel : DialogViewModelBase
{
    private readonly CatalogService _catalog;
    private readonly SettingsService _settings;
    private readonly UserSession _session;
    private readonly AppPaths _paths;

    /// <summary>
    /// Null means a new product; set only by LoadAsync.
    /// </summary>
    private int? _id;
    /// <summary>
    /// Holds every category, inactive ones included, so sub-categories can be refiltered whenever
    /// the main category changes.
    /// </summary>
    private List<Category> _allCategories = [];
    /// <summary>
    /// The edited product's current sub-category, so that OnCategoryChanged still lists it even if
    /// it is now inactive.
    /// </summary>
    private int? _productSubCategoryId;

    public ObservableCollection<Category> Categories { get; } = [];
    public ObservableCollection<Category> SubCategories { get; } = [];
    public ObservableCollection<Unit> Units { get; } = [];
    public ObservableCollection<Supplier> Suppliers { get; } = [];
    public ObservableCollection<string> Barcodes { get; } = [];
    /// <summary>
    /// The caller can turn this off before showing the dialog; ShowInitialQuantity combines it with
    /// IsNew.
    /// </summary>
    public bool AllowInitialQuantity { get; set; } = true;

    public ProductEditorViewModel(CatalogService catalog, SettingsService settings, UserSession session, AppPaths paths)
    {
        _catalog = catalog;
        _settings = settings;
        _session = session;
        _paths = paths;
    }

    public override string Title => _id is null ? "Nouveau produit" : "Modifier le produit";
    public override double DialogWidth => 780;

    public bool IsNew => _id is null;

    /// <summary>Le stock initial ne se saisit qu'à la création d'un produit.</summary>
    public bool ShowInitialQuantity => IsNew && AllowInitialQuantity;

    /// <summary>Le prix d'achat est confidentiel : un vendeur ne peut pas le modifier sur un produit existant.</summary>
    public bool CanEditPrices => IsNew || (_session.Current?.IsOwner ?? false);

    /// <summary>Produit créé/modifié (pour sélection auto au retour).</summary>
    public Product? Saved { get; private set; }

    public async Task LoadAsync(int? productId = null, string? barcode = null)
    {
        _id = productId;
        // Governs whether the expiry date is sent on save.
        ExpiryEnabled = (await _settings.GetAsync()).ExpiryEnabled;
        _allCategories = await _catalog.ListCategoriesAsync(includeInactive: true);
        foreach (var u in await _catalog.ListUnitsAsync()) Units.Add(u);
        var suppliers = await _catalog.ListSuppliersAsync(includeInactive: true);

        var p = productId is null ? null : await _catalog.GetProductAsync(productId.Value);
        // Must be set before Category is assigned below, since OnCategoryChanged reads it when
        // building the sub-category list.
        _productSubCategoryId = p?.SubCategoryId;
        // Catégories principales actives (ou celle du produit) ; sous-catégories filtrées dynamiquement.
        foreach (var c in _allCategories.Where(c => c.ParentId is null && (c.IsActive || c.Id == p?.CategoryId))) Categories.Add(c);
        // Inactive suppliers are left out unless the product already uses one, so its stored
        // supplier can still be selected.
        foreach (var s in suppliers.Where(s => s.IsActive || s.Id == p?.SupplierId)) Suppliers.Add(s);

        if (p is null)
        {
            // A barcode passed by the caller is pre-filled for a new product, trimmed; blank
            // values are ignored.
            if (!string.IsNullOrWhiteSpace(barcode)) Barcodes.Add(barcode.Trim());
            Unit = Units.FirstOrDefault();
        }
        else
        {
            Name = p.Name; Reference = p.Reference ?? "";
            Brand = p.Brand ?? ""; Description = p.Description ?? "";
            // Purchase price shows up to four decimals, sale price two, minimum stock three; for
            // example 12.5000 becomes "12.5".
            PurchasePriceText = p.PurchasePrice.ToString("0.####");
            SalePriceText = p.SalePrice.ToString("0.##");
            MinStockText = p.MinStock.ToString("0.###");
            Category = Categories.FirstOrDefault(c => c.Id == p.CategoryId);
            // Only finds a match because assigning Category on the previous line already refilled
            // SubCategories; reversing the two lines leaves SubCategory null.
            SubCategory = SubCategories.FirstOrDefault(c => c.Id == p.SubCategoryId);
            Unit = Units.FirstOrDefault(u => u.Id == p.UnitId);
            Supplier = Suppliers.FirstOrDefault(s => s.Id == p.SupplierId);
            PhotoPath = p.PhotoPath;
            ExpiryDate = p.ExpiryDate;
            IsActive = p.IsActive;
            foreach (var b in p.Barcodes)
            {
                // A pack quantity of exactly 1 marks a plain barcode; any other quantity is shown
                // as a pack.
                if (b.PackQuantity == 1m) Barcodes.Add(b.Code);
                else Packs.Add(new PackBarcode(b.Code, b.PackQuantity));
            }
        }
        // Title, IsNew and CanEditPrices are computed from the plain field _id, so their change
        // has to be raised by hand.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(CanEditPrices));
    }

    // --------------------------- champs ---------------------------
    [ObservableProperty] private string _purchasePriceText = "0";
    [ObservableProperty] private string _salePriceText = "0";
    [ObservableProperty] private string _initialQuantityText = "0";
    [ObservableProperty] private string _minStockText = "0";

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _reference = "";
    [ObservableProperty] private string _brand = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private Category? _category;
    [ObservableProperty] private Category? _subCategory;
    [ObservableProperty] private Unit? _unit;
    [ObservableProperty] private Supplier? _supplier;
    [ObservableProperty] private string? _photoPath;
    [ObservableProperty] private DateTime? _expiryDate;
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string _newBarcode = "";
    [ObservableProperty] private string? _error;

    /// <summary>Date d'expiration : prise en compte uniquement si le réglage est activé.</summary>
    [ObservableProperty] private bool _expiryEnabled;

    /// <summary>Conditionnements scannables (code + nombre d'unités), ex. cartouche ×10.</summary>
    public ObservableCollection<PackBarcode> Packs { get; } = [];
    [ObservableProperty] private string _newPackCode = "";
    [ObservableProperty] private string _newPackQuantityText = "10";

    /// <summary>
    /// PackPriceInfo reads both price texts, so it is refreshed whenever either one changes.
    /// </summary>
    partial void OnPurchasePriceTextChanged(string value) => OnPropertyChanged(nameof(PackPriceInfo));

    partial void OnSalePriceTextChanged(string value) => OnPropertyChanged(nameof(PackPriceInfo));

    // --------------------------- catégories principale / sous ---------------------------
    partial void OnCategoryChanged(Category? value)
    {
        // The list is emptied first, so choosing no category leaves no sub-categories to pick
        // from.
        SubCategories.Clear();
        if (value is null) return; // aucune catégorie → pas de sous-catégorie
        // Only direct children of the chosen category, active ones or the product's own
        // sub-category.
        foreach (var s in _allCategories.Where(c => c.ParentId == value.Id && (c.IsActive || c.Id == _productSubCategoryId))) SubCategories.Add(s);
    }

    // --------------------------- actions ---------------------------
    [RelayCommand]
    private void AddBarcode()
    {
        var b = NewBarcode.Trim();
        if (b.Length == 0) return;
        // Duplicates are ignored using exact, case-sensitive string comparison; the input box is
        // cleared either way.
        if (!Barcodes.Contains(b)) Barcodes.Add(b);
        NewBarcode = "";
    }

    [RelayCommand]
    private void RemoveBarcode(string? code)
    {
        if (code is not null) Barcodes.Remove(code);
    }

    [RelayCommand]
    private void AddPack()
    {
        var code = NewPackCode.Trim();
        if (code.Length == 0) return;
        // The quantity must be above 1, since a quantity of 1 is a plain barcode; a parse failure
        // or a value of 1 or less sets Error and keeps the input.
        if (!ImportService.TryParseDecimal(NewPackQuantityText, out var qty) || qty <= 1m)
        { Error = "Le conditionnement doit contenir au moins 2 unités (ex. cartouche = 10 paquets)."; return; }

        // A code cannot be both a plain barcode and a pack, and an existing pack with the same
        // code is replaced, so the latest quantity wins.
        Barcodes.Remove(code);
        var existing = Packs.FirstOrDefault(p => p.Code == code);
        if (existing is not null) Packs.Remove(existing);
        Packs.Add(new PackBarcode(code, qty));
        OnPropertyChanged(nameof(PackPriceInfo));
        // Clearing Error on success is what lets SaveAsync tell a valid pack from an invalid one.
        NewPackCode = ""; Error = null;
    }

    [RelayCommand]
    private void RemovePack(PackBarcode? pack)
    {
        if (pack is not null) Packs.Remove(pack);
        // Refreshes the summary, which may now describe a different first pack or none.
        OnPropertyChanged(nameof(PackPriceInfo));
    }

    /// <summary>Récap des prix d'un conditionnement (prix unitaire × quantité du pack).</summary>
    public string PackPriceInfo
    {
        get
        {
            // Only the first pack is summarised; for a pack of 10 and a sale price of "25", the
            // sale part shows Money.Format(250).
            var p = Packs.FirstOrDefault();
            if (p is null) return "";
            ImportService.TryParseDecimal(PurchasePriceText, out var pp);
            ImportService.TryParseDecimal(SalePriceText, out var sp);
            return $"Lot ×{p.Quantity:0.###} : achat {Money.Format(pp * p.Quantity)} · vente {Money.Format(sp * p.Quantity)}";
        }
    }

    /// <summary>Saisie directe du prix d'un lot ; rétro-calcule le prix unitaire (arrondi).</summary>
    [RelayCommand]
    private void SetPricesPerPack()
    {
        var p = Packs.FirstOrDefault();
        if (p is null) { Error = "Ajoutez d'abord un conditionnement (ex. cartouche ×10)."; return; }
        // A null answer means the prompt was dismissed, and the method stops with no prices
        // changed.
        var purchase = Dialogs.PromptNumber("Prix d'achat du lot", $"Prix d'achat d'un lot de {p.Quantity:0.###} unités.", "Prix d'achat du lot (DA)");
        if (purchase is null) return;
        var sale = Dialogs.PromptNumber("Prix de vente du lot", $"Prix de vente d'un lot de {p.Quantity:0.###} unités.", "Prix de vente du lot (DA)");
        if (sale is null) return;

        // The unit price is the lot price divided by the pack quantity, passed through Money.Round
        // and shown with up to two decimals; a lot of 12 sold for 1000 gives 83.33.
        PurchasePriceText = Money.Round(purchase.Value / p.Quantity).ToString("0.##");
        SalePriceText = Money.Round(sale.Value / p.Quantity).ToString("0.##");
    }

    [RelayCommand]
    private void BrowsePhoto()
    {
        var path = Dialogs.OpenFile("Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg", "Photo du produit");
        if (path is null) return;
        // The chosen image is copied into the images folder under a new GUID name with the same
        // extension, so names cannot collide; PhotoPath then points at the copy.
        var dest = Path.Combine(_paths.ImagesDir, Guid.NewGuid().ToString("N") + Path.GetExtension(path));
        File.Copy(path, dest);
        PhotoPath = dest;
    }

    [RelayCommand]
    private void ClearPhoto() => PhotoPath = null;

    [RelayCommand]
    private async Task AddUnitAsync()
    {
        var name = Dialogs.Prompt("Nouvelle unité", "Unité personnalisée (ex. Sachet, Douzaine).", "Nom de l'unité");
        if (name is null) return;
        await RunAsync(async () =>
        {
            // The typed name is used for both of the first two arguments.
            var u = await _catalog.AddUnitAsync(name, name, false);
            // The new unit is added to the list and selected right away.
            Units.Add(u); Unit = u;
        });
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        await RunAsync(async () =>
        {
            Error = null;
            // Text still sitting in the input boxes is committed first, so a code typed without
            // pressing Add is still saved.
            if (!string.IsNullOrWhiteSpace(NewBarcode)) AddBarcode(); // code encore dans la zone de saisie

            // Code de conditionnement encore dans la zone de saisie : l'enregistrer avec les autres champs.
            if (!string.IsNullOrWhiteSpace(NewPackCode))
            {
                AddPack();
                if (Error is not null) return; // conditionnement invalide : erreur déjà affichée
            }

            // Stops at the first invalid field, which has already set Error; blank fields count as
            // zero.
            if (!TryNum(PurchasePriceText, "Prix d'achat", out var pp)
                || !TryNum(SalePriceText, "Prix de vente", out var sp)
                || !TryNum(MinStockText, "Stock minimum", out var min)
                || !TryNum(InitialQuantityText, "Quantité initiale", out var init))
                return;

            // Only a sale price strictly below the purchase price asks for confirmation; equal
            // prices pass.
            if (sp < pp && !Dialogs.Confirm("Prix de vente", "Le prix de vente est inférieur au prix d'achat. Enregistrer quand même ?"))
                return;

            // Initial quantity is sent only when it was shown, and the expiry date is sent as null
            // when the setting is off.
            var input = new ProductInput
            {
                Name = Name, Reference = Reference, Brand = Brand, Description = Description,
                PurchasePrice = pp, SalePrice = sp,
                InitialQuantity = ShowInitialQuantity ? init : 0m, MinStock = min,
                CategoryId = Category?.Id, SubCategoryId = SubCategory?.Id,
                UnitId = Unit?.Id, SupplierId = Supplier?.Id,
                PhotoPath = PhotoPath, ExpiryDate = ExpiryEnabled ? ExpiryDate : null, IsActive = IsActive,
                Barcodes = Barcodes.ToList(),
                PackBarcodes = Packs.ToList()
            };

            try
            {
                // A BusinessException is shown in Error and keeps the dialog open; other exception
                // types are not caught here.
                Saved = _id is null
                    ? await _catalog.CreateProductAsync(input)
                    : await _catalog.UpdateProductAsync(_id.Value, input);
            }
            catch (BusinessException ex) { Error = ex.Message; return; }

            // Saved is set before Close so the caller can read the product afterwards.
            Toasts.Success($"Produit « {Saved.Name} » enregistré.");
            Close(true);
        });
    }

    [RelayCommand]
    private void Cancel() => Close(false);

    /// <summary>
    /// A blank text is valid and yields 0; unparseable or negative text sets Error naming the
    /// field, so "-5" for the minimum stock is rejected.
    /// </summary>
    private bool TryNum(string text, string field, out decimal value)
    {
        if (string.IsNullOrWhiteSpace(text)) { value = 0; return true; }
        if (ImportService.TryParseDecimal(text, out value) && value >= 0) return true;
        Error = $"« {field} » : valeur invalide.";
        return false;
    }
}
