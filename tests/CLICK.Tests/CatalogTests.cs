/*
 * Covers the catalog service: categories (uniqueness, sort order, moving, deactivation), units,
 * products with barcodes, pack barcodes and opening stock, price-change permissions, search,
 * suppliers and customers. Through xUnit's IAsyncLifetime, each test gets a fresh TestData signed
 * in as owner, with its CatalogService, and the data is disposed afterwards. The small helpers
 * build inputs with fixed prices and save categories with default options.
 */
using CLICK.Application;
using CLICK.Domain;

namespace CLICK.Tests;

public class CatalogTests : IAsyncLifetime
{
    /// <summary>
    /// Both fields are set in InitializeAsync before any test runs; null! only silences the
    /// nullable warning until then.
    /// </summary>
    private TestData data = null!;
    private CatalogService cat = null!;

    public async Task InitializeAsync() => cat = (data = await TestData.OwnerAsync()).Get<CatalogService>();

    public Task DisposeAsync() { data.Dispose(); return Task.CompletedTask; }

    private static Task Refused(Func<Task> act) => Assert.ThrowsAsync<BusinessException>(act);

    /// <summary>
    /// Every product built here has purchase price 5 and sale price 10. Tests change other fields
    /// with 'with' expressions.
    /// </summary>
    private static ProductInput P(string name, params string[] codes) => new() { Name = name, PurchasePrice = 5, SalePrice = 10, Barcodes = codes };

    /// <summary>
    /// The last argument is the active flag. A false value gives a party that is listed only when
    /// inactive ones are requested.
    /// </summary>
    private static PartyInput Party(string name, string? phone = null, bool on = true) => new(name, phone, null, null, on);

    /// <summary>
    /// Passing an id updates that category; passing null creates a new one.
    /// </summary>
    private Task<Category> Cat(string name, int? parent = null, int? id = null) =>
        cat.SaveCategoryAsync(id, name, null, parent, null, null, true);

    [Fact]
    public async Task Categories_are_saved_deactivated_and_moved()
    {
        // The name is saved with surrounding spaces, yet the plain 'Jouets' on the next line is
        // refused as a duplicate, so names are compared trimmed.
        var toys = await Cat(" Jouets ");
        await Refused(() => Cat("Jouets"));
        // Making a category its own parent is refused.
        await Refused(() => Cat("Jouets", toys.Id, toys.Id));
        // The same name is accepted under a different parent, so uniqueness holds within one
        // parent.
        var sub = await Cat("Jouets", toys.Id);
        // The new top-level category gets SortOrder 8, after the eight seeded ones. The first
        // child of a parent starts at 0.
        Assert.Equal((8, 0), (toys.SortOrder, sub.SortOrder));
        // Moving by −1 places it before 'Autres produits'. Skip(7) then reads the last two of the
        // nine top-level names.
        await cat.MoveCategoryAsync(toys.Id, -1);
        var top = (await cat.ListCategoriesAsync()).Where(c => c.ParentId == null).Select(c => c.Name);
        Assert.Equal(new[] { "Jouets", "Autres produits" }, top.Skip(7));
        await cat.SetCategoryActiveAsync(toys.Id, false);
        // Inactive categories are hidden by default and returned only when true is passed.
        Assert.DoesNotContain(await cat.ListCategoriesAsync(), c => c.Id == toys.Id);
        Assert.Contains(await cat.ListCategoriesAsync(true), c => c.Id == toys.Id);
    }

    [Fact]
    public async Task Unit_is_added_once_and_listed()
    {
        // A blank symbol falls back to the unit name.
        Assert.Equal("Boîte", (await cat.AddUnitAsync("Boîte", " ", false)).Symbol);
        await Refused(() => cat.AddUnitAsync("Boîte", "bt", false));
        // The 11 seeded units plus the one added here make 12.
        Assert.Equal(12, (await cat.ListUnitsAsync()).Count);
    }

    [Fact]
    public async Task Product_creation_stores_codes_and_opening_stock()
    {
        using var db = data.Db();
        // Pack barcode 999 stands for 12 units. Scanning it yields quantity 12, while the plain
        // barcode and the reference yield 1.
        var p = await cat.CreateProductAsync(P("Eau", "111") with { Reference = "EAU", InitialQuantity = 6, PackBarcodes = [new("999", 12)] });
        var m = db.StockMovements.Single();
        // The opening quantity creates exactly one movement, of type OpeningStock, and sets the
        // product quantity to 6.
        Assert.Equal((p.Id, StockMovementType.OpeningStock, 6m, 6m), (m.ProductId, m.Type, m.Quantity, p.Quantity));
        async Task<(int, decimal)?> Scan(string code) => await cat.ScanLookupAsync(code) is { } r ? (r.Product.Id, r.Quantity) : null;
        Assert.Equal((p.Id, 12m), await Scan("999"));
        Assert.Equal((p.Id, 1m), await Scan("111"));
        Assert.Equal((p.Id, 1m), await Scan("EAU"));
        // A code already used as a pack barcode on another product is refused.
        await Refused(() => cat.CreateProductAsync(P("Jus", "999")));
    }

