/*
 * Sales, purchases and cash entities. A sale holds its lines and totals, and its Status says
 * whether it is a held ticket, completed or cancelled. Each line stores its product name, price
 * and cost alongside ProductId. ReturnedQuantity on a line is what the detail and return dialogs
 * use to decide what can still be returned. Returns, purchases and cash sessions each keep their
 * own lines, and a session stays open until ClosedAt is set.
 */
namespace CLICK.Domain;

/// <summary>Vente : ticket en attente, validée ou annulée.</summary>
public class Sale
{
    public int Id { get; set; }
    public Guid Guid { get; set; }
    public string? Number { get; set; }
    public SaleStatus Status { get; set; }
    /// <summary>
    /// Label of a held ticket, kept next to the other sale fields.
    /// </summary>
    public string? HeldLabel { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int UserId { get; set; }
    public User? User { get; set; }
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public int? CashSessionId { get; set; }
    public int? PaymentMethodId { get; set; }
    public PaymentMethod? PaymentMethod { get; set; }
    public List<SaleLine> Lines { get; set; } = [];
    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal Total { get; set; }
    public decimal TotalCost { get; set; }
    public decimal AmountReceived { get; set; }
    public decimal ChangeGiven { get; set; }
    /// <summary>
    /// Counts printed receipts, including duplicates.
    /// </summary>
    public int PrintCount { get; set; }
    public DateTime? CancelledAt { get; set; }
    public int? CancelledById { get; set; }
    public User? CancelledBy { get; set; }
    public string? CancelReason { get; set; }
}

public class SaleLine
{
    public int Id { get; set; }
    public int SaleId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string? Barcode { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal UnitCost { get; set; }
    public decimal Discount { get; set; }
    public decimal LineTotal { get; set; }
    /// <summary>
    /// Quantity minus this value is what can still be returned: 5 sold with 2 returned leaves 3,
    /// and the line still appears in the return dialog.
    /// </summary>
    public decimal ReturnedQuantity { get; set; }
}

/// <summary>Retour (ou annulation) d'une vente.</summary>
public class SaleReturn
{
    public int Id { get; set; }
    public string Number { get; set; } = "";
    public int SaleId { get; set; }
    public Sale? Sale { get; set; }
    public ReturnType Type { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>
    /// How a refund was paid out, using the same PaymentKind values as sales.
    /// </summary>
    public PaymentKind RefundKind { get; set; }
    public int UserId { get; set; }
    public User? User { get; set; }
    public int? CashSessionId { get; set; }
    public DateTime CreatedAt { get; set; }
    public decimal RefundAmount { get; set; }
    public decimal CostAmount { get; set; }
    public List<SaleReturnLine> Lines { get; set; } = [];
}

public class SaleReturnLine
{
    public int Id { get; set; }
    public int SaleReturnId { get; set; }
    /// <summary>
    /// Points back to the sale line being returned; ProductId is stored as well.
    /// </summary>
    public int SaleLineId { get; set; }
    public int ProductId { get; set; }
    public decimal Quantity { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Set per line by the return dialog; the stock is put back only for lines with this flag set.
    /// </summary>
    public bool Restock { get; set; }
}

public class Purchase
{
    public int Id { get; set; }
    public string Number { get; set; } = "";
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public string? InvoiceNumber { get; set; }
    public DateTime Date { get; set; }
    public string? Notes { get; set; }
    public int UserId { get; set; }
    public User? User { get; set; }
    public DateTime CreatedAt { get; set; }
    public decimal Total { get; set; }
    public List<PurchaseLine> Lines { get; set; } = [];
}

public class PurchaseLine
{
    public int Id { get; set; }
    public int PurchaseId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal LineTotal { get; set; }
}

/// <summary>Session de caisse : de l'ouverture (fonds initial) à la clôture (comptage).</summary>
public class CashSession
{
    public int Id { get; set; }
    public DateTime OpenedAt { get; set; }
    public int OpenedById { get; set; }
    public User? OpenedBy { get; set; }
    public DateTime? ClosedAt { get; set; }
    public int? ClosedById { get; set; }
    public User? ClosedBy { get; set; }
    /// <summary>
    /// The cash placed in the till when the session opens.
    /// </summary>
    public decimal OpeningFloat { get; set; }
    public decimal CashSales { get; set; }
    public decimal CardSales { get; set; }
    public decimal OtherSales { get; set; }
    public decimal Refunds { get; set; }
    public decimal Expenses { get; set; }
    /// <summary>
    /// ExpectedCash is always set, while CountedCash and Difference are nullable. The close dialog
    /// computes its own difference as counted minus expected.
    /// </summary>
    public decimal ExpectedCash { get; set; }
    public decimal? CountedCash { get; set; }
    public decimal? Difference { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// The individual expenses; Expenses above holds a single amount for the session.
    /// </summary>
    public List<CashExpense> ExpensesList { get; set; } = [];

    /// <summary>
    /// Open exactly while ClosedAt is null: once a close time is stored, the session counts as
    /// closed.
    /// </summary>
    public bool IsOpen => ClosedAt is null;
}

public class CashExpense
{
    public int Id { get; set; }
    public int CashSessionId { get; set; }
    public decimal Amount { get; set; }
    public string Reason { get; set; } = "";
    public int UserId { get; set; }
    public DateTime CreatedAt { get; set; }
}
