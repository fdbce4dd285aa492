/*
 * Builds sales reports and the dashboard from the database for a period. BuildAsync checks
 * permissions and calls BuildInternalAsync, which loads the period's sales and returns, optionally
 * narrowed to one user, then computes totals, a daily curve, product and employee rankings, stock
 * value and purchases in memory. DashboardAsync calls BuildInternalAsync three times (today,
 * yesterday, last seven days) and adds the five latest completed sales. Cost and profit figures
 * are filled only when the caller holds the profits permission.
 */
using Microsoft.EntityFrameworkCore;
using CLICK.Domain;
using CLICK.Infrastructure;

namespace CLICK.Application;

public sealed class ReportService : ServiceBase
{
    public ReportService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c) : base(f, s, c) { }

    /// <summary>Profits / marges / coûts : fournis seulement avec la permission correspondante.</summary>
    public async Task<SalesReport> BuildAsync(ReportPeriod period)
    {
        // Require runs before any query, so a caller without ReportsView gets no data; profit
        // access only sets a flag.
        Session.Require(Permission.ReportsView);
        bool profit = Session.Has(Permission.ProfitsView);
        return await BuildInternalAsync(period, profit);
    }

    /// <summary>
    /// A null userId means all users; otherwise both sales and returns are limited to that user's
    /// sales.
    /// </summary>
    private async Task<SalesReport> BuildInternalAsync(ReportPeriod period, bool withProfit, int? userId = null)
    {
        await using var db = await DbAsync();

        // Periods are half-open: From is included, To excluded. Held tickets are left out, but
        // cancelled sales stay in and count toward gross.
        IQueryable<Sale> salesQ = db.Sales.AsNoTracking()
            .Include(x => x.User)
            .Include(x => x.Lines)
            .Where(x => x.Status != SaleStatus.HeldTicket
                     && x.CompletedAt >= period.From && x.CompletedAt < period.To);
        if (userId is not null) salesQ = salesQ.Where(x => x.UserId == userId);
        var sales = await salesQ.ToListAsync();

        IQueryable<SaleReturn> returnsQ = db.SaleReturns.AsNoTracking()
            .Include(r => r.User).Include(r => r.Sale)
            .Where(r => r.CreatedAt >= period.From && r.CreatedAt < period.To);
        // Returns are matched by the user of the original sale, not by who recorded the return.
        if (userId is not null) returnsQ = returnsQ.Where(r => r.Sale!.UserId == userId);
        var returns = await returnsQ.ToListAsync();

        decimal gross = sales.Sum(x => x.Total);
        decimal refunds = returns.Sum(r => r.RefundAmount);
        decimal net = gross - refunds;
        // Cost of goods sold minus the cost of goods returned in the same period.
        decimal cost = sales.Sum(x => x.TotalCost) - returns.Sum(r => r.CostAmount);

        // Courbe journalière
        var daily = new List<DayPoint>();
        // One point per calendar day from From's date until To, capped at 400 points; each value
        // is that day's gross minus that day's refunds.
        for (var d = period.From.Date; d < period.To && daily.Count < 400; d = d.AddDays(1))
        {
            var day = d;
            decimal dayGross = sales.Where(x => x.CompletedAt!.Value.Date == day).Sum(x => x.Total);
            decimal dayRefunds = returns.Where(r => r.CreatedAt.Date == day).Sum(r => r.RefundAmount);
            daily.Add(new DayPoint(day, dayGross - dayRefunds));
        }

        var allLines = sales.SelectMany(x => x.Lines);
        var byProduct = allLines.GroupBy(l => l.ProductId).Select(g =>
        {
            decimal qty = g.Sum(l => l.Quantity - l.ReturnedQuantity);
            // Revenue is prorated to the unreturned share: LineTotal 30, Quantity 3,
            // ReturnedQuantity 1 gives 30 × 2 / 3 = 20. Lines with zero quantity add 0 instead of
            // dividing by zero.
            decimal rev = g.Sum(l => l.Quantity == 0 ? 0m : l.LineTotal * (l.Quantity - l.ReturnedQuantity) / l.Quantity);
            decimal cst = g.Sum(l => (l.Quantity - l.ReturnedQuantity) * l.UnitCost);
            return new ProductStat(g.Key, g.First().ProductName, qty, Money.Round(rev), withProfit ? Money.Round(rev - cst) : 0m);
        }).ToList();

        var products = await db.Products.AsNoTracking().Where(p => p.IsActive)
            .Select(p => new { p.Id, p.Name, p.Quantity, p.PurchasePrice }).ToListAsync();
        var soldById = byProduct.ToDictionary(x => x.ProductId);
        // Active products without sales in the period get a zero stat, so they rank first; ties
        // sort by name. Sold products that are inactive never appear here.
        var leastSold = products.Select(p =>
                soldById.TryGetValue(p.Id, out var s) ? s : new ProductStat(p.Id, p.Name, 0, 0, 0))
            .OrderBy(x => x.Quantity).ThenBy(x => x.Name).Take(10).ToList();

        // Employees are grouped by display name, "?" when the user is missing; returns are matched
        // through the UserId of the group's first sale.
        var byEmployee = sales.GroupBy(x => x.User?.DisplayName ?? "?")
            .Select(g => new EmployeeStat(g.Key, g.Count(), g.Sum(x => x.Total),
                g.Count(x => x.Status == SaleStatus.Cancelled),
                returns.Count(r => r.Sale?.UserId == g.First().UserId)))
            .OrderByDescending(x => x.Revenue).ToList();

        var purchases = await db.Purchases.AsNoTracking()
            .Where(p => p.Date >= period.From && p.Date < period.To).Select(p => p.Total).ToListAsync();

        return new SalesReport
        {
            Period = period,
            SalesCount = sales.Count(x => x.Status == SaleStatus.Completed),
            GrossSales = gross,
            Discounts = sales.Sum(x => x.DiscountTotal),
            Refunds = refunds,
            NetRevenue = net,
            CostOfGoods = withProfit ? cost : null,
            GrossProfit = withProfit ? net - cost : null,
            AverageTicket = sales.Count == 0 ? 0m : Money.Round(gross / sales.Count),
            Purchases = purchases.Sum(),
            ReturnsCount = returns.Count(r => r.Sale?.CancelledAt != r.CreatedAt),
            CancellationsCount = sales.Count(x => x.Status == SaleStatus.Cancelled),
            StockValue = products.Where(p => p.Quantity > 0).Sum(p => p.Quantity * p.PurchasePrice),
            Daily = daily,
            TopProducts = byProduct.OrderByDescending(x => x.Quantity).Take(10).ToList(),
            LeastSold = leastSold,
            Employees = byEmployee,
        };
    }

    public async Task<Dashboard> DashboardAsync()
    {
        var me = Session.Current ?? throw new PermissionDeniedException("Aucun utilisateur connecté.");
        bool full = me.Has(Permission.ReportsView);
        bool withProfit = full && me.Has(Permission.ProfitsView);
        // Without ReportsView the dashboard shows only the user's own sales, with no profit.
        int? userId = full ? null : me.Id; // caissier : ses propres ventes

        var today = await BuildInternalAsync(ReportPeriod.For(PeriodKind.Today, Now), withProfit, userId);
        var yesterday = await BuildInternalAsync(ReportPeriod.For(PeriodKind.Yesterday, Now), false, userId);
        // Covers six days ago through the end of today, since To is tomorrow at midnight and
        // excluded.
        var week = await BuildInternalAsync(new ReportPeriod(Now.Date.AddDays(-6), Now.Date.AddDays(1), "7 jours"), false, userId);

        // Percent change from yesterday, one decimal: 200 yesterday and 250 today gives 25.0; null
        // when yesterday's net is zero.
        decimal? change = yesterday.NetRevenue == 0
            ? null
            : Math.Round((today.NetRevenue - yesterday.NetRevenue) / yesterday.NetRevenue * 100, 1);

        await using var db = await DbAsync();
        IQueryable<Sale> q = db.Sales.AsNoTracking().Include(x => x.Lines)
            .Where(x => x.Status == SaleStatus.Completed);
        if (userId is not null) q = q.Where(x => x.UserId == userId);
        // Most recent is taken by highest Id, not by completion time.
        var recent = await q.OrderByDescending(x => x.Id).Take(5).ToListAsync();

        return new Dashboard(today.NetRevenue, today.GrossProfit, change, today.SalesCount,
            OwnSalesOnly: !full, week.Daily, recent);
    }
}
