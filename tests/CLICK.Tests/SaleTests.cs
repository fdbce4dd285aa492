/*
 * Exercises SaleService end to end on a fresh database. It covers cash and card sales, refusals
 * that must leave stock and sales untouched, discount ceilings, out-of-stock blocking, completing
 * the same request twice, receipts, held tickets, history and reprints, cancellation and partial
 * returns. Each test starts as the owner with a register opened on 1000 and one product bought at
 * 60, sold at 100, with 10 in stock. Stock and movements are read back through separate database
 * contexts.
 */
using CLICK.Application;
using CLICK.Domain;
using Microsoft.EntityFrameworkCore;

namespace CLICK.Tests;

public class SaleTests
{
    /// <summary>
    /// Payment method ids passed to Cart.ToRequest; card sales here are sent with 0 received.
    /// </summary>
    private const int Cash = 1, Card = 2;

    private static async Task<Product> OpenShopAsync(TestData data, decimal price = 100, decimal stock = 10)
    {
        await data.Get<CashService>().OpenAsync(1000);
        return await data.ProductAsync("Café", 60, price, stock);
    }

    /// <summary>
    /// Discount is an amount taken off the whole line: 2 at 100 with 10 off totals 190. The default
    /// 1000 received covers every cash total used here.
    /// </summary>
    private static Task<Sale> SellAsync(TestData data, Product p, decimal qty, int method = Cash, decimal received = 1000, decimal discount = 0)
    {
        var cart = new Cart();
        cart.Add(p, qty).Discount = discount;
        return data.Get<SaleService>().CompleteAsync(cart.ToRequest(method, received));
    }

    /// <summary>
    /// Always targets the sale's first line, as a refund with a reason.
    /// </summary>
    private static ReturnRequest Return(Sale sale, decimal qty, bool restock = true, string reason = "abîmé") =>
        new(sale.Id, [new ReturnRequestLine(sale.Lines[0].Id, qty, restock)], ReturnType.Refund, reason);

    [Fact]
    public async Task Cash_and_card_sales_give_change_and_take_stock()
    {
        using var data = await TestData.OwnerAsync();
        var p = await OpenShopAsync(data);

        var sale = await SellAsync(data, p, 3, Cash, 500);
        // The number carries the clock's year and a six-digit sequence; change is 500 - 300 = 200.
        Assert.Equal(("V2026-000001", 300m, 200m), (sale.Number, sale.Total, sale.ChangeGiven));
        Assert.Equal(7m, await data.StockOfAsync(p.Id));
        await using (var db = data.Db())
            Assert.Equal(-3m, (await db.StockMovements.SingleAsync(m => m.SaleId == sale.Id && m.Type == StockMovementType.Sale)).Quantity);

        var card = await SellAsync(data, p, 2, Card, 0);
        // For a card sale, the amount received becomes the 200 total and no change is given, even
        // though 0 was passed.
        Assert.Equal((200m, 0m), (card.AmountReceived, card.ChangeGiven));
        Assert.Equal(5m, await data.StockOfAsync(p.Id));
    }

    [Fact]
    public async Task Empty_ticket_short_cash_and_closed_register_are_refused()
    {
        using var data = await TestData.OwnerAsync();
        var p = await OpenShopAsync(data);
        var sales = data.Get<SaleService>();

        // Refused in turn: an empty cart, 299.99 cash against a 300 total, and any sale once the
        // register is closed.
        await Assert.ThrowsAsync<BusinessException>(() => sales.CompleteAsync(new Cart().ToRequest(Cash, 0)));
        await Assert.ThrowsAsync<BusinessException>(() => SellAsync(data, p, 3, Cash, 299.99m));
        await data.Get<CashService>().CloseAsync(1000, null);
        await Assert.ThrowsAsync<BusinessException>(() => SellAsync(data, p, 1));

        // The refusals leave no partial write: stock stays at 10 and no sale row exists.
        Assert.Equal(10m, await data.StockOfAsync(p.Id));
        await using var db = data.Db();
        Assert.Equal(0, await db.Sales.CountAsync());
    }

    [Fact]
    public async Task Total_discount_above_the_user_ceiling_is_refused()
    {
        using var data = await TestData.OwnerAsync();
        var p = await OpenShopAsync(data);
        var q = await data.ProductAsync("Thé", 60, 100, 10);
        await data.SignInEmployeeAsync(Permission.Sell | Permission.Discount, maxDiscount: 50);

        var cart = new Cart();
        cart.Add(p, 1).Discount = 30;
        cart.Add(q, 1).Discount = 30;
        // The ceiling of 50 applies to the ticket's summed discounts, so 30 + 30 = 60 is refused
        // although each line is under it.
        await Assert.ThrowsAsync<PermissionDeniedException>(() => data.Get<SaleService>().CompleteAsync(cart.ToRequest(Cash, 200)));

        // A discount equal to the ceiling passes: 100 - 50 = 50.
        Assert.Equal(50m, (await SellAsync(data, p, 1, discount: 50)).Total);
    }

