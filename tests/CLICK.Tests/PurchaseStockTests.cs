/*
 * Covers purchases and stock: creating, listing, updating and deleting purchase invoices; manual
 * stock operations and their movement types; alerts; stock value; stock lookup; and reversing
 * movements. Stock is checked both through d.StockOfAsync and through the StockMovement rows each
 * operation leaves. The aliases Op and T shorten StockOperation and StockMovementType. The helpers
 * build purchase requests and suppliers and read a product's movements.
 */
using CLICK.Application;
using CLICK.Domain;
using Microsoft.EntityFrameworkCore;
using Op = CLICK.Application.StockOperation;
using T = CLICK.Domain.StockMovementType;

namespace CLICK.Tests;

public class PurchaseStockTests
{
    private static readonly DateTime Day = new(2026, 12, 10);

    private static PurchaseRequestLine L(int productId, decimal qty, decimal cost) => new(productId, qty, cost);

    /// <summary>
    /// Every purchase uses invoice reference 'F-1'; the tests vary supplier, date and lines.
    /// </summary>
    private static Task<Purchase> Buy(TestData d, int? supplierId, DateTime date, params PurchaseRequestLine[] lines) =>
        d.Get<PurchaseService>().CreateAsync(new PurchaseRequest(supplierId, "F-1", date, null, lines));

    private static async Task<List<StockMovement>> MovesAsync(TestData d, int productId)
    {
        await using var db = d.Db();
        // Ordering by id returns movements in the order they were written, so Last() is the
        // newest.
        return await db.StockMovements.Where(m => m.ProductId == productId).OrderBy(m => m.Id).ToListAsync();
    }

    private static Task<Supplier> SupplierAsync(TestData d, string name) =>
        d.Get<CatalogService>().SaveSupplierAsync(null, new PartyInput(name, null, null, null));

    [Fact]
    public async Task Purchase_raises_stock_sets_the_last_cost_and_refuses_bad_invoices()
    {
        using var d = await TestData.OwnerAsync();
        var p = await d.ProductAsync("Stylo", 100, 150, 2);
        var supplier = await SupplierAsync(d, "Grossiste");

        // Stock 2 plus 10 bought gives 12, and the total is 10 × 120 = 1200.
        var purchase = await Buy(d, supplier.Id, Day, L(p.Id, 10, 120));

        Assert.Equal(("A2026-000001", 1200m), (purchase.Number, purchase.Total));
        Assert.Equal(12m, await d.StockOfAsync(p.Id));
        var product = (await d.Get<CatalogService>().GetProductAsync(p.Id))!;
        // The purchase sets the product's purchase price to the last unit cost (120, up from 100)
        // and links its supplier.
        Assert.Equal((120m, supplier.Id), (product.PurchasePrice, product.SupplierId));
        var move = (await MovesAsync(d, p.Id)).Last();
        // The Purchase movement carries the purchase id.
        Assert.Equal((T.Purchase, 10m, purchase.Id), (move.Type, move.Quantity, move.PurchaseId));

        // An invoice with no lines, a zero quantity or an unknown product id is refused. In the
        // last case the valid first line is not applied either, and stock stays at 12.
        await Assert.ThrowsAsync<BusinessException>(() => Buy(d, null, Day));
        await Assert.ThrowsAsync<BusinessException>(() => Buy(d, null, Day, L(p.Id, 0, 5)));
        await Assert.ThrowsAsync<BusinessException>(() => Buy(d, null, Day, L(p.Id, 1, 5), L(999, 1, 5)));
        Assert.Equal(12m, await d.StockOfAsync(p.Id));
    }

    [Fact]
    public async Task Purchases_are_listed_by_period_and_supplier()
    {
        using var d = await TestData.OwnerAsync();
        var p = await d.ProductAsync("Stylo", 1, 2);
        var s1 = await SupplierAsync(d, "Un");
        var s2 = await SupplierAsync(d, "Deux");
        var a = await Buy(d, s1.Id, new(2026, 12, 1), L(p.Id, 1, 1));
        var b = await Buy(d, s2.Id, new(2026, 12, 5), L(p.Id, 1, 1));
        var c = await Buy(d, s1.Id, new(2026, 11, 20), L(p.Id, 1, 1));
        var purchases = d.Get<PurchaseService>();

        // A purchase dated on the end bound is left out, one dated on the start bound is kept, and
        // results come newest first.
        Assert.Equal([b.Id, a.Id], (await purchases.ListAsync(new(2026, 12, 1), new(2026, 12, 6))).Select(x => x.Id));
        Assert.Equal([a.Id], (await purchases.ListAsync(new(2026, 12, 1), new(2026, 12, 5))).Select(x => x.Id));
        // With a supplier id, only that supplier's purchases in the period remain.
        Assert.Equal([a.Id], (await purchases.ListAsync(new(2026, 12, 1), new(2026, 12, 6), s1.Id)).Select(x => x.Id));
        // SupplierPurchasesAsync takes no period and lists the older purchase c before a, although
        // c was created later.
        Assert.Equal([c.Id, a.Id], (await d.Get<StockLookupService>().SupplierPurchasesAsync(s1.Id)).Select(x => x.Id));
    }

