namespace CLICK.Application;

/// <summary>Champs du formulaire produit (création & édition).</summary>
public sealed record ProductInput
{
    /// <summary>
    /// Defaults to an empty string, so an input that never sets Name carries "" rather than null.
    /// </summary>
    public string Name { get; init; } = "";
    public string? Reference { get; init; }
    public int? CategoryId { get; init; }
    public int? SubCategoryId { get; init; }
    public string? Brand { get; init; }
    public string? Description { get; init; }
    public decimal PurchasePrice { get; init; }
    public decimal SalePrice { get; init; }
    /// <summary>
    /// Decimal rather than int, so stock quantities may be fractional, like the pack quantity in
    /// PackBarcode.
    /// </summary>
    public decimal InitialQuantity { get; init; }
    public decimal MinStock { get; init; }
    public int? UnitId { get; init; }
    public int? SupplierId { get; init; }
    public string? PhotoPath { get; init; }
    public DateTime? ExpiryDate { get; init; }
    /// <summary>
    /// Defaults to true, so an input that omits it describes an active product.
    /// </summary>
    public bool IsActive { get; init; } = true;
    /// <summary>Codes-barres à unité (quantité = 1).</summary>
    public IReadOnlyList<string> Barcodes { get; init; } = Array.Empty<string>();
    /// <summary>Codes-barres de colis (code + quantité par pack).</summary>
    public IReadOnlyList<PackBarcode> PackBarcodes { get; init; } = Array.Empty<PackBarcode>();
}

/// <summary>Un code-barres de colis : code + quantité d'articles unitaires par pack.</summary>
public sealed record PackBarcode(string Code, decimal Quantity);
