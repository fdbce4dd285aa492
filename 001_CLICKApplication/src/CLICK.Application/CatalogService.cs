/*
 * Manages the catalogue (categories, units and products with their barcodes) plus suppliers and
 * customers, opening one short-lived context per call through DbAsync. Write methods first check a
 * session permission, validate input, change tracked entities, add an audit entry and save. Reads
 * use AsNoTracking, so the entities they return are detached. Product creation and update share
 * Validate, Apply, AllCodes, CheckBarcodesAsync and CheckDuplicateNameAsync, which normalise
 * barcodes and reject a code or name already used by another product. Scanning goes from
 * ScanLookupAsync, which reads the barcode table, to FindByBarcodeAsync, which falls back to the
 * product reference.
 */
namespace CLICK.Application;

using Microsoft.EntityFrameworkCore;
using CLICK.Domain;
using CLICK.Infrastructure;

/// <summary>Catalogue produits / catégories / unités, plus fournisseurs et clients.</summary>
public sealed class CatalogService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c)
    : ServiceBase(f, s, c)
{
    // ---------------------------------------------------------------- Catégories

    public async Task<List<Category>> ListCategoriesAsync(bool includeInactive = false)
    {
        await using var db = await DbAsync();
        var q = db.Categories.AsNoTracking().AsQueryable();
        if (!includeInactive) q = q.Where(x => x.IsActive);
        // Categories with equal SortOrder are listed alphabetically.
        return await q.OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToListAsync();
    }

    /// <summary>
    /// A null id creates a category; otherwise the existing row is loaded with FirstAsync, which
    /// throws if the id does not exist.
    /// </summary>
    public async Task<Category> SaveCategoryAsync(
        int? id, string name, string? description, int? parentId, string? icon, string? color, bool isActive)
    {
        var user = Session.Require(Permission.ManageProducts);
        await using var db = await DbAsync();
        name = Required(name, "Nom");
        if (parentId.HasValue && parentId == id)
            throw new BusinessException("Une catégorie ne peut pas être son propre parent.");

        // Names only need to be unique among siblings of the same parent. On update the row's own
        // id is excluded, so saving it unchanged is not reported as a duplicate.
        var duplicate = await db.Categories
            .AnyAsync(x => x.Name == name && x.ParentId == parentId && x.Id != (id ?? 0));
        if (duplicate) throw new BusinessException("Une catégorie porte déjà ce nom.");

        Category cat;
        if (id is null)
        {
            // A new category is placed after its siblings. With sibling orders 0, 1 and 4 it gets
            // 5. With no siblings, the nullable MaxAsync yields null, so -1 + 1 = 0.
            var order = await db.Categories.Where(x => x.ParentId == parentId)
                .Select(x => (int?)x.SortOrder).MaxAsync() ?? -1;
            cat = db.Categories.Add(new Category { SortOrder = order + 1 }).Entity;
        }
        else
        {
            cat = await db.Categories.FirstAsync(x => x.Id == id);
        }

        // SortOrder is not touched on update, so a category moved to another parent keeps its old
        // position number.
        cat.Name = name;
        cat.Description = description?.Trim();
        cat.ParentId = parentId;
        cat.Icon = icon;
        cat.Color = color;
        cat.IsActive = isActive;

        db.Audit(user.Id, isActive ? "Catégorie enregistrée" : "Catégorie désactivée", name, Now);
        await db.SaveChangesAsync();
        return cat;
    }

    public async Task SetCategoryActiveAsync(int id, bool active)
    {
        var user = Session.Require(Permission.ManageProducts);
        await using var db = await DbAsync();
        var cat = await db.Categories.FirstAsync(x => x.Id == id);
        cat.IsActive = active;
        db.Audit(user.Id, active ? "Catégorie réactivée" : "Catégorie désactivée", cat.Name, Now);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Only the sign of direction counts, so -3 moves up one place exactly like -1. After the swap
    /// every sibling is renumbered 0..n-1, which also closes gaps. Example: A(0), B(3), C(7) with C
    /// moved up gives A, C, B stored as 0, 1, 2.
    /// </summary>
    public async Task MoveCategoryAsync(int id, int direction)
    {
        Session.Require(Permission.ManageProducts);
        await using var db = await DbAsync();
        var cat = await db.Categories.FirstAsync(x => x.Id == id);
        // The siblings query runs on the same tracking context that loaded cat, so it returns that
        // same instance and IndexOf finds it by reference. Inactive siblings are included.
        var siblings = await db.Categories.Where(x => x.ParentId == cat.ParentId)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToListAsync();
        var index = siblings.IndexOf(cat);
        var target = index + Math.Sign(direction);
        // At either end of the list nothing is changed or saved.
        if (target < 0 || target >= siblings.Count) return;

        (siblings[index], siblings[target]) = (siblings[target], siblings[index]);
        for (var i = 0; i < siblings.Count; i++) siblings[i].SortOrder = i;
        await db.SaveChangesAsync();
    }

    // ---------------------------------------------------------------- Unités metier

    public async Task<List<Unit>> ListUnitsAsync()
    {
        await using var db = await DbAsync();
        // Only active units are returned, in creation (Id) order.
        return await db.Units.AsNoTracking().Where(u => u.IsActive).OrderBy(u => u.Id).ToListAsync();
    }

    /// <summary>Crée une unité « métier » personnalisée, par nom.</summary>
    public async Task<Unit> AddUnitAsync(string name, string symbol, bool allowsDecimal)
    {
        Session.Require(Permission.ManageProducts);
        await using var db = await DbAsync();
        name = Required(name, "Nom de l'unité");
        // Units are unique by name. A blank symbol falls back to the name.
        if (await db.Units.AnyAsync(u => u.Name == name))
            throw new BusinessException("Cette unité existe déjà.");

        var unit = db.Units.Add(new Unit
        {
            Name = name,
            Symbol = string.IsNullOrWhiteSpace(symbol) ? name : symbol.Trim(),
            AllowsDecimal = allowsDecimal,
        }).Entity;
        await db.SaveChangesAsync();
        return unit;
    }

    // ---------------------------------------------------------------- Produits

    public async Task<List<Product>> SearchProductsAsync(
        string? text = null, int? categoryId = null, bool includeInactive = false, int take = 500)
    {
        // A user holding ProductsView passes directly; otherwise Sell is required.
        if (!Session.Has(Permission.ProductsView)) Session.Require(Permission.Sell);
        await using var db = await DbAsync();

        var q = db.Products.AsNoTracking()
            .Include(p => p.Category).Include(p => p.SubCategory)
            .Include(p => p.Unit).Include(p => p.Supplier).Include(p => p.Barcodes)
            .AsQueryable();

        if (!includeInactive) q = q.Where(p => p.IsActive);
        // A category id matches products whose main category or subcategory equals it.
        if (categoryId is { } cid) q = q.Where(p => p.CategoryId == cid || p.SubCategoryId == cid);

        if (!string.IsNullOrWhiteSpace(text))
        {
            // The trimmed text is wrapped in % for a contains match on name, reference, brand or
            // any barcode. Any % or _ typed by the user is left in and acts as a LIKE wildcard.
            var t = "%" + text.Trim() + "%";
            q = q.Where(p => EF.Functions.Like(p.Name, t)
                             || EF.Functions.Like(p.Reference, t)
                             || EF.Functions.Like(p.Brand, t)
                             || p.Barcodes.Any(b => EF.Functions.Like(b.Code, t)));
        }

        // take caps the result after sorting by name, 500 rows by default.
        return await q.OrderBy(p => p.Name).Take(take).ToListAsync();
    }

    public async Task<Product?> GetProductAsync(int id)
    {
        await using var db = await DbAsync();
        // Returns null when the id is unknown. It loads fewer navigations than
        // SearchProductsAsync: no subcategory or supplier.
        return await db.Products.AsNoTracking()
            .Include(p => p.Category).Include(p => p.Unit).Include(p => p.Barcodes)
            .FirstOrDefaultAsync(p => p.Id == id);
    }

    /// <summary>Trouve un produit par code-barres, ou à défaut par sa référence.</summary>
    public async Task<Product?> FindByBarcodeAsync(string code)
    {
        code = code.Trim();
        // Blank input returns null without touching the database.
        if (code.Length == 0) return null;

        await using var db = await DbAsync();
        // A barcode match ignores IsActive, while the reference fallback below only returns active
        // products.
        var byBarcode = await db.Products.AsNoTracking()
            .Include(p => p.Category).Include(p => p.Unit)
            .FirstOrDefaultAsync(p => p.Barcodes.Any(b => b.Code == code));
        if (byBarcode is not null) return byBarcode;

        return await db.Products.AsNoTracking()
            .Include(p => p.Category).Include(p => p.Unit)
            .FirstOrDefaultAsync(p => p.Reference == code && p.IsActive);
    }

    /// <summary>
    /// Résout un code scanné : code-barres de conditionnement (un carton « vaut »
    /// plusieurs unités), code produit à l'unité, ou référence. Le deuxième
    /// élément retourné est la quantité à ajouter à la ligne.
    /// </summary>
    public async Task<(Product Product, decimal Quantity)?> ScanLookupAsync(string code)
    {
        code = code.Trim();
        if (code.Length == 0) return null;

        await using var db = await DbAsync();
        // Unit codes are stored with PackQuantity 1 by create and update, so they also resolve
        // here. A carton code with PackQuantity 12 yields (product, 12).
        var pack = await db.ProductBarcodes.AsNoTracking()
            .Include(b => b.Product).ThenInclude(p => p.Category)
            .Include(b => b.Product).ThenInclude(p => p.Unit)
            .FirstOrDefaultAsync(b => b.Code == code);
        if (pack?.Product is { } viaPack) return (viaPack, pack.PackQuantity);

        var product = await FindByBarcodeAsync(code);
        // This path is reached when no barcode row matches, so in practice it resolves by
        // reference, always with quantity 1.
        return product is null ? null : (product, 1m);
    }

    public async Task<Product> CreateProductAsync(ProductInput input)
    {
        var user = Session.Require(Permission.ManageProducts);
        Validate(input);
        await using var db = await DbAsync();
        // The transaction covers both SaveChangesAsync calls, so the product and its opening stock
        // are committed together. If an exception occurs before CommitAsync, the transaction is
        // disposed uncommitted and nothing persists.
        await using var tx = await db.Database.BeginTransactionAsync();

        var codes = await CheckBarcodesAsync(db, AllCodes(input), productId: null);
        await CheckDuplicateNameAsync(db, input.Name, productId: null);

        var p = new Product { CreatedAt = Now, UpdatedAt = Now };
        Apply(p, input);
        p.PurchasePrice = input.PurchasePrice;
        p.SalePrice = input.SalePrice;
        // Codes come from CheckBarcodesAsync, so they are trimmed, non-empty and unique, with a
        // positive pack quantity.
        p.Barcodes = [.. codes.Select(c => new ProductBarcode { Code = c.Code, PackQuantity = c.Quantity })];
        db.Products.Add(p);
        // The product is saved before the stock step so that p carries its generated Id when
        // ApplyStock receives it.
        await db.SaveChangesAsync();

        // A zero initial quantity records no movement. Validate does not check InitialQuantity, so
        // a negative value is passed through.
        if (input.InitialQuantity != 0)
            db.ApplyStock(p, input.InitialQuantity, StockMovementType.OpeningStock,
                user.Id, Now, "Stock initial");

        db.Audit(user.Id, "Création produit", $"{p.Name} — achat {input.PurchasePrice} / vente {input.SalePrice}", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return p;
    }

    public async Task<Product> UpdateProductAsync(int id, ProductInput input)
    {
        var user = Session.Require(Permission.ManageProducts);
        Validate(input);
        await using var db = await DbAsync();

        // Barcodes are loaded because they are reconciled in place below. A missing product raises
        // BusinessException here, not the InvalidOperationException that FirstAsync would throw.
        var p = await db.Products.Include(x => x.Barcodes).FirstOrDefaultAsync(x => x.Id == id)
                ?? throw new BusinessException("Produit introuvable.");

        // Any change to either price by a non-owner is refused before barcodes or name are
        // checked, so nothing else is saved.
        if ((p.SalePrice != input.SalePrice || p.PurchasePrice != input.PurchasePrice)
            && !user.IsOwner)
            throw new PermissionDeniedException("Seul le propriétaire peut modifier les prix.");

        var codes = await CheckBarcodesAsync(db, AllCodes(input), id);
        await CheckDuplicateNameAsync(db, input.Name, id);

        // Traçabilité des changements de prix
        if (p.SalePrice != input.SalePrice || p.PurchasePrice != input.PurchasePrice)
            db.Audit(user.Id, "Changement de prix",
                $"{p.Name} : achat {p.PurchasePrice}→{input.PurchasePrice}, vente {p.SalePrice}→{input.SalePrice}", Now);

        Apply(p, input);
        p.PurchasePrice = input.PurchasePrice;
        p.SalePrice = input.SalePrice;
        p.UpdatedAt = Now;

        // Codes retirés : supprimés. Codes conservés : mis à jour (cartons
        // renommés ou recomptés). Codes nouveaux : ajoutés.
        p.Barcodes.RemoveAll(b => codes.All(c => c.Code != b.Code));
        foreach (var c in codes)
        {
            var existing = p.Barcodes.FirstOrDefault(b => b.Code == c.Code);
            if (existing is null)
                p.Barcodes.Add(new ProductBarcode { Code = c.Code, PackQuantity = c.Quantity });
            else
                existing.PackQuantity = c.Quantity;
        }

        db.Audit(user.Id, "Modification produit", p.Name, Now);
        // No explicit transaction here: all changes, including both audit entries, go out in this
        // single save.
        await db.SaveChangesAsync();
        return p;
    }

    public async Task SetProductActiveAsync(int id, bool active)
    {
        var user = Session.Require(Permission.ManageProducts);
        await using var db = await DbAsync();
        var p = await db.Products.FirstAsync(x => x.Id == id);
        p.IsActive = active;
        p.UpdatedAt = Now;
        db.Audit(user.Id, active ? "Produit réactivé" : "Produit désactivé", p.Name, Now);
        await db.SaveChangesAsync();
    }

    private static void Validate(ProductInput input)
    {
        // These checks only throw; the trimmed name used for storage comes from Apply.
        Required(input.Name, "Nom");
        NonNegative(input.PurchasePrice, "Prix d'achat");
        NonNegative(input.SalePrice, "Prix de vente");
        NonNegative(input.MinStock, "Stock minimum");
    }

    private static void Apply(Product p, ProductInput i)
    {
        p.Name = i.Name.Trim();
        // A blank reference is stored as null, so the reference lookup in FindByBarcodeAsync never
        // matches an empty value.
        p.Reference = string.IsNullOrWhiteSpace(i.Reference) ? null : i.Reference.Trim();
        p.CategoryId = i.CategoryId;
        p.SubCategoryId = i.SubCategoryId;
        p.Brand = i.Brand?.Trim();
        p.Description = i.Description?.Trim();
        p.MinStock = i.MinStock;
        p.UnitId = i.UnitId;
        p.SupplierId = i.SupplierId;
        p.PhotoPath = i.PhotoPath;
        p.ExpiryDate = i.ExpiryDate;
        p.IsActive = i.IsActive;
    }

    /// <summary>
    /// Les codes produit (quantité 1) plus les codes-barres de carton.
    /// </summary>
    private static IEnumerable<PackBarcode> AllCodes(ProductInput input) =>
        input.Barcodes.Select(b => new PackBarcode(b, 1m)).Concat(input.PackBarcodes);

    /// <summary>
    /// Un code-barres appartient à un seul produit :
    /// rejeté s'il est déjà donné. Retourne les codes utiles — non vides,
    /// sans doublon, quantité de conditionnement &gt; 0.
    /// </summary>
    private static async Task<List<PackBarcode>> CheckBarcodesAsync(
        ClickDbContext db, IEnumerable<PackBarcode> barcodes, int? productId)
    {
        // Codes are trimmed, blanks dropped, and repeats collapsed to the last entry. Because
        // AllCodes lists unit codes before pack codes, a code given as both keeps its pack
        // quantity: "123" plus pack " 123 "×12 becomes one code 123 with quantity 12.
        var codes = barcodes
            .Select(b => b with { Code = b.Code.Trim() })
            .Where(b => b.Code.Length > 0)
            .GroupBy(b => b.Code).Select(g => g.Last()).ToList();

        // Quantities are checked after de-duplication, so a zero on a discarded repeat is not
        // reported.
        if (codes.Any(c => c.Quantity <= 0))
            throw new BusinessException("La quantité d'un conditionnement doit être supérieure à 0.");

        foreach (var code in codes.Select(c => c.Code))
        {
            // One query per code. On update, the product's own existing codes are excluded so they
            // may be kept.
            var owner = await db.ProductBarcodes
                .Where(b => b.Code == code && b.ProductId != (productId ?? 0))
                .Select(b => b.Product.Name)
                .FirstOrDefaultAsync();
            if (owner is not null)
                throw new BusinessException($"Le code-barres {code} est déjà attribué à « {owner} ».");
        }
        return codes;
    }

    /// <summary>Le nom d'un produit est unique.</summary>
    private static async Task CheckDuplicateNameAsync(ClickDbContext db, string name, int? productId)
    {
        var n = name.Trim();
        // Names are compared after trimming with plain equality, so whether case is ignored
        // depends on the database collation.
        var exists = await db.Products.AnyAsync(p => p.Name == n && p.Id != (productId ?? 0));
        if (exists) throw new BusinessException($"Un produit « {n} » existe déjà.");
    }

    // ---------------------------------------------------------------- Fournisseurs

    public async Task<List<Supplier>> ListSuppliersAsync(bool includeInactive = false)
    {
        await using var db = await DbAsync();
        // includeInactive is part of the predicate, so a single query serves both cases.
        return await db.Suppliers.AsNoTracking()
            .Where(x => includeInactive || x.IsActive)
            .OrderBy(x => x.Name).ToListAsync();
    }

    public async Task<Supplier> SaveSupplierAsync(int? id, PartyInput input)
    {
        var user = Session.Require(Permission.ManageSuppliers);
        await using var db = await DbAsync();

        // Unlike products and categories, suppliers get no duplicate-name check. An unknown id
        // makes FirstAsync throw.
        var supplier = id is null
            ? db.Suppliers.Add(new Supplier { CreatedAt = Now }).Entity
            : await db.Suppliers.FirstAsync(s => s.Id == id);

        supplier.Name = Required(input.Name, "Nom");
        supplier.Phone = input.Phone?.Trim();
        supplier.Address = input.Address?.Trim();
        supplier.Notes = input.Notes?.Trim();
        supplier.IsActive = input.IsActive;

        db.Audit(user.Id, "Fournisseur enregistré", supplier.Name, Now);
        await db.SaveChangesAsync();
        return supplier;
    }

    // ---------------------------------------------------------------- Clients

    public async Task<List<Customer>> ListCustomersAsync(string? text = null, bool includeInactive = false)
    {
        await using var db = await DbAsync();
        var q = db.Customers.AsNoTracking().Where(x => includeInactive || x.IsActive);
        if (!string.IsNullOrWhiteSpace(text))
        {
            var t = "%" + text.Trim() + "%";
            // The customer search matches the pattern against name or phone.
            q = q.Where(x => EF.Functions.Like(x.Name, t) || EF.Functions.Like(x.Phone, t));
        }
        return await q.OrderBy(x => x.Name).ToListAsync();
    }

    public async Task<Customer> SaveCustomerAsync(int? id, PartyInput input)
    {
        var user = Session.Require(Permission.ManageCustomers);
        await using var db = await DbAsync();

        // Same create-or-load pattern as suppliers, gated by ManageCustomers instead.
        var customer = id is null
            ? db.Customers.Add(new Customer { CreatedAt = Now }).Entity
            : await db.Customers.FirstAsync(s => s.Id == id);

        customer.Name = Required(input.Name, "Nom");
        customer.Phone = input.Phone?.Trim();
        customer.Address = input.Address?.Trim();
        customer.Notes = input.Notes?.Trim();
        customer.IsActive = input.IsActive;

        db.Audit(user.Id, "Client enregistré", customer.Name, Now);
        await db.SaveChangesAsync();
        return customer;
    }

    /// <summary>Historique des ventes d'un client.</summary>
    public async Task<List<Sale>> CustomerHistoryAsync(int customerId)
    {
        Session.Require(Permission.ManageCustomers);
        await using var db = await DbAsync();
        // Held tickets are left out. Sales come newest first by Id, each with its lines loaded.
        return await db.Sales.AsNoTracking().Include(x => x.Lines)
            .Where(x => x.CustomerId == customerId && x.Status != SaleStatus.HeldTicket)
            .OrderByDescending(x => x.Id).ToListAsync();
    }
}
