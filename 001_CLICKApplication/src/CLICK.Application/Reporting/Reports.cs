using CLICK.Domain;

namespace CLICK.Application;

/// <summary>Daily stats for one employee (seller).</summary>
public sealed record EmployeeStat(string Name, int SalesCount, decimal Revenue, int Cancellations, int Returns);

/// <summary>One point on a daily trend (date + value).</summary>
public sealed record DayPoint(DateTime Day, decimal Revenue);

/// <summary>Full period report.</summary>
public sealed record SalesReport
{
    public required ReportPeriod Period { get; init; }
    public int SalesCount { get; init; }
    public decimal GrossSales { get; init; }
    public decimal Discounts { get; init; }
    public decimal Refunds { get; init; }
    public decimal NetRevenue { get; init; }
    public decimal? CostOfGoods { get; init; }       // null when stock by cost isn't visible
    public decimal? GrossProfit { get; init; }       // null when cost isn't visible
    public decimal AverageTicket { get; init; }
    public decimal Purchases { get; init; }
    public int ReturnsCount { get; init; }
    public int CancellationsCount { get; init; }
    public decimal StockValue { get; init; }         // inventory value (a snapshot, not period-based)
    public IReadOnlyList<DayPoint> Daily { get; init; } = Array.Empty<DayPoint>();
    public IReadOnlyList<ProductStat> TopProducts { get; init; } = Array.Empty<ProductStat>();
    public IReadOnlyList<ProductStat> LeastSold { get; init; } = Array.Empty<ProductStat>();
    public IReadOnlyList<EmployeeStat> Employees { get; init; } = Array.Empty<EmployeeStat>();
}

/// <summary>Home screen summary ("Today" card + recent sales).</summary>
public sealed record Dashboard(
    decimal TodayRevenue,
    decimal? TodayProfit,           // null when cost isn't visible
    decimal? ChangeVsYesterdayPct,  // null when yesterday was 0
    int TodaySales,
    bool OwnSalesOnly,              // the employee only sees theirs
    IReadOnlyList<DayPoint> Last7Days,
    IReadOnlyList<Sale> RecentSales);
