/*
 * Immutable records describing a sale: product lines with quantity and discount, plus payment
 * details.
 */
using CLICK.Domain;

namespace CLICK.Application;

public sealed record SaleRequestLine(int ProductId, decimal Quantity, decimal Discount, string? Barcode = null);

/// <summary>
/// Customer and held-sale ids default to null when omitted.
/// </summary>
public sealed record SaleRequest(
    Guid SaleGuid,
    IReadOnlyList<SaleRequestLine> Lines,
    int PaymentMethodId,
    decimal AmountReceived,
    int? CustomerId = null,
    int? HeldSaleId = null);
