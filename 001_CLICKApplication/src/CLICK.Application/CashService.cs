/*
 * Runs the till's cash session from opening to closing: it opens a session with a float, records
 * expenses against it, sums sales, cash refunds and expenses, and closes it against a counted
 * amount. Each method opens its own context through DbAsync, so no tracked entities carry over
 * between calls. A session counts as open while its ClosedAt is null. CloseAsync builds the
 * summary before saving the totals, then reads the summary again.
 */
using CLICK.Domain;
using CLICK.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace CLICK.Application;

public sealed record CashSummary(CashSession Session, decimal CashSales, decimal CardSales, decimal OtherSales,
    decimal Refunds, decimal Expenses, int SaleCount)
{
    /// <summary>
    /// Only cash movements reach the drawer, so card and other sales are left out. Example: float
    /// 100 + cash sales 500 − refunds 30 − expenses 20 = 550.
    /// </summary>
    public decimal ExpectedCash => Session.OpeningFloat + CashSales - Refunds - Expenses;
}

public sealed class CashService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c)
    : ServiceBase(f, s, c)
{
    public async Task<CashSession?> CurrentAsync()
    {
        await using ClickDbContext db = await DbAsync();
        // Returns null when no session is open.
        return await db.CashSessions.AsNoTracking().Include(x => x.OpenedBy).FirstOrDefaultAsync(x => x.ClosedAt == null);
    }

    public async Task<CashSession> OpenAsync(decimal openingFloat)
    {
        User user = Session.Require(Permission.ManageCash);
        NonNegative(openingFloat, "Fonds initial");
        await using ClickDbContext db = await DbAsync();
        // Rejects a second open session, so the ClosedAt == null lookups in CurrentAsync,
        // AddExpenseAsync and CloseAsync find the intended session.
        if (await db.CashSessions.AnyAsync(x => x.ClosedAt == null))
            throw new BusinessException("Une caisse est déjà ouverte.");
        CashSession cs = new() { OpenedAt = Now, OpenedById = user.Id, OpeningFloat = openingFloat };
        db.CashSessions.Add(cs);
        db.Audit(user.Id, "Ouverture caisse", $"Fonds {openingFloat:N2} DA", Now);
        await db.SaveChangesAsync();
        return cs;
    }

    public async Task<CashExpense> AddExpenseAsync(decimal amount, string reason)
    {
        User user = Session.Require(Permission.ManageCash);
        // Unlike the float, an expense must be strictly positive; zero is rejected.
        if (amount <= 0) throw new BusinessException("Montant invalide.");
        await using ClickDbContext db = await DbAsync();
        CashSession cs = await db.CashSessions.FirstOrDefaultAsync(x => x.ClosedAt == null)
                         ?? throw new BusinessException("Aucune caisse ouverte.");
        CashExpense e = new() { CashSessionId = cs.Id, Amount = amount, Reason = Required(reason, "Motif"), UserId = user.Id, CreatedAt = Now };
        db.CashExpenses.Add(e);
        db.Audit(user.Id, "Dépense caisse", $"{amount:N2} DA — {reason}", Now);
        await db.SaveChangesAsync();
        return e;
    }

    public async Task<CashSummary> SummaryAsync(int sessionId)
    {
        await using ClickDbContext db = await DbAsync();
        // FirstAsync throws when no session has this id, rather than returning null.
        CashSession cs = await db.CashSessions.AsNoTracking().Include(x => x.OpenedBy).Include(x => x.ClosedBy)
            .Include(x => x.ExpensesList).FirstAsync(x => x.Id == sessionId);
        List<Sale> sales = await db.Sales.AsNoTracking().Include(x => x.PaymentMethod)
            .Where(x => x.CashSessionId == sessionId && x.Status != SaleStatus.HeldTicket).ToListAsync();
        List<decimal> refunds = await db.SaleReturns.AsNoTracking()
            .Where(r => r.CashSessionId == sessionId && r.RefundKind == PaymentKind.Cash).Select(r => r.RefundAmount).ToListAsync();
        // A sale whose PaymentMethod is null matches no kind, so it adds to SaleCount but to none
        // of the three totals.
        decimal ByKind(PaymentKind k) => sales.Where(x => x.PaymentMethod?.Kind == k).Sum(x => x.Total);
        return new CashSummary(cs, ByKind(PaymentKind.Cash), ByKind(PaymentKind.Card), ByKind(PaymentKind.Other),
            refunds.Sum(), cs.ExpensesList.Sum(e => e.Amount), sales.Count);
    }

    public async Task<CashSummary> CloseAsync(decimal countedCash, string? notes)
    {
        User user = Session.Require(Permission.ManageCash);
        NonNegative(countedCash, "Montant compté");
        await using ClickDbContext db = await DbAsync();
        CashSession cs = await db.CashSessions.FirstOrDefaultAsync(x => x.ClosedAt == null)
                         ?? throw new BusinessException("Aucune caisse ouverte.");
        // SummaryAsync uses its own context, so it reads the saved data, before this close is
        // written.
        CashSummary sum = await SummaryAsync(cs.Id);
        cs.ClosedAt = Now;
        cs.ClosedById = user.Id;
        cs.CashSales = sum.CashSales;
        cs.CardSales = sum.CardSales;
        cs.OtherSales = sum.OtherSales;
        cs.Refunds = sum.Refunds;
        cs.Expenses = sum.Expenses;
        cs.ExpectedCash = sum.ExpectedCash;
        cs.CountedCash = countedCash;
        // A positive value is a surplus: counting 560 against an expected 550 gives +10.
        cs.Difference = countedCash - sum.ExpectedCash;
        cs.Notes = notes?.Trim();
        db.Audit(user.Id, "Clôture caisse", $"Théorique {sum.ExpectedCash:N2} / compté {countedCash:N2} / écart {cs.Difference:N2}", Now);
        await db.SaveChangesAsync();
        // Queried again after saving, so the returned Session carries ClosedAt, ClosedBy and the
        // stored totals.
        return await SummaryAsync(cs.Id);
    }

    public async Task<List<CashSession>> HistoryAsync(int take = 60)
    {
        Session.Require(Permission.ManageCash);
        await using ClickDbContext db = await DbAsync();
        // Newest sessions first by id, limited to take rows.
        return await db.CashSessions.AsNoTracking().Include(x => x.OpenedBy).Include(x => x.ClosedBy)
            .OrderByDescending(x => x.Id).Take(take).ToListAsync();
    }
}
