/*
 * Catalog and stock entities: units, payment methods, two-level categories, products with their
 * barcodes, and stock movements. Product derives its stock state and stock value from its own
 * fields. StockMovement records the quantity before and after each change, and may link to the
 * sale, purchase or return behind it.
 */
namespace CLICK.Domain;

public class Unit
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Symbol { get; set; } = "";
    public bool AllowsDecimal { get; set; }
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; } = true;
}

public class PaymentMethod
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public PaymentKind Kind { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>Catégorie (deux niveaux : principale et sous-catégorie).</summary>
public class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>
    /// Null for a main category; set for a sub-category under Parent.
    /// </summary>
    public int? ParentId { get; set; }
    public Category? Parent { get; set; }
    public string? Icon { get; set; }
    public string? Color { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

public class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Reference { get; set; }
    public int? CategoryId { get; set; }
    public Category? Category { get; set; }
    /// <summary>
    /// The sub-category is a separate link from CategoryId, so a product can reference both levels.
    /// </summary>
    public int? SubCategoryId { get; set; }
    public Category? SubCategory { get; set; }
    public string? Brand { get; set; }
    public string? Description { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal Quantity { get; set; }
    public decimal MinStock { get; set; }
    public int? UnitId { get; set; }
    public Unit? Unit { get; set; }
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public string? PhotoPath { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// A product can have several barcodes, each with its own pack quantity.
    /// </summary>
    public List<ProductBarcode> Barcodes { get; set; } = [];

    /// <summary>
    /// Out is tested first, and Low includes the minimum itself. Examples: quantity 0 gives Out
    /// even with a minimum of 0; 3 with a minimum of 5 gives Low; 5 with 5 gives Low; 6 with 5
    /// gives Ok.
    /// </summary>
    public StockState State => Quantity <= 0 ? StockState.Out : Quantity <= MinStock ? StockState.Low : StockState.Ok;

    /// <summary>Valeur au prix d'achat.</summary>
    public decimal StockValue => Quantity * PurchasePrice;
}

/// <summary>Code-barres d'un produit : à l'unité (1) ou d'un conditionnement (carton de n unités).</summary>
public class ProductBarcode
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;
    public string Code { get; set; } = "";
    /// <summary>
    /// Defaults to 1 for a single-unit barcode; a carton barcode holds the number of units in the
    /// pack.
    /// </summary>
    public decimal PackQuantity { get; set; } = 1m;
}

public class StockMovement
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public StockMovementType Type { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// Before and after snapshots let a movement be read without recomputing the stock history.
    /// </summary>
    public decimal QuantityBefore { get; set; }
    public decimal QuantityAfter { get; set; }
    public decimal UnitCost { get; set; }
    public string? Reason { get; set; }
    public int? UserId { get; set; }
    public User? User { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Each link is optional and ties the movement to the sale, purchase or return that caused it.
    /// </summary>
    public int? SaleId { get; set; }
    public int? PurchaseId { get; set; }
    public int? ReturnId { get; set; }
}
