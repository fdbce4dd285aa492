/*
 * Tests activity reset and record deletion on test data signed in as the owner. Buy records a
 * one-line purchase, and Sell opens the cash register and completes a sale. Together they give
 * products, suppliers and customers a history that should block their deletion.
 */
using CLICK.Application;
using CLICK.Domain;
using CLICK.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace CLICK.Tests;

public class AdminTests
{
    private static Task Refused(Func<Task> act) => Assert.ThrowsAsync<BusinessException>(act);

    /// <summary>
    /// A purchase with document "F1", dated at the test clock, holding a single line for the
    /// product.
    /// </summary>
    private static Task Buy(TestData d, int? supplier, int product) =>
        d.Get<PurchaseService>().CreateAsync(new(supplier, "F1", d.Clock.Now.DateTime, null, [new(product, 5, 10)]));

    private static async Task Sell(TestData d, int product, int? customer)
    {
        await d.Get<CashService>().OpenAsync(0);
        await d.Get<SaleService>().CompleteAsync(new(Guid.NewGuid(), [new(product, 1, 0)], 1, 10, CustomerId: customer));
    }

    [Fact]
    public async Task Reset_backs_up_then_clears_activity_but_keeps_catalogue()
    {
        using var data = await TestData.OwnerAsync();
        var p = await data.ProductAsync("Eau", 5, 10, 20);
        await Buy(data, null, p.Id);
        await Sell(data, p.Id, null);

        // The reset returns the backup's path. A separate context opened on that file shows the
        // sale still exists in the copy.
        var backup = await data.Get<AdminService>().ResetActivityAsync();
        await using (var old = new ClickDbContext(new DbContextOptionsBuilder<ClickDbContext>().UseSqlite("Data Source=" + backup).Options))
            Assert.Single(old.Sales);
        await using var db = data.Db();
        Assert.Empty(db.Sales);
        Assert.Empty(db.Purchases);
        Assert.Empty(db.StockMovements);
        Assert.Empty(db.CashSessions);
        Assert.Empty(db.Counters);
        // The catalogue is kept, but stock quantities are brought back to 0.
        Assert.Equal(0, db.Products.Single().Quantity);
        Assert.Equal((8, 1), (db.Categories.Count(), db.Users.Count()));
    }

    [Fact]
    public async Task Delete_removes_unused_records_refuses_those_with_history()
    {
        using var data = await TestData.OwnerAsync();
        var cat = data.Get<CatalogService>();
        var admin = data.Get<AdminService>();
        var sold = await data.ProductAsync("Eau", 5, 10, 20);
        var bought = await data.ProductAsync("Jus", 5, 10);
        var s = await cat.SaveSupplierAsync(null, new("Sarl", null, null, null));
        var c = await cat.SaveCustomerAsync(null, new("Karim", null, null, null));
        await Buy(data, s.Id, bought.Id);
        await Sell(data, sold.Id, c.Id);
        // Each record with history is refused: the sold product, the bought product, the
        // purchase's supplier and the sale's customer.
        await Refused(() => admin.DeleteProductAsync(sold.Id));
        await Refused(() => admin.DeleteProductAsync(bought.Id));
        await Refused(() => admin.DeleteSupplierAsync(s.Id));
        await Refused(() => admin.DeleteCustomerAsync(c.Id));

        var s2 = await cat.SaveSupplierAsync(null, new("Sarl 2", null, null, null));
        var c2 = await cat.SaveCustomerAsync(null, new("Nadia", null, null, null));
        // Lait has an initial quantity and a link to s2, yet both deletions below succeed. So
        // neither counts as history that blocks deletion.
        var p2 = await cat.CreateProductAsync(new() { Name = "Lait", InitialQuantity = 3, SupplierId = s2.Id });
        await admin.DeleteSupplierAsync(s2.Id);
        await admin.DeleteProductAsync(p2.Id);
        await admin.DeleteCustomerAsync(c2.Id);
        await using var db = data.Db();
        // The counts are compared as one tuple: products, suppliers, customers and stock movements
        // left after the deletions.
        Assert.Equal((2, 1, 1, 3), (db.Products.Count(), db.Suppliers.Count(), db.Customers.Count(), db.StockMovements.Count()));
        // Even an employee granted Permission.All is denied deletion, so this action stays outside
        // the permission flags.
        await data.SignInEmployeeAsync(Permission.All);
        await Assert.ThrowsAsync<PermissionDeniedException>(() => admin.DeleteCustomerAsync(c.Id));
    }
}