    [Fact]
    public async Task Stock_shortage_is_refused_when_blocking_is_on()
    {
        using var data = await TestData.OwnerAsync();
        var p = await OpenShopAsync(data, stock: 2);
        var settings = data.Get<SettingsService>();
        var cfg = await settings.GetAsync();
        cfg.BlockOutOfStockSales = true;
        // Saved through SaveInternalAsync, which needs no signed-in right.
        await settings.SaveInternalAsync(cfg);

        // Asking for 3 of 2 is refused, while selling exactly the 2 left is allowed and brings
        // stock to 0.
        await Assert.ThrowsAsync<BusinessException>(() => SellAsync(data, p, 3));
        await SellAsync(data, p, 2);
        Assert.Equal(0m, await data.StockOfAsync(p.Id));
    }

    [Fact]
    public async Task Completing_the_same_request_twice_takes_stock_once()
    {
        using var data = await TestData.OwnerAsync();
        var p = await OpenShopAsync(data);
        var sales = data.Get<SaleService>();
        var cart = new Cart();
        cart.Add(p, 2);
        var request = cart.ToRequest(Cash, 500);

        var first = await sales.CompleteAsync(request);
        // The repeated request returns the sale already made; stock drops by 2 only once.
        var second = await sales.CompleteAsync(request);

        Assert.Equal(first.Id, second.Id);
        Assert.Equal(8m, await data.StockOfAsync(p.Id));
        await using var db = data.Db();
        Assert.Equal(1, await db.Sales.CountAsync());
    }

    [Fact]
    public async Task Receipt_text_shows_shop_ticket_lines_total_and_change()
    {
        using var data = await TestData.OwnerAsync();
        var p = await OpenShopAsync(data);
        var settings = await data.Get<SettingsService>().GetAsync();
        // ShopName changes only on this in-memory object, and the receipt prints what it is given.
        settings.ShopName = "Chez Ali";
        var sale = await data.Get<SaleService>().GetAsync((await SellAsync(data, p, 3, Cash, 500)).Id);

        var text = Receipt.From(sale!, settings).ToText();
        // The shop name is printed in capitals, and amounts use a decimal comma with the DA
        // suffix.
        Assert.Contains("CHEZ ALI", text);
        Assert.Contains("Ticket V2026-000001", text);
        Assert.Contains("Café", text);
        Assert.Contains("3 x 100,00", text);
        Assert.Matches(@"TOTAL\s+300,00 DA", text);
        Assert.Matches(@"Monnaie rendue\s+200,00", text);
        Assert.DoesNotContain("DUPLICATA", text);
        // DUPLICATA appears only when the receipt is built as a duplicate.
        Assert.Contains("DUPLICATA", Receipt.From(sale!, settings, duplicate: true).ToText());
    }

    [Fact]
    public async Task Held_ticket_is_resumed_then_consumed_without_touching_stock()
    {
        using var data = await TestData.OwnerAsync();
        var p = await OpenShopAsync(data);
        var sales = data.Get<SaleService>();
        var cart = new Cart();
        cart.Add(p, 2).Discount = 10;

        // The label is trimmed, and holding takes no stock.
        var held = await sales.HoldAsync(cart, " Table 4 ");
        Assert.Equal("Table 4", Assert.Single(await sales.HeldAsync()).HeldLabel);
        Assert.Equal(10m, await data.StockOfAsync(p.Id));

        var resumed = new Cart();
        // Resuming restores quantity and discount and records the held id on the cart. Completing
        // it totals 2 × 100 - 10 = 190, empties the held list and takes the 2 units from stock.
        await sales.ResumeAsync(held.Id, resumed);
        var line = Assert.Single(resumed.Lines);
        Assert.Equal((2m, 10m, held.Id), (line.Quantity, line.Discount, resumed.HeldSaleId));
        Assert.Equal(190m, (await sales.CompleteAsync(resumed.ToRequest(Cash, 200))).Total);
        Assert.Empty(await sales.HeldAsync());
        Assert.Equal(8m, await data.StockOfAsync(p.Id));

        // The first cart still holds its line, so it can be held again with no label and deleted
        // unsold.
        var other = await sales.HoldAsync(cart, null);
        await sales.DeleteHeldAsync(other.Id);
        Assert.Empty(await sales.HeldAsync());
    }