    [Fact]
    public async Task Only_owner_changes_prices_employee_may_rename()
    {
        var p = await cat.CreateProductAsync(P("Eau"));
        var eau = P("Eau") with { SalePrice = 11 };
        await cat.UpdateProductAsync(p.Id, eau);
        // Once an employee with ManageProducts is signed in, any price change throws
        // PermissionDeniedException. A rename still goes through and keeps the prices from the
        // owner's earlier update.
        await data.SignInEmployeeAsync(Permission.ManageProducts);
        await Assert.ThrowsAsync<PermissionDeniedException>(() => cat.UpdateProductAsync(p.Id, eau with { SalePrice = 12 }));
        await Assert.ThrowsAsync<PermissionDeniedException>(() => cat.UpdateProductAsync(p.Id, eau with { PurchasePrice = 6 }));
        await cat.UpdateProductAsync(p.Id, eau with { Name = "Eau minérale" });
        var saved = await cat.GetProductAsync(p.Id);
        Assert.Equal(("Eau minérale", 11m, 5m), (saved!.Name, saved.SalePrice, saved.PurchasePrice));
    }

    [Fact]
    public async Task Update_keeps_removes_and_adds_barcodes()
    {
        var p = await cat.CreateProductAsync(P("Eau", "A", "B") with { PackBarcodes = [new("P", 6)] });
        var juice = await cat.CreateProductAsync(P("Jus", "J"));
        // The update swaps B for C and changes the pack quantity of P from 6 to 10. A keeps its
        // row id, so unchanged codes are kept rather than recreated.
        await cat.UpdateProductAsync(p.Id, P("Eau", "A", "C") with { PackBarcodes = [new("P", 10)] });
        var codes = (await cat.GetProductAsync(p.Id))!.Barcodes.ToDictionary(b => b.Code);
        Assert.Equal(new[] { "A", "C", "P" }, codes.Keys.Order());
        Assert.Equal(p.Barcodes[0].Id, codes["A"].Id);
        Assert.Equal(10, codes["P"].PackQuantity);
        await cat.UpdateProductAsync(juice.Id, P("Jus", "J", "B")); // B is free again
    }

    [Fact]
    public async Task Search_by_name_code_category_hides_inactive()
    {
        // The second seeded category is used as the filter category.
        var food = (await cat.ListCategoriesAsync())[1].Id;
        var soap = await cat.CreateProductAsync(P("Savon", "555"));
        await cat.CreateProductAsync(P("Spaghetti") with { CategoryId = food });
        // Joins the names found with commas so each assertion compares one string; no match gives
        // an empty string.
        async Task<string> Find(string? t, int? c = null, bool all = false) =>
            string.Join(",", (await cat.SearchProductsAsync(t, c, all)).Select(p => p.Name));
        Assert.Equal("Savon", await Find("sav"));
        Assert.Equal("Savon", await Find("555"));
        Assert.Equal("Spaghetti", await Find(null, food));
        await cat.SetProductActiveAsync(soap.Id, false);
        // After deactivation the product is found only when the third argument asks for all
        // products.
        Assert.Equal("", await Find("sav"));
        Assert.Equal("Savon", await Find("sav", null, true));
    }

    [Fact]
    public async Task Suppliers_and_customers_are_saved_listed_and_sales_shown()
    {
        await cat.SaveSupplierAsync(null, Party("Sarl"));
        // An inactive supplier is left out of the default list, giving one supplier there and two
        // with true.
        await cat.SaveSupplierAsync(null, Party("Ancien", on: false));
        Assert.Equal("Sarl", Assert.Single(await cat.ListSuppliersAsync()).Name);
        Assert.Equal(2, (await cat.ListSuppliersAsync(true)).Count);
        var karim = await cat.SaveCustomerAsync(null, Party("Karim", "0661"));
        await cat.SaveCustomerAsync(null, Party("Nadia", "0770"));
        // Saving with karim.Id updates that customer instead of creating a third one.
        await cat.SaveCustomerAsync(karim.Id, Party("Karim B", "0661 22"));
        // Customer search matches part of the phone number, and part of the name regardless of
        // case.
        Assert.Equal("Karim B", Assert.Single(await cat.ListCustomersAsync("0661")).Name);
        Assert.Equal("Nadia", Assert.Single(await cat.ListCustomersAsync("nad")).Name);

        var p = await data.ProductAsync("Eau", 5, 10, 20);
        await data.Get<CashService>().OpenAsync(0);
        var sales = data.Get<SaleService>();
        // Each sale is one unit of the product, with payment method 1 and amount 10, optionally
        // tied to a customer.
        Task<Sale> Sell(int? c) => sales.CompleteAsync(new(Guid.NewGuid(), [new(p.Id, 1, 0)], 1, 10, CustomerId: c));
        var sale = await Sell(karim.Id);
        await Sell(null);
        var held = new Cart { CustomerId = karim.Id };
        held.Add(p);
        // A held cart tied to the customer is not a completed sale, so the history holds only the
        // one sale made for Karim.
        await sales.HoldAsync(held, null);
        Assert.Equal(sale.Id, Assert.Single(await cat.CustomerHistoryAsync(karim.Id)).Id);
    }
}
