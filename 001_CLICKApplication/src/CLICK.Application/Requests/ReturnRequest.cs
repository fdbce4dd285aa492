/*
 * Immutable records describing a return: per-line quantities and restock flags against an existing
 * sale.
 */
using CLICK.Domain;

namespace CLICK.Application;

public sealed record ReturnRequestLine(int SaleLineId, decimal Quantity, bool Restock);

/// <summary>
/// RefundKind defaults to Cash when callers omit it.
/// </summary>
public sealed record ReturnRequest(
    int SaleId,
    IReadOnlyList<ReturnRequestLine> Lines,
    ReturnType Type,
    string Reason,
    PaymentKind RefundKind = PaymentKind.Cash);
