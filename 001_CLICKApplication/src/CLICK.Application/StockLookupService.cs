using CLICK.Domain;
using CLICK.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace CLICK.Application;

/// <summary>Recherches produit destinées aux vues : alertes de stock, saisie d’achat par code-barres.</summary>
public sealed class StockLookupService : ServiceBase
{
    public StockLookupService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c) : base(f, s, c) { }

    /// <summary>Tous les produits avec leur stock courant, pour la fenêtre Stock & inventaire.</summary>
    public async Task<List<Product>> StockListAsync()
    {
        Session.Require(Permission.ProductsView);
        await using var db = await DbAsync();
        return await db.Products.AsNoTracking().Include(p => p.Category).Include(p => p.Unit).Include(p => p.Barcodes)
            .Where(p => p.IsActive).OrderBy(p => p.Name).ToListAsync();
    }

    /// <summary>Recherche produit par nom, référence ou code-barres, pour la saisie d’achat :
    /// le receptionniste scanne l’emballage fournisseur, la ligne d’achat s’ajoute. Lecture seule.</summary>
    public async Task<List<Product>> SearchForPurchaseAsync(string text, int take = 12)
    {
        Session.Require(Permission.Purchases);
        // Blank text returns nothing rather than a "%%" pattern matching every product.
        if (string.IsNullOrWhiteSpace(text)) return [];
        // % and _ in the typed text are not escaped, so they act as LIKE wildcards.
        var pattern = "%" + text.Trim() + "%"; // recherche contenant, insensible à la casse côté SQLite
        await using var db = await DbAsync();
        return await db.Products.AsNoTracking().Include(p => p.Unit)
            .Where(p => p.IsActive && (EF.Functions.Like(p.Name, pattern) || EF.Functions.Like(p.Reference, pattern)
                                       || p.Barcodes.Any(b => EF.Functions.Like(b.Code, pattern))))
            .OrderBy(p => p.Name).Take(take).ToListAsync();
    }

    /// <summary>Historique des achats d’un fournisseur, du plus récent au plus ancien — recherche
    /// et ré-impression du reçu.</summary>
    public async Task<List<Purchase>> SupplierPurchasesAsync(int supplierId)
    {
        Session.Require(Permission.Purchases);
        await using var db = await DbAsync();
        // Lines are loaded so a receipt can be reprinted. Descending Id gives newest first.
        return await db.Purchases.AsNoTracking().Include(p => p.Lines)
            .Where(p => p.SupplierId == supplierId).OrderByDescending(p => p.Id).ToListAsync();
    }
}

/// <summary>Produit sous seuil (stock bas) ou péremption proche — alerte légère dans l’accueil.</summary>
public sealed record StockAlert(Product Product, string Kind, string Message);
