/*
 * Handles manual stock adjustments, the movement history, stock and expiry alerts, and the value
 * of the stock at purchase price. AdjustAsync turns an operation and a quantity into a signed
 * delta, then records the movement and an audit entry inside one transaction. The read methods use
 * untracked queries. AlertsAsync reads the settings first to decide which alert kinds it builds.
 */
using System.Linq.Expressions;
using CLICK.Domain;
using CLICK.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace CLICK.Application;

public sealed class StockService : ServiceBase
{
    private readonly SettingsService settingsService;

    public StockService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c, SettingsService settings)
        : base(f, s, c) => settingsService = settings;

    /// <summary>Ajuste manuel du stock : entrée / sortie / correction / inventaire.</summary>
    public async Task<StockMovement> AdjustAsync(int productId, StockOperation op, decimal quantity, string reason)
    {
        var u = Session.Require(Permission.StockAdjust);

        // A reason is required for exits, corrections and inventories only. An entry can carry an
        // empty reason.
        if (op is StockOperation.Exit or StockOperation.Correction or StockOperation.Inventory &&
            string.IsNullOrWhiteSpace(reason))
            throw new BusinessException("Le motif est obligatoire.");

        await using var db = await DbAsync();
        // The movement and the audit row are saved and then committed together. If anything throws
        // before the commit, disposing the transaction leaves neither of them written.
        await using var tx = await db.Database.BeginTransactionAsync();

        var p = await db.Products.FirstOrDefaultAsync(x => x.Id == productId)
            ?? throw new BusinessException("Produit introuvable.");

        // Each operation checks its own quantity range. An inventory stores the difference from
        // the current quantity: with 12 in stock and 9 counted, the delta is -3.
        var (delta, type) = op switch
        {
            StockOperation.Entry when quantity > 0 => (quantity, StockMovementType.Receipt),
            StockOperation.Exit when quantity > 0 => (-quantity, StockMovementType.Issue),
            StockOperation.Correction when quantity != 0 => (quantity, StockMovementType.Adjustment),
            StockOperation.Inventory when quantity >= 0 => (quantity - p.Quantity, StockMovementType.Count),
            _ => throw new BusinessException("Quantité invalide."),
        };

        var mv = db.ApplyStock(p, delta, type, u.Id, Now, reason?.Trim());
        // The format always shows the sign, so -3 prints as "-3" and 2.5 prints as "+2.5".
        db.Audit(u.Id, $"Stock : {type}", $"{p.Name} {delta:+0.###;-0.###}", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return mv;
    }

    /// <summary>Historique des mouvements (filtrable par produit et période).</summary>
    public async Task<List<StockMovement>> HistoryAsync(int? productId = null, DateTime? from = null, DateTime? to = null,
        int take = 1000)
    {
        Session.Require(Permission.ViewStock);
        await using var db = await DbAsync();
        var q = db.StockMovements.AsNoTracking().Include(m => m.Product).Include(m => m.User).AsQueryable();
        if (productId.HasValue) q = q.Where(m => m.ProductId == productId);
        if (from.HasValue) q = q.Where(m => m.CreatedAt >= from);
        // The upper bound is exclusive while the lower bound is inclusive.
        if (to.HasValue) q = q.Where(m => m.CreatedAt < to);
        // Results are ordered by descending Id, so the newest movements come first, capped at take
        // rows.
        return await q.OrderByDescending(m => m.Id).Take(take).ToListAsync();
    }

    /// <summary>Alertes de stock (rupture, stock faible) et de péremption.</summary>
    public async Task<List<StockAlert>> AlertsAsync()
    {
        var cfg = await settingsService.GetAsync();
        await using var db = await DbAsync();
        var products = await db.Products.AsNoTracking().Include(p => p.Category).Include(p => p.Unit)
            .Where(p => p.IsActive).ToListAsync();

        var alerts = new List<StockAlert>();
        // A product can appear more than once, for example as out of stock and also as near
        // expiry.
        if (cfg.LowStockAlerts)
        {
            alerts.AddRange(products.Where(p => p.State == StockState.Out)
                .Select(p => new StockAlert(p, "Rupture", "Rupture de stock")));
            alerts.AddRange(products.Where(p => p.State == StockState.Low)
                .Select(p => new StockAlert(p, "Faible", $"Stock faible ({p.Quantity:0.###} ≤ {p.MinStock:0.###})")));
        }
        if (cfg.ExpiryEnabled)
        {
            // The window runs from today to ExpiryAlertDays ahead. Products with a date before
            // today are reported as already expired.
            var limit = Now.Date.AddDays(cfg.ExpiryAlertDays);
            alerts.AddRange(products.Where(p => p.ExpiryDate is { } d && d <= limit)
                .Select(p => new StockAlert(p, "Péremption",
                    p.ExpiryDate < Now.Date ? $"Périmé depuis le {p.ExpiryDate:dd/MM/yyyy}" :
                    $"Expire le {p.ExpiryDate:dd/MM/yyyy}")));
        }
        return alerts;
    }

    /// <summary>Valeur totale du stock au prix d'achat.</summary>
    public async Task<decimal> StockValueAsync()
    {
        await using var db = await DbAsync();
        var rows = await db.Products.AsNoTracking().Where(p => p.IsActive && p.Quantity > 0)
            .Select(p => new { p.Quantity, p.PurchasePrice })
            .ToListAsync();
        // The sum is computed in memory over active products with positive quantities only. For
        // example, 5 × 2.40 + 3 × 1.00 gives 15.00.
        return rows.Sum(r => r.Quantity * r.PurchasePrice);
    }
}
