using CLICK.Domain;

namespace CLICK.Application;

public sealed record ReportPeriod(DateTime From, DateTime To, string Label)
{
    // [From, To[ : début inclus, fin exclue — permet d'additionner des
    // périodes adjacentes sans compter deux fois la même seconde.

    public static ReportPeriod For(PeriodKind kind, DateTime now, DateTime? customFrom = null, DateTime? customTo = null)
    {
        var today = now.Date;
        // Current periods end at tomorrow's midnight so all of today counts. (DayOfWeek + 6) % 7
        // gives days since Monday: Sunday 0 → 6, Monday → 0. Custom dates become midnight, and the
        // end moves one day later so its day is included.
        return kind switch
        {
            PeriodKind.Today => new(today, today.AddDays(1), "Aujourd'hui"),
            PeriodKind.Yesterday => new(today.AddDays(-1), today, "Hier"),
            PeriodKind.Week => new(today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today.AddDays(1), "Cette semaine"),
            PeriodKind.Month => new(new(today.Year, today.Month, 1), today.AddDays(1), "Ce mois"),
            PeriodKind.Year => new(new(today.Year, 1, 1), today.AddDays(1), "Cette année"),
            _ => new((customFrom ?? today).Date, (customTo ?? today).Date.AddDays(1),
                     $"Du {(customFrom ?? today):dd/MM/yyyy} au {(customTo ?? today):dd/MM/yyyy}"),
        };
    }
}

/// <summary>Performance d'un produit sur une période.</summary>
public sealed record ProductStat(int ProductId, string Name, decimal Quantity, decimal Revenue, decimal Profit);
