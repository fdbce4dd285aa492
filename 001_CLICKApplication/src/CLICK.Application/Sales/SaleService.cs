/*
 * Handles checkout, held tickets, sale history, receipt print counting, cancellations and returns,
 * each public method opening its own context from DbAsync. CompleteAsync checks the caller's
 * permissions and the request, returns an already stored sale for a repeated terminal Guid, then
 * inside one transaction prices each line from the product row, writes the sale, records stock
 * movements and an audit entry. HoldAsync and ResumeAsync move a Cart to and from a HeldTicket
 * row, which has no number, no cash session and no stock effect; CompleteAsync removes that row
 * when it is given its id. CancelAsync and ReturnAsync both end in ProcessReturnAsync, which
 * computes refund amounts per sale line and restocks only the lines flagged for it.
 */
using CLICK.Domain;
using CLICK.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace CLICK.Application;

/// <summary>Encaissement, tickets en attente, annulations et retours.</summary>
public sealed class SaleService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c, SettingsService settings) : ServiceBase(f, s, c)
{
    /// <summary>
    /// Only CompleteAsync reads it, to learn whether out-of-stock sales must be refused.
    /// </summary>
    private SettingsService settingsService = settings;

    /// <summary>
    /// Lists only active payment methods, ordered by SortOrder, and needs no permission.
    /// </summary>
    public async Task<List<PaymentMethod>> PaymentMethodsAsync()
    {
        await using var db = await DbAsync();
        return await db.PaymentMethods.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.SortOrder).ToListAsync();
    }

    /// <summary>
    /// Encaisse un ticket. L'identifiant de vente est généré par le terminal (garantie contre les doubles clics et les coupures).
    /// </summary>
    public async Task<Sale> CompleteAsync(SaleRequest req)
    {
        var user = Session.Require(Permission.Sell);
        if (req.Lines.Count == 0)
            throw new BusinessException("Le ticket est vide.");
        // Zero or negative quantities are refused before any database access.
        if (req.Lines.Any(l => l.Quantity <= 0))
            throw new BusinessException("Quantité invalide sur le ticket.");
        var totalDiscount = req.Lines.Sum(l => l.Discount);
        if (req.Lines.Any(l => l.Discount < 0))
            throw new BusinessException("Remise invalide.");
        // Any discount at all requires the Discount permission; owners skip the ceiling check,
        // everyone else is held to MaxDiscount summed over all lines, e.g. a ceiling of 100
        // refuses two lines discounted by 60 each.
        if (totalDiscount > 0)
        {
            Session.Require(Permission.Discount);
            if (!user.IsOwner && totalDiscount > user.MaxDiscount)
                throw new PermissionDeniedException($"Remise totale ({totalDiscount:N2} DA) supérieure à votre plafond ({user.MaxDiscount:N2} DA).");
        }
        ShopSettings cfg = await settingsService.GetAsync();
        await using var db = await DbAsync();
        // Held tickets are excluded because they carry their own Guid; any other status with this
        // Guid means the sale was already stored, so it is returned as it is and nothing is
        // charged twice.
        Sale? dejaEncaisse = await db.Sales.Include(x => x.Lines).Include(x => x.PaymentMethod).Include(x => x.User)
            .FirstOrDefaultAsync(x => x.Guid == req.SaleGuid && x.Status != SaleStatus.HeldTicket);
        if (dejaEncaisse is not null)
            return dejaEncaisse;                                            // double tentative (réseau, double-clic)
        // Exactly one open session is assumed: the first one with no ClosedAt becomes the sale's
        // CashSessionId.
        CashSession? session = await db.CashSessions.FirstOrDefaultAsync(x => x.ClosedAt == null)
            ?? throw new BusinessException("La caisse n'est pas ouverte. Ouvrez la caisse avant d'encaisser.");
        PaymentMethod? method = await db.PaymentMethods.FirstOrDefaultAsync(m => m.Id == req.PaymentMethodId && m.IsActive)
            ?? throw new BusinessException("Mode de paiement invalide.");

        // Everything after this point, including both SaveChangesAsync calls below, is committed
        // together or not at all.
        await using var tx = await db.Database.BeginTransactionAsync();
        var ids = req.Lines.Select(l => l.ProductId).Distinct().ToList();
        // Prices and costs come from these product rows and never from the request; a product id
        // that is absent from the result makes the loop below throw.
        Dictionary<int, Product> products = await db.Products.Include(p => p.Category).Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        var sale = new Sale
        {
            Guid = req.SaleGuid,
            Status = SaleStatus.Completed,
            CreatedAt = Now,
            CompletedAt = Now,
            UserId = user.Id,
            CustomerId = req.CustomerId,
            CashSessionId = session.Id,
            PaymentMethodId = method.Id
        };
        foreach (SaleRequestLine line in req.Lines)
        {
            if (!products.TryGetValue(line.ProductId, out Product? p))
                throw new BusinessException("Produit introuvable sur le ticket.");
            if (!p.IsActive)
                throw new BusinessException($"« {p.Name} » est désactivé.");
            if (p.Category is not null && !p.Category.IsActive)
                throw new BusinessException($"La catégorie de « {p.Name} » est désactivée.");
            // Example: quantity 3 at 250.00 with a discount of 50 gives gross 750.00 and LineTotal
            // 700.00; a discount above 750.00 would be refused.
            decimal gross = Money.Round(line.Quantity * p.SalePrice);
            if (line.Discount > gross)
                throw new BusinessException($"Remise supérieure au montant de « {p.Name} ».");
            sale.Lines.Add(new SaleLine
            {
                ProductId = p.Id,
                ProductName = p.Name,
                Barcode = line.Barcode,
                Quantity = line.Quantity,
                UnitPrice = p.SalePrice,
                UnitCost = p.PurchasePrice,
                Discount = Money.Round(line.Discount),
                LineTotal = gross - Money.Round(line.Discount)
            });
        }

        // Quantities are summed per product because the same product can appear on several lines,
        // so two lines of 2 against a stock of 3 are refused.
        if (cfg.BlockOutOfStockSales)
            foreach (var g in sale.Lines.GroupBy(x => x.ProductId))
                if (products[g.Key].Quantity < g.Sum(x => x.Quantity))
                    throw new BusinessException($"Stock insuffisant pour « {products[g.Key].Name} ».");

        // Subtotal adds the rounded gross of each line, so Total equals the sum of the LineTotal
        // values.
        sale.Subtotal = sale.Lines.Sum(x => Money.Round(x.Quantity * x.UnitPrice));
        sale.DiscountTotal = sale.Lines.Sum(x => x.Discount);
        sale.Total = sale.Subtotal - sale.DiscountTotal;
        sale.TotalCost = Money.Round(sale.Lines.Sum(x => x.Quantity * x.UnitCost));

        // For cash the drawer amount must cover the total, e.g. 1000 received on 700 gives 300
        // change; other kinds record the exact total and leave ChangeGiven unset.
        if (method.Kind == PaymentKind.Cash)
        {
            if (req.AmountReceived < sale.Total)
                throw new BusinessException("Montant reçu insuffisant.");
            sale.AmountReceived = req.AmountReceived;
            sale.ChangeGiven = req.AmountReceived - sale.Total;
        }
        else
        {
            sale.AmountReceived = sale.Total;
        }

        // The official number is taken only after every check has passed and inside the
        // transaction.
        sale.Number = await db.NextNumberAsync("V", Now);
        db.Sales.Add(sale);

        // A held id that no longer points to a held ticket is ignored rather than reported.
        if (req.HeldSaleId is { } heldId)
        {
            Sale? held = await db.Sales.FirstOrDefaultAsync(x => x.Id == heldId && x.Status == SaleStatus.HeldTicket);
            if (held is not null)
                db.Sales.Remove(held);                                  // le ticket en attente est consommé par l'encaissement
        }

        // This first save assigns sale.Id, which the stock movements below need as saleId.
        await db.SaveChangesAsync();

        // Each line is passed as a negative quantity with its own UnitCost and the sale number as
        // reason; the second save persists these movements and the audit entry.
        foreach (SaleLine line in sale.Lines)
            db.ApplyStock(products[line.ProductId], -line.Quantity, StockMovementType.Sale, user.Id, Now,
                reason: sale.Number, unitCost: line.UnitCost, saleId: sale.Id);
        db.Audit(user.Id, "Vente", $"{sale.Number} — {sale.Total:N2} DA ({method.Name})", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();

        // The navigation properties are set by hand so the caller can print the receipt without
        // reloading the sale.
        sale.PaymentMethod = method;
        sale.User = user;
        return sale;
    }
    /// <summary>Prochain numéro de ticket (affiché en direct sur l'écran client).</summary>
    public async Task<string> PeekNextNumberAsync()
    {
        await using var db = await DbAsync();
        string name = $"V{Now.Year}";
        Counter? counter = await db.Counters.AsNoTracking().FirstOrDefaultAsync(x => x.Name == name);
        return $"{name}-{(counter?.Value ?? 0) + 1:D6}";
    }

    /// <summary>Met un ticket en attente (pas d'impact stock, pas de numéro officiel).</summary>
    public async Task<Sale> HoldAsync(Cart cart, string? label)
    {
        var user = Session.Require(Permission.Sell);
        // No cash session, stock check or permission beyond Sell is needed to hold a ticket.
        if (cart.IsEmpty)
            throw new BusinessException("Le ticket est vide.");
        await using var db = await DbAsync();
        await using var tx = await db.Database.BeginTransactionAsync();
        // Re-holding a resumed cart first deletes its previous held copy, so a cart is never
        // parked twice; only rows still in HeldTicket status can be removed.
        if (cart.HeldSaleId is { } oldId)
            await db.Sales.Where(x => x.Id == oldId && x.Status == SaleStatus.HeldTicket).ExecuteDeleteAsync();

        var sale = new Sale
        {
            Guid = Guid.NewGuid(),
            Status = SaleStatus.HeldTicket,
            HeldLabel = string.IsNullOrWhiteSpace(label) ? null : label.Trim(),
            CreatedAt = Now,
            UserId = user.Id,
            CustomerId = cart.CustomerId,
            Lines = [.. cart.Lines.Reverse().Select(l => new SaleLine
            {
                ProductId = l.ProductId,
                ProductName = l.Name,
                Barcode = l.Barcode,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                Discount = l.Discount,
                LineTotal = l.LineTotal
            })]
        };
        // Totals are copied from the cart rather than recomputed, since this row is never a sale
        // of record.
        sale.Subtotal = cart.Subtotal;
        sale.DiscountTotal = cart.DiscountTotal;
        sale.Total = cart.Total;
        db.Sales.Add(sale);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return sale;
    }

    /// <summary>
    /// Oldest held tickets come first, with their lines and seller; no permission is checked.
    /// </summary>
    public async Task<List<Sale>> HeldAsync()
    {
        await using var db = await DbAsync();
        return await db.Sales.AsNoTracking().Include(x => x.Lines).Include(x => x.User)
            .Where(x => x.Status == SaleStatus.HeldTicket).OrderBy(x => x.Id).ToListAsync();
    }

    public async Task ResumeAsync(int heldSaleId, Cart cart)
    {
        Session.Require(Permission.Sell);
        await using var db = await DbAsync();
        // Resuming does not delete the held row; it stays until CompleteAsync or HoldAsync removes
        // it through cart.HeldSaleId.
        Sale held = await db.Sales.Include(x => x.Lines).AsNoTracking().FirstOrDefaultAsync(x => x.Id == heldSaleId && x.Status == SaleStatus.HeldTicket)
            ?? throw new BusinessException("Ticket en attente introuvable.");
        List<int> ids = [.. held.Lines.Select(l => l.ProductId)];
        Dictionary<int, Product> products = await db.Products.Include(p => p.Unit).AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        cart.Clear();
        foreach (SaleLine l in held.Lines)
        {
            // Only the product, quantity and barcode are passed, not the held UnitPrice; a stored
            // discount is reapplied only while it is positive and does not exceed the line's
            // Gross.
            CartLine cl = cart.Add(products[l.ProductId], l.Quantity, l.Barcode);
            if (l.Discount is > 0 && l.Discount <= cl.Gross)
                cl.Discount = l.Discount;
        }
        cart.HeldSaleId = held.Id;
        cart.CustomerId = held.CustomerId;
    }

    public async Task DeleteHeldAsync(int heldSaleId)
    {
        Session.Require(Permission.Sell);
        await using var db = await DbAsync();
        // The status filter means a completed sale can never be deleted through this path, and a
        // missing id is silently ignored.
        await db.Sales.Where(x => x.Id == heldSaleId && x.Status == SaleStatus.HeldTicket).ExecuteDeleteAsync();
    }
    /// <summary>Historique des ventes (filtre date, n° de ticket, vendeur).</summary>
    public async Task<List<Sale>> SearchAsync(DateTime from, DateTime to, string? text = null, int? userId = null)
    {
        Session.Require(Permission.SaleHistory);
        await using var db = await DbAsync();
        // The date range includes from and excludes to, and it filters on CompletedAt, so
        // cancelled sales are listed as well.
        IQueryable<Sale> q = db.Sales.AsNoTracking().Include(x => x.User).Include(x => x.PaymentMethod).Include(x => x.Customer)
            .Where(x => x.Status != SaleStatus.HeldTicket && x.CompletedAt >= from && x.CompletedAt < to);
        if (userId.HasValue)
            q = q.Where(x => x.UserId == userId);
        // The trimmed text matches any part of the ticket number.
        if (!string.IsNullOrWhiteSpace(text))
            q = q.Where(x => x.Number.Contains(text.Trim()));
        return await q.OrderByDescending(x => x.Id).ToListAsync();
    }

    /// <summary>
    /// Loads every relation a receipt or detail view needs, with no permission check; returns null
    /// for an unknown id.
    /// </summary>
    public async Task<Sale?> GetAsync(int id)
    {
        await using var db = await DbAsync();
        return await db.Sales.AsNoTracking().Include(x => x.Lines).Include(x => x.User).Include(x => x.PaymentMethod).Include(x => x.Customer)
            .Include(x => x.CancelledBy).FirstOrDefaultAsync(x => x.Id == id);
    }
    /// <summary>Dernières ventes (écran d'accueil).</summary>
    public async Task<List<Sale>> RecentAsync(int take = 5)
    {
        await using var db = await DbAsync();
        // Only Completed sales are listed, so cancelled ones drop off the home screen.
        return await db.Sales.AsNoTracking().Include(x => x.Lines).Where(x => x.Status == SaleStatus.Completed).OrderByDescending(x => x.Id).Take(take).ToListAsync();
    }

    /// <summary>Retours déjà effectués sur une vente.</summary>
    public async Task<List<SaleReturn>> ReturnsForSaleAsync(int saleId)
    {
        await using var db = await DbAsync();
        return await db.SaleReturns.AsNoTracking().Include(r => r.Lines).Include(r => r.User).Where(r => r.SaleId == saleId).ToListAsync();
    }

    /// <summary>Réimpression manuelle du ticket (contrôle des accès et journal).</summary>
    public async Task<Sale?> MarkReprintAsync(int saleId)
    {
        // Unlike MarkPrintedAsync, this path checks the permission and writes an audit entry;
        // FirstAsync throws when the id does not exist.
        User user = Session.Require(Permission.ReprintReceipt);
        await using var db = await DbAsync();
        Sale sale = await db.Sales.FirstAsync(x => x.Id == saleId);
        sale.PrintCount++;
        db.Audit(user.Id, "Réimpression ticket", sale.Number, Now);
        await db.SaveChangesAsync();
        // Reloads through GetAsync so the returned sale is untracked and carries all its
        // relations.
        return await GetAsync(saleId);
    }

    public async Task MarkPrintedAsync(int saleId)
    {
        await using var db = await DbAsync();
        // Increments in a single database statement, with no permission check and no audit entry.
        await db.Sales.Where(x => x.Id == saleId).ExecuteUpdateAsync(u => u.SetProperty(x => x.PrintCount, x => x.PrintCount + 1));
    }

    /// <summary>Annule une vente validée (réintègre le stock) et génère un retour complet.</summary>
    public async Task<SaleReturn> CancelAsync(int saleId, string reason)
    {
        User user = Session.Require(Permission.CancelSale);
        if (string.IsNullOrWhiteSpace(reason))
            throw new BusinessException("Le motif d'annulation est obligatoire.");
        await using var db = await DbAsync();
        Sale sale = await db.Sales.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == saleId) ?? throw new BusinessException("Vente introuvable.");
        if (sale.Status != SaleStatus.Completed)
            throw new BusinessException("Seule une vente validée peut être annulée.");
        // Every line still holding unreturned quantity is returned in full with restocking, e.g. a
        // line of 5 with 2 already returned yields a request for 3.
        List<ReturnRequestLine> lines = [.. sale.Lines.Where(l => l.Quantity > l.ReturnedQuantity).Select(l => new ReturnRequestLine(l.Id, l.Quantity - l.ReturnedQuantity, true))];
        // The refund goes back through the sale's original payment kind, falling back to Cash when
        // that method row cannot be found.
        PaymentKind kind = (await db.PaymentMethods.FindAsync(sale.PaymentMethodId))?.Kind ?? PaymentKind.Cash;
        // cancel is true, so a sale already fully returned, which leaves lines empty, can still be
        // marked Cancelled.
        return await ProcessReturnAsync(db, user, sale, new ReturnRequest(saleId, lines, ReturnType.Refund, reason, kind), cancel: true);
    }

    /// <summary>Retour total ou partiel (stock réintègre ou non suivant l'état des articles).</summary>
    public async Task<SaleReturn> ReturnAsync(ReturnRequest req)
    {
        User user = Session.Require(Permission.Return);
        if (string.IsNullOrWhiteSpace(req.Reason))
            throw new BusinessException("Le motif du retour est obligatoire.");
        await using var db = await DbAsync();
        Sale sale = await db.Sales.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == req.SaleId) ?? throw new BusinessException("Vente introuvable.");
        if (sale.Status != SaleStatus.Completed)
            throw new BusinessException("Retour impossible sur une vente non validée ou annulée.");
        // The caller's context is passed on, so the tracked sale and its lines are updated inside
        // the same unit of work.
        return await ProcessReturnAsync(db, user, sale, req, cancel: false);
    }

    private async Task<SaleReturn> ProcessReturnAsync(ClickDbContext db, User user, Sale sale, ReturnRequest req, bool cancel)
    {
        // Lines with zero quantity are dropped; an empty request is refused unless it is a
        // cancellation.
        List<ReturnRequestLine> lines = [.. req.Lines.Where(l => l.Quantity > 0)];
        if (lines.Count == 0 && !cancel)
            throw new BusinessException("Aucun article à retourner.");
        // An open cash session is required only when cash actually leaves the drawer; other
        // refunds store a null CashSessionId.
        CashSession? session = await db.CashSessions.FirstOrDefaultAsync(x => x.ClosedAt == null);
        if (session is null && req.RefundKind == PaymentKind.Cash && lines.Count > 0)
            throw new BusinessException(req.Type == ReturnType.Exchange
                ? "Ouvrez la caisse pour effectuer l'échange."
                : "Ouvrez la caisse pour effectuer un remboursement en espèces.");

        await using var tx = await db.Database.BeginTransactionAsync();
        // The return number is drawn inside the transaction, so a failed return rolls it back with
        // everything else.
        var ret = new SaleReturn
        {
            Number = await db.NextNumberAsync("R", Now),
            SaleId = sale.Id,
            Type = req.Type,
            Reason = req.Reason.Trim(),
            RefundKind = req.RefundKind,
            UserId = user.Id,
            CashSessionId = session?.Id,
            CreatedAt = Now
        };
        foreach (ReturnRequestLine rl in lines)
        {
            SaleLine sl = sale.Lines.FirstOrDefault(x => x.Id == rl.SaleLineId) ?? throw new BusinessException("Ligne de vente introuvable.");
            // A line cannot be returned beyond what remains, which also covers earlier partial
            // returns.
            if (rl.Quantity > sl.Quantity - sl.ReturnedQuantity)
                throw new BusinessException($"Quantité retournée supérieure à la quantité restante pour « {sl.ProductName} ».");
            decimal rest = sl.Quantity - sl.ReturnedQuantity;
            // Amounts from earlier returns are summed client side after they are loaded for this
            // one sale line.
            decimal alreadyRefunded = (await db.SaleReturnLines.Where(x => x.SaleLineId == sl.Id).Select(x => x.Amount).ToListAsync()).Sum();
            // Partial returns are prorated, while the return that clears the line refunds exactly
            // what is left: with LineTotal 700 over 3 units, one unit refunds Money.Round(700 /
            // 3), and the last two refund 700 minus that, so all refunds add up to 700.
            decimal amount = rl.Quantity == rest
                ? sl.LineTotal - alreadyRefunded            // on solde le reste : plus de centime fantôme
                : Money.Round(sl.LineTotal * rl.Quantity / sl.Quantity);
            sl.ReturnedQuantity += rl.Quantity;
            ret.Lines.Add(new SaleReturnLine
            {
                SaleLineId = sl.Id,
                ProductId = sl.ProductId,
                Quantity = rl.Quantity,
                Amount = amount,
                Restock = rl.Restock
            });
            // The refund covers every returned line, while CostAmount counts only the goods that
            // go back into stock.
            ret.RefundAmount += amount;
            if (rl.Restock)
                ret.CostAmount += Money.Round(rl.Quantity * sl.UnitCost);
        }
        if (cancel)
        {
            sale.Status = SaleStatus.Cancelled;
            sale.CancelledAt = ret.CreatedAt;
            sale.CancelledById = user.Id;
            sale.CancelReason = req.Reason.Trim();
        }
        db.SaleReturns.Add(ret);
        // This save writes the return, the new ReturnedQuantity values and any cancellation
        // fields, and assigns ret.Id for the movements below.
        await db.SaveChangesAsync();

        // Only restocked products are reloaded, this time tracked, so the stock changes are saved.
        List<int> ids = [.. ret.Lines.Where(l => l.Restock).Select(l => l.ProductId).Distinct()];
        Dictionary<int, Product> products = await db.Products.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        foreach (SaleReturnLine rl in ret.Lines.Where(l => l.Restock))
        {
            // Stock comes back at the unit cost recorded on the original sale line, not the
            // product's current purchase price.
            decimal lc = sale.Lines.First(x => x.Id == rl.SaleLineId).UnitCost;
            db.ApplyStock(products[rl.ProductId], rl.Quantity,
                cancel ? StockMovementType.SaleCancellation : StockMovementType.CustomerReturn, user.Id, Now,
                reason: $"{ret.Number} ({sale.Number})", unitCost: lc, saleId: sale.Id, returnId: ret.Id);
        }
        db.Audit(user.Id, cancel ? "Annulation vente" : "Retour", $"{sale.Number} — {ret.RefundAmount:N2} DA — {req.Reason}", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return ret;
    }
}