    [Fact]
    public async Task Updating_a_purchase_corrects_stock_and_total()
    {
        using var d = await TestData.OwnerAsync();
        var a = await d.ProductAsync("Stylo", 5, 8);
        var b = await d.ProductAsync("Gomme", 1, 2);
        var purchase = await Buy(d, null, Day, L(a.Id, 10, 5), L(b.Id, 2, 1));

        // The update replaces all lines: a goes from 10 units to 4 and b's line is dropped. So the
        // stocks become 4 and 0, the total becomes 4 × 6 = 24, and a's purchase price follows the
        // new cost of 6.
        await d.Get<AdminService>().UpdatePurchaseAsync(purchase.Id, new PurchaseRequest(null, "F-1", Day, null, [L(a.Id, 4, 6)]));

        Assert.Equal((4m, 0m), (await d.StockOfAsync(a.Id), await d.StockOfAsync(b.Id)));
        await using var db = d.Db();
        var saved = await db.Purchases.Include(x => x.Lines).SingleAsync();
        Assert.Equal((24m, 1), (saved.Total, saved.Lines.Count));
        Assert.Equal(6m, (await db.Products.FindAsync(a.Id))!.PurchasePrice);
    }

    [Fact]
    public async Task Deleting_a_purchase_restores_stock_and_keeps_its_movements()
    {
        using var d = await TestData.OwnerAsync();
        var p = await d.ProductAsync("Stylo", 5, 8, 3);
        var purchase = await Buy(d, null, Day, L(p.Id, 10, 5));

        // Deleting takes the 10 units back out with an Adjustment movement, returning stock to 3.
        // The earlier movements stay but lose their link to the purchase.
        await d.Get<AdminService>().DeletePurchaseAsync(purchase.Id);

        Assert.Equal(3m, await d.StockOfAsync(p.Id));
        var moves = await MovesAsync(d, p.Id);
        Assert.Equal([T.OpeningStock, T.Purchase, T.Adjustment], moves.Select(m => m.Type));
        Assert.All(moves, m => Assert.Null(m.PurchaseId));
        await using var db = d.Db();
        Assert.Empty(db.Purchases);
    }

    [Fact]
    public async Task Stock_operations_apply_their_quantity_and_type_and_show_in_history()
    {
        using var d = await TestData.OwnerAsync();
        var p = await d.ProductAsync("Stylo", 5, 8, 10);
        await d.ProductAsync("Gomme", 1, 2, 1);
        var stock = d.Get<StockService>();

        // An empty reason is passed for Entry and a reason for the others. Each call checks the
        // movement type, its signed quantity and the stock afterwards.
        async Task Check(Op op, decimal qty, T type, decimal delta, decimal after)
        {
            var m = await stock.AdjustAsync(p.Id, op, qty, op == Op.Entry ? "" : "motif");
            Assert.Equal((type, delta, after), (m.Type, m.Quantity, await d.StockOfAsync(p.Id)));
        }

        // Traced: Entry adds 5 (10 to 15), Exit removes 3 (to 12), Correction applies −2 as given
        // (to 10), and Inventory sets the count to 7, recording the difference −3.
        await Check(Op.Entry, 5, T.Receipt, 5, 15);
        await Check(Op.Exit, 3, T.Issue, -3, 12);
        await Check(Op.Correction, -2, T.Adjustment, -2, 10);
        await Check(Op.Inventory, 7, T.Count, -3, 7);
        // Five movements: the opening stock plus the four operations. take: 2 returns the two
        // newest, newest first.
        Assert.Equal(5, (await stock.HistoryAsync(p.Id)).Count);
        Assert.Equal([T.Count, T.Adjustment], (await stock.HistoryAsync(p.Id, take: 2)).Select(m => m.Type));
    }

    [Fact]
    public async Task Stock_adjust_needs_a_reason_except_for_entry_and_refuses_bad_quantities()
    {
        using var d = await TestData.OwnerAsync();
        var p = await d.ProductAsync("Stylo", 5, 8, 10);
        var stock = d.Get<StockService>();

        // Exit, Correction and Inventory with a blank reason are refused.
        foreach (var op in new[] { Op.Exit, Op.Correction, Op.Inventory })
            await Assert.ThrowsAsync<BusinessException>(() => stock.AdjustAsync(p.Id, op, 1, " "));
        // A zero Entry or Correction and a negative Exit or Inventory are refused, whereas a
        // negative Correction was accepted above.
        foreach (var (op, qty) in new[] { (Op.Entry, 0m), (Op.Exit, -1m), (Op.Correction, 0m), (Op.Inventory, -1m) })
            await Assert.ThrowsAsync<BusinessException>(() => stock.AdjustAsync(p.Id, op, qty, "x"));
        // An unknown product id is refused even for an Entry.
        await Assert.ThrowsAsync<BusinessException>(() => stock.AdjustAsync(999, Op.Entry, 1, ""));

        // Only the opening movement exists, and stock is still 10.
        Assert.Single(await MovesAsync(d, p.Id));
        Assert.Equal(10m, await d.StockOfAsync(p.Id));
    }

