/*
 * Supplies helpers for the application services: DbContext extensions that queue audit entries,
 * yearly document numbers and stock movements without saving. A base class holds the context
 * factory, the current session, the clock and input checks.
 */
using CLICK.Domain;
using CLICK.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace CLICK.Application;

/// <summary>Audit log, movements and automatic reference generation shared by all
/// services.</summary>
internal static class DbExtensions
{
    public static void Audit(this ClickDbContext db, int? userId, string action, string details, DateTime now) =>
        db.AuditEntries.Add(new AuditEntry { UserId = userId, Action = action, Details = details, CreatedAt = now });

    /// <summary>
    /// The counter is keyed by prefix plus year, so numbering restarts at 1 each year: prefix P
    /// yields P{year}-000001, then P{year}-000002. The increment is stored only when the caller
    /// saves the context.
    /// </summary>
    public static async Task<string> NextNumberAsync(this ClickDbContext db, string prefix, DateTime now)
    {
        var name = $"{prefix}{now.Year}";
        var counter = await db.Counters.FindAsync(name);
        if (counter is null) { counter = new Counter { Name = name }; db.Counters.Add(counter); }
        counter.Value++;
        return $"{name}-{counter.Value:D6}";
    }

    public static StockMovement ApplyStock(this ClickDbContext db, Product p, decimal delta,
        StockMovementType type, int? userId, DateTime now, string? reason = null,
        decimal? unitCost = null, int? saleId = null, int? purchaseId = null, int? returnId = null)
    {
        // The delta is signed: quantity 10 with delta -3 records before 10, after 7 and a movement
        // quantity of -3. The unit cost defaults to the product's purchase price.
        var before = p.Quantity;
        p.Quantity = before + delta;
        p.UpdatedAt = now;
        var movement = new StockMovement
        {
            ProductId = p.Id, Type = type, Quantity = delta, QuantityBefore = before,
            QuantityAfter = p.Quantity, UnitCost = unitCost ?? p.PurchasePrice, Reason = reason,
            UserId = userId, CreatedAt = now, SaleId = saleId, PurchaseId = purchaseId, ReturnId = returnId
        };
        db.StockMovements.Add(movement);
        return movement;
    }
}

public abstract class ServiceBase
{
    private readonly TimeProvider _clock;
    protected ServiceBase(IDbContextFactory<ClickDbContext> factory, UserSession session, TimeProvider clock)
    { _clock = clock; Factory = factory; Session = session; }
    protected IDbContextFactory<ClickDbContext> Factory { get; }
    protected UserSession Session { get; }
    /// <summary>
    /// Local time comes from the injected TimeProvider, so every timestamp and yearly counter
    /// derived from it follows that provider.
    /// </summary>
    protected DateTime Now => _clock.GetLocalNow().DateTime;
    /// <summary>
    /// Each call creates a new context, which the caller must dispose.
    /// </summary>
    protected Task<ClickDbContext> DbAsync() => Factory.CreateDbContextAsync();

    protected static string Required(string value, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new BusinessException($"Le champ « {field} » est obligatoire.");
        return value.Trim();
    }
    protected static void NonNegative(decimal value, string field)
    {
        if (value < 0) throw new BusinessException($"« {field} » ne peut pas être négatif.");
    }
}
