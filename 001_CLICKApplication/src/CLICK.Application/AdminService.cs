using CLICK.Domain;
using CLICK.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace CLICK.Application;

/// <summary>
/// Opérations de maintenance réservées à l'administrateur : remise à zéro de l'activité
/// et correction d'achats déjà enregistrés (l'erreur du client peut survenir après coup).
/// </summary>
public sealed class AdminService : ServiceBase
{
    private readonly BackupService backup;

    public AdminService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c, BackupService backups)
        : base(f, s, c)
    {
        backup = backups;
    }

    // ===================== RESET ACTIVITY =====================

    /// <summary>
    /// Remet l'activité à zéro : TOUTES les ventes, retours, achats, mouvements de stock, la
    /// trésorerie, le journal et la numérotation (Counters) sont supprimés, les stocks repassent
    /// à 0. Les mots de passe, le magasin, les catalogues et les licences sont conservés. Une
    /// sauvegarde est imposée avant. Tout ou rien.
    /// </summary>
    public async Task<string> ResetActivityAsync()
    {
        var owner = Session.RequireOwner();
        // The backup is taken before the transaction opens, so it always holds the state before
        // the reset. The path is returned so the caller can show it.
        var backupPath = await backup.CreateBackupAsync("avant-remise-a-zero");

        await using var db = await DbAsync();
        await using var tx = await db.Database.BeginTransactionAsync();
        // Children are deleted before their parents (return lines, then returns, then sale lines,
        // then sales). These bulk deletes run immediately inside the transaction, so a failure
        // rolls all of them back.
        await db.SaleReturnLines.ExecuteDeleteAsync();
        await db.SaleReturns.ExecuteDeleteAsync();
        await db.SaleLines.ExecuteDeleteAsync();
        await db.Sales.ExecuteDeleteAsync();
        await db.PurchaseLines.ExecuteDeleteAsync();
        await db.Purchases.ExecuteDeleteAsync();
        await db.CashExpenses.ExecuteDeleteAsync();
        await db.CashSessions.ExecuteDeleteAsync();
        await db.StockMovements.ExecuteDeleteAsync();
        await db.AuditEntries.ExecuteDeleteAsync();
        await db.Counters.ExecuteDeleteAsync();
        await db.Products.ExecuteUpdateAsync(u => u.SetProperty(p => p.Quantity, 0m));
        // This is added after AuditEntries was emptied, so it becomes the first entry of the new
        // journal. It names the backup file so the reset can be traced.
        db.Audit(owner.Id, "Remise à zéro de l'activité", "Sauvegarde préalable : " + Path.GetFileName(backupPath), Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return backupPath;
    }

    /// <summary>
    /// Rectifie un achat déjà enregistré : les quantités du stock sont recalculées (l'ancienne
    /// facture est annulée, la nouvelle saisie est appliquée), le prix d'achat du produit suit.
    /// Transactionnel, journalisé.
    /// </summary>
    public async Task<Purchase> UpdatePurchaseAsync(int purchaseId, PurchaseRequest req)
    {
        var owner = Session.RequireOwner();
        if (req.Lines.Count == 0)
            throw new BusinessException("La facture ne contient aucun produit.");
        if (req.Lines.Any(l => l.Quantity <= 0))
            throw new BusinessException("Quantité invalide.");

        // A unit cost of zero is accepted, and only negative costs are refused.
        if (req.Lines.Any(l => l.UnitCost < 0))
            throw new BusinessException("Prix d'achat invalide.");
        await using var db = await DbAsync();
        await using var tx = await db.Database.BeginTransactionAsync();
        var purchase = await db.Purchases.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == purchaseId)
            ?? throw new BusinessException("Achat introuvable.");
        // Toutes les lignes engagées (anciennes et nouvelles), rechargées fraîches.
        var ids = purchase.Lines.Select(l => l.ProductId).Concat(req.Lines.Select(l => l.ProductId)).Distinct().ToList();
        var products = await db.Products.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        if (req.Lines.Any(l => !products.ContainsKey(l.ProductId)))
            throw new BusinessException("Produit introuvable sur la facture.");

        // 1) Annule l'achat d'origine.
        foreach (var old in purchase.Lines)
            db.ApplyStock(products[old.ProductId], -old.Quantity, StockMovementType.Adjustment, owner.Id, Now,
                reason: $"Modification achat {purchase.Number} (ancienne ligne)", unitCost: old.UnitCost, purchaseId: purchase.Id);

        // 2) Remplace les lignes par la nouvelle saisie et applique.
        db.PurchaseLines.RemoveRange(purchase.Lines);
        purchase.Lines = req.Lines.Select(l => new PurchaseLine
        {
            ProductId = l.ProductId,
            ProductName = products[l.ProductId].Name,
            Quantity = l.Quantity,
            UnitCost = l.UnitCost,
            LineTotal = Money.Round(l.Quantity * l.UnitCost)
        }).ToList();
        foreach (var line in purchase.Lines)
        {
            var product = products[line.ProductId];
            db.ApplyStock(product, line.Quantity, StockMovementType.Purchase, owner.Id, Now,
                reason: purchase.Number + " (modifié)", unitCost: line.UnitCost, purchaseId: purchase.Id);
            // If a product appears on several lines, the last line's cost becomes its purchase
            // price.
            product.PurchasePrice = line.UnitCost;
        }

        purchase.SupplierId = req.SupplierId;
        purchase.InvoiceNumber = req.InvoiceNumber?.Trim();
        purchase.Date = req.Date;
        purchase.Notes = req.Notes?.Trim();
        purchase.Total = purchase.Lines.Sum(l => l.LineTotal);
        db.Audit(owner.Id, "Modification achat", $"{purchase.Number} — nouveau total {purchase.Total:N2} DA", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return purchase;
    }

    // ===================== DELETE / REVERSE =====================

    /// <summary>
    /// Supprime un achat enregistré par erreur : les mouvements d'entrée sont annulés (le stock
    /// repart à la bonne valeur), la facture disparaît. La dépense de caisse éventuelle reste
    /// (elle pourra être supprimée séparément). Transactionnel, journalisé.
    /// </summary>
    public async Task DeletePurchaseAsync(int purchaseId)
    {
        var owner = Session.RequireOwner();
        await using var db = await DbAsync();
        await using var tx = await db.Database.BeginTransactionAsync();
        var purchase = await db.Purchases.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == purchaseId)
            ?? throw new BusinessException("Achat introuvable.");
        var ids = purchase.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        foreach (var line in purchase.Lines)
            db.ApplyStock(products[line.ProductId], -line.Quantity, StockMovementType.Adjustment, owner.Id, Now,
                reason: "Suppression achat " + purchase.Number, unitCost: line.UnitCost);
        db.Purchases.Remove(purchase);
        db.Audit(owner.Id, "Suppression achat", $"{purchase.Number} — {purchase.Total:N2} DA", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    /// <summary>Supprime un produit non engagé dans des ventes/achats. Sinon : le désactiver.</summary>
    public async Task DeleteProductAsync(int productId)
    {
        var owner = Session.RequireOwner();
        await using var db = await DbAsync();
        // Engagement is checked before the transaction. Only sale and purchase lines count.
        var engaged = await db.SaleLines.AnyAsync(l => l.ProductId == productId)
                      || await db.PurchaseLines.AnyAsync(l => l.ProductId == productId);
        if (engaged)
            throw new BusinessException("Ce produit a déjà des ventes ou des achats : désactivez-le pour conserver l'historique.");
        await using var tx = await db.Database.BeginTransactionAsync();
        var p = await db.Products.FirstOrDefaultAsync(x => x.Id == productId) ?? throw new BusinessException("Produit introuvable.");
        // The product's remaining stock movements reference it, so they go first.
        await db.StockMovements.Where(m => m.ProductId == productId).ExecuteDeleteAsync();
        db.Products.Remove(p);
        db.Audit(owner.Id, "Suppression produit", p.Name, Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    /// <summary>Supprime un fournisseur non engagé. Sinon : le désactiver.</summary>
    public async Task DeleteSupplierAsync(int supplierId)
    {
        var owner = Session.RequireOwner();
        await using var db = await DbAsync();
        if (await db.Purchases.AnyAsync(p => p.SupplierId == supplierId))
            throw new BusinessException("Ce fournisseur a des achats enregistrés : désactivez-le plutôt.");
        var s = await db.Suppliers.FirstOrDefaultAsync(x => x.Id == supplierId) ?? throw new BusinessException("Fournisseur introuvable.");
        // Products of this supplier are kept but lose their supplier link before the supplier is
        // removed.
        await db.Products.Where(p => p.SupplierId == supplierId).ExecuteUpdateAsync(u => u.SetProperty(p => p.SupplierId, (int?)null));
        db.Suppliers.Remove(s);
        db.Audit(owner.Id, "Suppression fournisseur", s.Name, Now);
        await db.SaveChangesAsync();
    }

    /// <summary>Supprime un client non engagé dans des ventes. Sinon : le désactiver.</summary>
    public async Task DeleteCustomerAsync(int customerId)
    {
        var owner = Session.RequireOwner();
        await using var db = await DbAsync();
        if (await db.Sales.AnyAsync(s => s.CustomerId == customerId))
            throw new BusinessException("Ce client a des ventes enregistrées : désactivez-le plutôt.");
        var c = await db.Customers.FirstOrDefaultAsync(x => x.Id == customerId) ?? throw new BusinessException("Client introuvable.");
        db.Customers.Remove(c);
        db.Audit(owner.Id, "Suppression client", c.Name, Now);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Annule un mouvement de stock "orphelin" (inventaire, correction) : la quantité du produit
    /// est recalculée et ajustée. Refuse les mouvements liés à une vente, un retour
    /// ou un achat (utiliser les annulations dédiées).
    /// </summary>
    public async Task ReverseStockMovementAsync(int movementId)
    {
        var owner = Session.RequireOwner();
        await using var db = await DbAsync();
        await using var tx = await db.Database.BeginTransactionAsync();
        var m = await db.StockMovements.FirstOrDefaultAsync(x => x.Id == movementId) ?? throw new BusinessException("Mouvement introuvable.");
        // Only movements with no sale, return or purchase link can be reversed here. A reversal is
        // itself unlinked, so it can be reversed in turn under its own id.
        if (m.SaleId.HasValue || m.ReturnId.HasValue)
            throw new BusinessException("Ce mouvement vient d'une vente ou d'un retour : utilisez l'annulation ou le retour depuis l'historique.");
        if (m.PurchaseId.HasValue)
            throw new BusinessException("Ce mouvement vient d'un achat : modifiez ou supprimez l'achat.");
        var reason = $"Annulation du mouvement #{m.Id}";
        // Already-reversed detection relies only on this exact reason text. Changing its wording
        // would let movements reversed under the old text be reversed a second time.
        if (await db.StockMovements.AnyAsync(x => x.Reason == reason))
            throw new BusinessException("Ce mouvement a déjà été annulé.");
        var product = await db.Products.FirstAsync(x => x.Id == m.ProductId);
        // For example, a movement of +5 adds one of −5, and the journal shows "-5". A movement of
        // −2.5 is undone with +2.5, shown as "+2.5".
        db.ApplyStock(product, -m.Quantity, StockMovementType.Adjustment, owner.Id, Now,
            reason: reason, unitCost: m.UnitCost);
        db.Audit(owner.Id, "Annulation mouvement de stock", $"#{m.Id} {product.Name} {-m.Quantity:+0.###;-0.###}", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }
}
