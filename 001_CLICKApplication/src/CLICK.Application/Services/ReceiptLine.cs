/*
 * Carries one named line's quantity, unit price, discount and total as an immutable record
 * compared by value.
 */
using CLICK.Domain;

namespace CLICK.Application;

public sealed record ReceiptLine(string Name, decimal Quantity, decimal UnitPrice, decimal Discount, decimal Total);
