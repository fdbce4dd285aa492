/*
 * Records supplier purchases: validates the request lines, saves a numbered purchase with rounded
 * line totals, then adds each line to stock, updates product cost and supplier, and writes an
 * audit entry, all inside one transaction so a failure leaves nothing saved. Purchases can also be
 * listed by date range and optional supplier.
 */
using CLICK.Domain;
using CLICK.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace CLICK.Application;

public sealed record PurchaseRequestLine(int ProductId, decimal Quantity, decimal UnitCost);

public sealed record PurchaseRequest(int? SupplierId, string? InvoiceNumber, DateTime Date, string? Notes,
    IReadOnlyList<PurchaseRequestLine> Lines);

public sealed class PurchaseService : ServiceBase
{
    public PurchaseService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c) : base(f, s, c) { }

    public async Task<Purchase> CreateAsync(PurchaseRequest req)
    {
        // The returned user's Id is stored as the purchase author, on each stock movement and in
        // the audit entry.
        var user = Session.Require(Permission.Purchases);
        if (req.Lines.Count == 0)
            throw new BusinessException("La facture ne contient aucun produit.");
        if (req.Lines.Any(l => l.Quantity <= 0))
            throw new BusinessException("Quantité invalide.");
        if (req.Lines.Any(l => l.UnitCost < 0))
            throw new BusinessException("Prix d'achat invalide.");

        await using var db = await DbAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        var ids = req.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        if (products.Count != ids.Count)
            throw new BusinessException("Produit introuvable sur la facture.");

        var purchase = new Purchase
        {
            Number = await db.NextNumberAsync("A", Now),
            SupplierId = req.SupplierId,
            InvoiceNumber = req.InvoiceNumber?.Trim(),
            Date = req.Date,
            Notes = req.Notes?.Trim(),
            UserId = user.Id,
            CreatedAt = Now,
            Lines = req.Lines.Select(l => new PurchaseLine
            {
                ProductId = l.ProductId,
                ProductName = products[l.ProductId].Name,
                Quantity = l.Quantity,
                UnitCost = l.UnitCost,
                LineTotal = Money.Round(l.Quantity * l.UnitCost)
            }).ToList()
        };
        // The total adds already rounded line totals, so it always equals the sum of the shown
        // lines.
        purchase.Total = purchase.Lines.Sum(l => l.LineTotal);
        db.Purchases.Add(purchase);
        // This first save gives the purchase its Id, which each stock movement below needs as
        // purchaseId.
        await db.SaveChangesAsync();

        foreach (var line in purchase.Lines)
        {
            var p = products[line.ProductId];
            db.ApplyStock(p, line.Quantity, StockMovementType.Purchase, user.Id, Now,
                purchase.Number, unitCost: line.UnitCost,
                purchaseId: purchase.Id);
            // le prix d'achat d'un produit suit le dernier achat ; le fournisseur reste lié
            p.PurchasePrice = line.UnitCost;
            // A supplier is filled in only on products that have none yet, so an existing link is
            // never overwritten.
            if (req.SupplierId is not null && p.SupplierId is null)
                p.SupplierId = req.SupplierId;
        }

        db.Audit(user.Id, "Achat", $"{purchase.Number} — {purchase.Total:N2} DA", Now);
        await db.SaveChangesAsync();
        // Without this commit, disposing the transaction rolls back both saves.
        await tx.CommitAsync();
        return purchase;
    }

    public async Task<List<Purchase>> ListAsync(DateTime from, DateTime to, int? supplierId = null)
    {
        Session.Require(Permission.Purchases);
        await using var db = await DbAsync();
        var q = db.Purchases.AsNoTracking().Include(p => p.Supplier).Include(p => p.User).Include(p => p.Lines)
            .Where(p => p.Date >= from && p.Date < to);
        if (supplierId is not null) q = q.Where(p => p.SupplierId == supplierId);
        // Newest purchases by Id come first.
        return await q.OrderByDescending(p => p.Id).ToListAsync();
    }
}