    [Fact]
    public async Task History_search_and_reprint_count()
    {
        using var data = await TestData.OwnerAsync();
        var p = await OpenShopAsync(data);
        var sales = data.Get<SaleService>();
        await SellAsync(data, p, 1);
        var second = await SellAsync(data, p, 1);
        // Both sales fall in the clock's December 2026; November finds none.
        DateTime from = new(2026, 12, 1), to = new(2027, 1, 1);

        Assert.Equal(2, (await sales.SearchAsync(from, to)).Count);
        // Filtering on part of the number finds only the second ticket.
        Assert.Equal(second.Id, Assert.Single(await sales.SearchAsync(from, to, "000002")).Id);
        Assert.Empty(await sales.SearchAsync(from.AddMonths(-1), from));

        // PrintCount starts at 0 and each reprint adds one.
        Assert.Equal(1, (await sales.MarkReprintAsync(second.Id))!.PrintCount);
        Assert.Equal(2, (await sales.MarkReprintAsync(second.Id))!.PrintCount);
        await data.SignInEmployeeAsync(Permission.Sell | Permission.SaleHistory);
        // Sale-history rights alone do not allow a reprint.
        await Assert.ThrowsAsync<PermissionDeniedException>(() => sales.MarkReprintAsync(second.Id));
    }

    [Fact]
    public async Task Cancel_restores_the_remaining_stock_and_closes_the_sale()
    {
        using var data = await TestData.OwnerAsync();
        var p = await OpenShopAsync(data);
        var sales = data.Get<SaleService>();
        var sale = await SellAsync(data, p, 3);
        // One of three units is returned and restocked first, leaving 2 on the sale and 8 in
        // stock.
        await sales.ReturnAsync(Return(sale, 1));

        // A reason of only spaces counts as missing.
        await Assert.ThrowsAsync<BusinessException>(() => sales.CancelAsync(sale.Id, " "));
        // Cancelling refunds only what is left, 2 × 100 = 200, and puts those 2 units back, so
        // stock returns to 10.
        Assert.Equal(200m, (await sales.CancelAsync(sale.Id, "erreur")).RefundAmount);
        Assert.Equal(10m, await data.StockOfAsync(p.Id));
        Assert.Equal(SaleStatus.Cancelled, (await sales.GetAsync(sale.Id))!.Status);
        await using (var db = data.Db())
            Assert.Equal(2m, (await db.StockMovements.SingleAsync(m => m.Type == StockMovementType.SaleCancellation)).Quantity);

        // A cancelled sale can be neither cancelled again nor returned, and stock stays as it is.
        await Assert.ThrowsAsync<BusinessException>(() => sales.CancelAsync(sale.Id, "encore"));
        await Assert.ThrowsAsync<BusinessException>(() => sales.ReturnAsync(Return(sale, 1)));
        Assert.Equal(10m, await data.StockOfAsync(p.Id));
    }

    [Fact]
    public async Task Successive_returns_refund_exactly_the_line_total()
    {
        using var data = await TestData.OwnerAsync();
        var p = await OpenShopAsync(data, price: 3.33m);
        var sales = data.Get<SaleService>();
        // 3 × 3.33 = 9.99 minus 0.01 gives a 9.98 line that does not split into three equal cent
        // amounts.
        var sale = await SellAsync(data, p, 3, discount: 0.01m);
        Assert.Equal(9.98m, sale.Lines[0].LineTotal);

        // Without restock, stock stays at 7; only the two restocked returns add back, ending at 9.
        var first = await sales.ReturnAsync(Return(sale, 1, restock: false));
        Assert.Equal(7m, await data.StockOfAsync(p.Id));
        var second = await sales.ReturnAsync(Return(sale, 1));
        // Only 1 unit is left to return, so 2 is refused; an empty reason is refused too.
        await Assert.ThrowsAsync<BusinessException>(() => sales.ReturnAsync(Return(sale, 2)));
        await Assert.ThrowsAsync<BusinessException>(() => sales.ReturnAsync(Return(sale, 1, reason: "")));
        var last = await sales.ReturnAsync(Return(sale, 1));

        // Rounding each third of 9.98 to 3.33 would refund 9.99, so the three refunds absorb the
        // rounding and sum exactly to the line total.
        Assert.Equal(9.98m, first.RefundAmount + second.RefundAmount + last.RefundAmount);
        Assert.Equal(9m, await data.StockOfAsync(p.Id));
    }
}
