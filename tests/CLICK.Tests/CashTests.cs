/*
 * Exercises the cash register session: opening with a float, summing sales, refunds and expenses
 * into the expected cash, and closing with a counted amount. It also checks that operations are
 * refused without an open register or with invalid amounts. SellAsync builds a one-product Cart
 * and completes it through SaleService with a chosen payment method and a paid amount of 1000.
 */
using CLICK.Application;
using CLICK.Domain;

namespace CLICK.Tests;

public class CashTests
{
    /// <summary>
    /// In these tests the summary counts method 1 as cash and method 2 as card.
    /// </summary>
    private static Task<Sale> SellAsync(TestData data, Product p, decimal qty, int method)
    {
        var cart = new Cart();
        cart.Add(p, qty);
        return data.Get<SaleService>().CompleteAsync(cart.ToRequest(method, 1000));
    }

    [Fact]
    public async Task Close_compares_counted_cash_with_expected_cash()
    {
        using var data = await TestData.OwnerAsync();
        var cash = data.Get<CashService>();
        var session = await cash.OpenAsync(1000);
        // A second open is refused while a session is still open.
        await Assert.ThrowsAsync<BusinessException>(() => cash.OpenAsync(0));
        var p = await data.ProductAsync("Sucre", 50, 100, 20);

        var cashSale = await SellAsync(data, p, 3, 1);
        await SellAsync(data, p, 2, 2);
        await data.Get<SaleService>().ReturnAsync(new ReturnRequest(cashSale.Id,
            [new ReturnRequestLine(cashSale.Lines[0].Id, 1, true)], ReturnType.Refund, "abîmé"));
        await cash.AddExpenseAsync(50, "Pain");

        var sum = await cash.SummaryAsync(session.Id);
        // Traced: float 1000 + cash sales 300 (3 × 100) − refund 100 (one unit returned as a
        // refund) − expense 50 = 1150. The card sale of 200 is reported but not added to the
        // expected cash.
        Assert.Equal((300m, 200m, 100m, 50m, 1150m), (sum.CashSales, sum.CardSales, sum.Refunds, sum.Expenses, sum.ExpectedCash));
        var closed = await cash.CloseAsync(1140, "fin");
        // The difference is counted minus expected: 1140 − 1150 = −10.
        Assert.Equal((1150m, 1140m, -10m), (closed.Session.ExpectedCash, closed.Session.CountedCash, closed.Session.Difference));

        Assert.Null(await cash.CurrentAsync());
        var listed = Assert.Single(await cash.HistoryAsync());
        Assert.Equal(session.Id, listed.Id);
        Assert.NotNull(listed.ClosedAt);
        // A new session opened with a zero float starts with zero expected cash, so nothing
        // carries over from the closed one.
        var next = await cash.OpenAsync(0);
        Assert.Equal(0m, (await cash.SummaryAsync(next.Id)).ExpectedCash);
    }

    [Fact]
    public async Task Cancelled_sales_net_out_of_expected_cash()
    {
        using var data = await TestData.OwnerAsync();
        var cash = data.Get<CashService>();
        var sales = data.Get<SaleService>();
        var session = await cash.OpenAsync(500);
        var p = await data.ProductAsync("Sucre", 50, 100, 20);

        await sales.CancelAsync((await SellAsync(data, p, 1, 1)).Id, "erreur");
        await sales.CancelAsync((await SellAsync(data, p, 2, 2)).Id, "erreur");

        var sum = await cash.SummaryAsync(session.Id);
        // Both sales were cancelled. The cash sale of 1 × 100 shows both as a cash sale and as a
        // refund, so the two cancel out and the expected cash stays at the 500 float.
        Assert.Equal((100m, 100m, 500m), (sum.CashSales, sum.Refunds, sum.ExpectedCash));
    }

    [Fact]
    public async Task Cash_operations_are_refused_without_an_open_register_or_with_bad_amounts()
    {
        using var data = await TestData.OwnerAsync();
        var cash = data.Get<CashService>();

        // Without an open session, adding an expense or closing is refused, and so is opening with
        // a negative float.
        await Assert.ThrowsAsync<BusinessException>(() => cash.AddExpenseAsync(10, "Pain"));
        await Assert.ThrowsAsync<BusinessException>(() => cash.CloseAsync(0, null));
        await Assert.ThrowsAsync<BusinessException>(() => cash.OpenAsync(-1));
        await cash.OpenAsync(100);
        await Assert.ThrowsAsync<BusinessException>(() => cash.AddExpenseAsync(0, "Pain"));
        await Assert.ThrowsAsync<BusinessException>(() => cash.AddExpenseAsync(10, " "));
        await Assert.ThrowsAsync<BusinessException>(() => cash.CloseAsync(-1, null));
        // None of the refused calls closed the session opened above.
        Assert.NotNull(await cash.CurrentAsync());
    }
}
