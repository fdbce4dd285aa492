/*
 * Maps the shop's entities to one Entity Framework Core context over SQLite. Each entity type is
 * exposed as a set. The model adds only what conventions leave out: explicit keys, unique indexes
 * and foreign keys where a navigation is ambiguous or absent. Stock movements are kept when their
 * source sale, purchase or return is deleted, because those links are nulled instead.
 */
using CLICK.Domain;
using Microsoft.EntityFrameworkCore;

namespace CLICK.Infrastructure;

/// <summary>Base SQLite de la boutique.</summary>
public sealed class ClickDbContext(DbContextOptions<ClickDbContext> options) : DbContext(options)
{
    public DbSet<User> Users => Set<User>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Unit> Units => Set<Unit>();
    public DbSet<PaymentMethod> PaymentMethods => Set<PaymentMethod>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductBarcode> ProductBarcodes => Set<ProductBarcode>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<SaleLine> SaleLines => Set<SaleLine>();
    public DbSet<SaleReturn> SaleReturns => Set<SaleReturn>();
    public DbSet<SaleReturnLine> SaleReturnLines => Set<SaleReturnLine>();
    public DbSet<Purchase> Purchases => Set<Purchase>();
    public DbSet<PurchaseLine> PurchaseLines => Set<PurchaseLine>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<CashSession> CashSessions => Set<CashSession>();
    public DbSet<CashExpense> CashExpenses => Set<CashExpense>();
    public DbSet<AuditEntry> AuditEntries => Set<AuditEntry>();
    public DbSet<Counter> Counters => Set<Counter>();
    public DbSet<AppSetting> Settings => Set<AppSetting>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Counters are keyed by Name and settings by Key, so each name or key holds exactly one
        // row.
        b.Entity<Counter>().HasKey(x => x.Name);
        b.Entity<AppSetting>().HasKey(x => x.Key);
        // These unique indexes make saving fail for a second user with the same username, a
        // barcode code already in use, or a repeated sale Guid.
        b.Entity<User>().HasIndex(x => x.Username).IsUnique();
        b.Entity<ProductBarcode>().HasIndex(x => x.Code).IsUnique();
        b.Entity<Sale>().HasIndex(x => x.Guid).IsUnique();

        // Product, Sale and CashSession each have two navigations to one type (category and
        // subcategory, seller and canceller, opener and closer). Each pair is therefore tied to
        // its own foreign key, which conventions cannot decide alone.
        b.Entity<Product>().HasOne(x => x.Category).WithMany().HasForeignKey(x => x.CategoryId);
        b.Entity<Product>().HasOne(x => x.SubCategory).WithMany().HasForeignKey(x => x.SubCategoryId);
        b.Entity<Sale>().HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId);
        b.Entity<Sale>().HasOne(x => x.CancelledBy).WithMany().HasForeignKey(x => x.CancelledById);
        // Mapped without navigations: only the CashSessionId column links a sale to its session.
        b.Entity<Sale>().HasOne<CashSession>().WithMany().HasForeignKey(x => x.CashSessionId);
        b.Entity<CashSession>().HasOne(x => x.OpenedBy).WithMany().HasForeignKey(x => x.OpenedById);
        b.Entity<CashSession>().HasOne(x => x.ClosedBy).WithMany().HasForeignKey(x => x.ClosedById);
        // Expenses, unlike sales, are reachable from their session through ExpensesList.
        b.Entity<CashSession>().HasMany(x => x.ExpensesList).WithOne().HasForeignKey(x => x.CashSessionId);
        b.Entity<SaleReturn>().HasOne<CashSession>().WithMany().HasForeignKey(x => x.CashSessionId);
        b.Entity<SaleReturnLine>().HasOne<SaleLine>().WithMany().HasForeignKey(x => x.SaleLineId);

        // Les mouvements de stock survivent à la suppression de la pièce d'origine (achat supprimé, remise à zéro).
        b.Entity<StockMovement>().HasOne<Sale>().WithMany().HasForeignKey(x => x.SaleId).OnDelete(DeleteBehavior.SetNull);
        b.Entity<StockMovement>().HasOne<Purchase>().WithMany().HasForeignKey(x => x.PurchaseId).OnDelete(DeleteBehavior.SetNull);
        b.Entity<StockMovement>().HasOne<SaleReturn>().WithMany().HasForeignKey(x => x.ReturnId).OnDelete(DeleteBehavior.SetNull);
    }
}
