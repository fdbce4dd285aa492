/*
 * Checks report and dashboard figures against a small shop day built through the sale and return
 * services, and checks how report periods are cut from a given moment. ShopDayAsync puts one sale
 * on yesterday by moving the test clock and the rest on today, so the two days have known totals.
 * Each test then reads ReportService as the owner or as an employee with fewer rights.
 */
using CLICK.Application;
using CLICK.Domain;

namespace CLICK.Tests;

public class ReportTests
{
    /// <summary>
    /// Uses the test clock's local time, so "today" follows the clock and not the machine's date.
    /// </summary>
    private static ReportPeriod Today(TestData d) => ReportPeriod.For(PeriodKind.Today, d.Clock.GetLocalNow().DateTime);

    private static Task<Sale> Sell(TestData d, int productId, decimal qty, decimal amount) =>
        d.Get<SaleService>().CompleteAsync(new SaleRequest(Guid.NewGuid(), [new SaleRequestLine(productId, qty, 0)], 1, amount));

    // yesterday 1 b; today 2 a (1 returned) and 3 b
    private static async Task<(Product A, Product B)> ShopDayAsync(TestData d)
    {
        var a = await d.ProductAsync("Stylo", 60, 100, 10);
        var b = await d.ProductAsync("Gomme", 10, 30, 10);
        await d.Get<CashService>().OpenAsync(0);
        // With the clock a day back, this 30 eraser sale falls on yesterday. Today's figures leave
        // it out, but the dashboard compares against it.
        d.Clock.Advance(TimeSpan.FromDays(-1));
        await Sell(d, b.Id, 1, 30);
        d.Clock.Advance(TimeSpan.FromDays(1));
        var sale = await Sell(d, a.Id, 2, 200);
        await Sell(d, b.Id, 3, 90);
        // Returns and restocks one of the two pens, refunding 100. Today then has 2 sales, 290
        // gross, 100 refunded and 190 net.
        await d.Get<SaleService>().ReturnAsync(new ReturnRequest(sale.Id, [new(sale.Lines[0].Id, 1, true)], ReturnType.Refund, "défaut"));
        return (a, b);
    }

    [Fact]
    public async Task Owner_report_gives_net_revenue_profit_and_top_products()
    {
        using var d = await TestData.OwnerAsync();
        var (a, b) = await ShopDayAsync(d);

        var r = await d.Get<ReportService>().BuildAsync(Today(d));

        Assert.Equal((2, 290m, 100m, 190m), (r.SalesCount, r.GrossSales, r.Refunds, r.NetRevenue));
        // Cost counts net quantities: 1 pen at 60 plus 3 erasers at 10 gives 90, and 190 - 90
        // leaves a profit of 100.
        Assert.Equal((90m, 100m), (r.CostOfGoods, r.GrossProfit));
        // The eraser (90 - 30 = 60 profit) comes before the pen (100 - 60 = 40) even though its
        // revenue is lower.
        Assert.Equal([(b.Id, 3m, 90m, 60m), (a.Id, 1m, 100m, 40m)], r.TopProducts.Select(p => (p.ProductId, p.Quantity, p.Revenue, p.Profit)));
    }

    [Fact]
    public async Task Employee_without_profit_right_gets_no_costs_and_no_right_no_report()
    {
        using var d = await TestData.OwnerAsync();
        await ShopDayAsync(d);
        await d.SignInEmployeeAsync(Permission.ReportsView, name: "gerant");

        var r = await d.Get<ReportService>().BuildAsync(Today(d));
        Assert.Equal((190m, null, null), (r.NetRevenue, r.CostOfGoods, r.GrossProfit));
        Assert.All(r.TopProducts, p => Assert.Equal(0m, p.Profit));

        // The owner signs in again because creating an employee needs the owner signed in.
        await d.Get<AuthService>().LoginAsync("patron", "secret1");
        await d.SignInEmployeeAsync(Permission.Sell);
        await Assert.ThrowsAnyAsync<BusinessException>(() => d.Get<ReportService>().BuildAsync(Today(d)));
    }

    [Fact]
    public async Task Dashboard_shows_today_and_a_cashier_sees_only_own_sales()
    {
        using var d = await TestData.OwnerAsync();
        var (a, _) = await ShopDayAsync(d);
        var reports = d.Get<ReportService>();

        var dash = await reports.DashboardAsync();
        // 533.3 is (190 - 30) / 30 × 100 = 533.33… to one decimal; yesterday's revenue is the
        // single 30 sale.
        Assert.Equal((190m, 100m, 533.3m, false), (dash.TodayRevenue, dash.TodayProfit, dash.ChangeVsYesterdayPct, dash.OwnSalesOnly));

        await d.SignInEmployeeAsync(Permission.Sell);
        var own = await Sell(d, a.Id, 1, 100);
        dash = await reports.DashboardAsync();
        // A Sell-only cashier sees only their own 100 sale and gets no profit.
        Assert.Equal((100m, null, true), (dash.TodayRevenue, dash.TodayProfit, dash.OwnSalesOnly));
        Assert.Equal([own.Id], dash.RecentSales.Select(s => s.Id));
    }

    [Fact]
    public void Periods_are_computed_from_the_given_day()
    {
        static DateTime D(int day, int month = 12) => new(2026, month, day);
        static (DateTime, DateTime, string) P(PeriodKind k, DateTime now)
        {
            var p = ReportPeriod.For(k, now, D(3, 11), D(5, 11));
            return (p.From, p.To, p.Label);
        }
        // 10 December 2026 is a Thursday. Its week starts on Monday the 7th and runs only to the
        // end of today.
        var thursday = D(10).AddHours(15);

        Assert.Equal((D(10), D(11), "Aujourd'hui"), P(PeriodKind.Today, thursday));
        Assert.Equal((D(9), D(10), "Hier"), P(PeriodKind.Yesterday, thursday));
        Assert.Equal((D(7), D(11), "Cette semaine"), P(PeriodKind.Week, thursday));
        // A Sunday still belongs to the week of the Monday before it.
        Assert.Equal(D(7), P(PeriodKind.Week, D(13)).Item1); // Sunday
        Assert.Equal((D(1), D(11), "Ce mois"), P(PeriodKind.Month, thursday));
        // Custom end dates are inclusive: 5 November becomes an exclusive bound at midnight on the
        // 6th, while the label shows the dates as given.
        Assert.Equal((D(3, 11), D(6, 11), "Du 03/11/2026 au 05/11/2026"), P(PeriodKind.Custom, thursday));
    }
}
