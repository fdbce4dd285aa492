/*
 * Shared enums: permission flags, sale status, stock movement types, stock state, payment kind and
 * return type. A catalog holds the French labels of the permissions in checkbox order.
 */
namespace CLICK.Domain;

/// <summary>Droits d'un employé (cumulables). Le propriétaire a tous les droits.</summary>
[Flags]
public enum Permission : long
{
    /// <summary>
    /// Each permission is one bit of a long. All is every bit from 0 to 16: (1 &lt;&lt; 17) − 1 =
    /// 131071. A new permission at bit 17 would fall outside All unless All is changed too.
    /// </summary>
    None = 0,
    Sell = 1L << 0,
    ProductsView = 1L << 1,
    ManageProducts = 1L << 2,
    ViewStock = 1L << 3,
    StockAdjust = 1L << 4,
    Purchases = 1L << 5,
    ManageSuppliers = 1L << 6,
    Discount = 1L << 7,
    ManageCustomers = 1L << 8,
    SaleHistory = 1L << 9,
    ReprintReceipt = 1L << 10,
    CancelSale = 1L << 11,
    Return = 1L << 12,
    ProfitsView = 1L << 13,
    ManageCash = 1L << 14,
    ReportsView = 1L << 15,
    Admin = 1L << 16,
    All = (1L << 17) - 1,
}

/// <summary>Libellés français des droits, dans l'ordre des cases à cocher.</summary>
public static class PermissionCatalog
{
    /// <summary>
    /// There is exactly one entry per single permission, 17 in all, and None and All are excluded.
    /// The list order is the order of the checkboxes.
    /// </summary>
    public static IReadOnlyList<(Permission Permission, string Label)> Items { get; } =
    [
        (Permission.Sell, "Vendre à la caisse"),
        (Permission.ProductsView, "Consulter le catalogue"),
        (Permission.ManageProducts, "Gérer les produits"),
        (Permission.ViewStock, "Consulter le stock"),
        (Permission.StockAdjust, "Ajuster le stock"),
        (Permission.Purchases, "Achats"),
        (Permission.ManageSuppliers, "Gérer les fournisseurs"),
        (Permission.Discount, "Accorder des remises"),
        (Permission.ManageCustomers, "Gérer les clients"),
        (Permission.SaleHistory, "Historique des ventes"),
        (Permission.ReprintReceipt, "Réimprimer un ticket"),
        (Permission.CancelSale, "Annuler une vente"),
        (Permission.Return, "Retours clients"),
        (Permission.ProfitsView, "Voir les marges et bénéfices"),
        (Permission.ManageCash, "Gérer la caisse"),
        (Permission.ReportsView, "Voir les rapports"),
        (Permission.Admin, "Paramètres"),
    ];
}

public enum SaleStatus
{
    /// <summary>
    /// A held ticket is a sale kept aside before it is completed.
    /// </summary>
    HeldTicket,
    Completed,
    Cancelled,
}

public enum StockMovementType
{
    Sale,
    SaleCancellation,
    CustomerReturn,
    Purchase,
    Receipt,
    Issue,
    Adjustment,
    Count,
    OpeningStock,
}

public enum StockState
{
    Ok,
    Low,
    Out,
}

public enum PaymentKind
{
    Cash,
    Card,
    Other,
}

public enum ReturnType
{
    Refund,
    Exchange,
}