    [Fact]
    public async Task Alerts_follow_the_shop_settings()
    {
        using var d = await TestData.OwnerAsync();
        var catalog = d.Get<CatalogService>();
        var empty = await d.ProductAsync("Vide", 1, 2);
        var low = await d.ProductAsync("Bas", 1, 2, 2, minStock: 5);
        var soon = await catalog.CreateProductAsync(new ProductInput { Name = "Yaourt", InitialQuantity = 9, ExpiryDate = Day.AddDays(10) });
        await catalog.CreateProductAsync(new ProductInput { Name = "Conserve", InitialQuantity = 9, ExpiryDate = Day.AddDays(60) });
        var stock = d.Get<StockService>();
        var settings = d.Get<SettingsService>();

        // With the default settings, zero stock gives 'Rupture' and stock below the minimum (2 <
        // 5) gives 'Faible'. The two products with expiry dates raise nothing.
        Assert.Equal([(empty.Id, "Rupture"), (low.Id, "Faible")], (await stock.AlertsAsync()).Select(a => (a.Product.Id, a.Kind)));

        var cfg = await settings.GetAsync();
        (cfg.LowStockAlerts, cfg.ExpiryEnabled, cfg.ExpiryAlertDays) = (false, true, 30);
        // With low-stock alerts off and expiry alerts set to 30 days, the product expiring 10 days
        // after Day is flagged and the one 60 days after is not.
        await settings.SaveAsync(cfg);
        Assert.Equal([(soon.Id, "Péremption")], (await stock.AlertsAsync()).Select(a => (a.Product.Id, a.Kind)));
    }

    [Fact]
    public async Task Stock_value_counts_products_in_stock_at_purchase_price()
    {
        using var d = await TestData.OwnerAsync();
        await d.ProductAsync("Stylo", 2.5m, 4, 10);
        var negative = await d.ProductAsync("Gomme", 100, 150);
        await d.Get<StockService>().AdjustAsync(negative.Id, Op.Exit, 3, "casse");

        // Only Stylo counts: 10 × 2.5 = 25. Gomme dropped to −3 after the exit and adds nothing.
        Assert.Equal(25m, await d.Get<StockService>().StockValueAsync());
    }

    [Fact]
    public async Task Stock_lookup_lists_active_products_and_searches_name_reference_and_barcode()
    {
        using var d = await TestData.OwnerAsync();
        var catalog = d.Get<CatalogService>();
        var coca = await catalog.CreateProductAsync(new ProductInput { Name = "Coca 1L", Reference = "BOIS-7" });
        var eau = await d.ProductAsync("Eau", 1, 2, barcode: "6130999");
        var off = await d.ProductAsync("Ancien coca", 1, 2);
        await catalog.SetProductActiveAsync(off.Id, false);
        var lookup = d.Get<StockLookupService>();

        // The inactive product is left out of the stock list.
        Assert.Equal([coca.Id, eau.Id], (await lookup.StockListAsync()).Select(p => p.Id));
        // Search trims spaces, ignores case, matches part of the reference ('bois' in 'BOIS-7')
        // and part of a barcode ('0999' inside '6130999').
        foreach (var (text, id) in new[] { (" COCA ", coca.Id), ("bois", coca.Id), ("0999", eau.Id) })
            Assert.Equal([id], (await lookup.SearchForPurchaseAsync(text)).Select(p => p.Id));
    }

    [Fact]
    public async Task Reversing_a_correction_restores_stock_but_sale_and_purchase_moves_are_refused()
    {
        using var d = await TestData.OwnerAsync();
        var p = await d.ProductAsync("Stylo", 5, 8, 10);
        var admin = d.Get<AdminService>();
        // The correction of +4 takes stock from 10 to 14.
        var correction = await d.Get<StockService>().AdjustAsync(p.Id, Op.Correction, 4, "erreur");

        // Reversal writes an opposite Adjustment of −4, bringing stock back to 10.
        await admin.ReverseStockMovementAsync(correction.Id);
        Assert.Equal(10m, await d.StockOfAsync(p.Id));
        Assert.Equal((T.Adjustment, -4m), (await MovesAsync(d, p.Id)).Select(m => (m.Type, m.Quantity)).Last());

        await Buy(d, null, Day, L(p.Id, 2, 5));
        // A register must be open before a sale can be completed.
        await d.Get<CashService>().OpenAsync(0);
        await d.Get<SaleService>().CompleteAsync(new SaleRequest(Guid.NewGuid(), [new SaleRequestLine(p.Id, 1, 0)], 1, 8));
        var moves = await MovesAsync(d, p.Id);
        var bought = moves.Single(m => m.Type == T.Purchase).Id;
        // Movements created by a purchase or a sale cannot be reversed, so stock stays at 10 + 2 −
        // 1 = 11.
        await Assert.ThrowsAsync<BusinessException>(() => admin.ReverseStockMovementAsync(bought));
        await Assert.ThrowsAsync<BusinessException>(() => admin.ReverseStockMovementAsync(moves.Single(m => m.Type == T.Sale).Id));
        Assert.Equal(11m, await d.StockOfAsync(p.Id));
    }
}
