/*
 * Holds one product row read for import, with its line number. The row's fields are init-only, but
 * Status and Message stay settable so that code after creation can mark the row and say why.
 */
using ClosedXML.Excel;
using CLICK.Domain;
using CLICK.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace CLICK.Application;

public sealed class ImportRow
{
    public int Line { get; init; }
    public string Name { get; init; } = "";
    public string? Barcode { get; init; }
    public string? Reference { get; init; }
    public string? Category { get; init; }
    public string? Brand { get; init; }
    public decimal PurchasePrice { get; init; }
    public decimal SalePrice { get; init; }
    public decimal Quantity { get; init; }
    public decimal MinStock { get; init; }
    public string? Unit { get; init; }
    public ImportRowStatus Status { get; set; }
    public string Message { get; set; } = "";
}
