/*
 * Checks product import from CSV and XLSX files. PreviewAsync reads each row and marks it Ok,
 * Error or Duplicate, and CommitAsync saves the Ok rows and returns how many it imported.
 * TryParseDecimal is also tested on its own with local number formats. Header gives the
 * semicolon-separated columns in the order the rows follow.
 */
using ClosedXML.Excel;
using CLICK.Application;
using CLICK.Domain;
using Microsoft.EntityFrameworkCore;

namespace CLICK.Tests;

public class ImportTests
{
    private const string Header = "Nom;Code-barres;Référence;Catégorie;Marque;Prix achat;Prix vente;Quantité;Stock min;Unité";

    [Fact]
    public async Task Csv_preview_flags_rows_and_commit_imports_only_the_ok_ones()
    {
        using var d = await TestData.OwnerAsync();
        await d.ProductAsync("Existant", 1, 2, barcode: "111");
        var file = Path.Combine(d.Paths.Root, "produits.csv");
        // Cahier has a non-numeric purchase price, so it is an Error. Autre reuses barcode 111 of
        // the existing product, and 'stylo' repeats the name Stylo in another case, so both are
        // Duplicate.
        File.WriteAllLines(file, [Header,
            "Stylo;222;R1;Papeterie;Bic;20;35;12;2;kg",
            "Cahier;333;;;;abc;50;1;0;",
            "Autre;111;;;;1;2;0;0;",
            "stylo;444;;;;1;2;0;0;"]);
        var import = d.Get<ImportService>();

        var rows = await import.PreviewAsync(file);
        Assert.Equal([ImportRowStatus.Ok, ImportRowStatus.Error, ImportRowStatus.Duplicate, ImportRowStatus.Duplicate],
            rows.Select(r => r.Status));
        // Only Stylo is saved, which brings the product count to 2 with the existing product.
        Assert.Equal(1, await import.CommitAsync(rows));

        await using var db = d.Db();
        var p = await db.Products.Include(x => x.Category).Include(x => x.Unit).Include(x => x.Barcodes).SingleAsync(x => x.Name == "Stylo");
        // Category, unit symbol, barcode, prices and minimum stock come from the columns, and the
        // quantity is recorded as an OpeningStock movement.
        Assert.Equal(("Papeterie", "kg", "222", 20m, 35m, 12m, 2m),
            (p.Category!.Name, p.Unit!.Symbol, p.Barcodes.Single().Code, p.PurchasePrice, p.SalePrice, p.Quantity, p.MinStock));
        var move = await db.StockMovements.SingleAsync(m => m.ProductId == p.Id);
        Assert.Equal((StockMovementType.OpeningStock, 12m), (move.Type, move.Quantity));
        Assert.Equal(2, await db.Products.CountAsync());
    }

    [Fact]
    public async Task Xlsx_file_is_previewed_and_imported()
    {
        using var d = await TestData.OwnerAsync();
        var file = Path.Combine(d.Paths.Root, "produits.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.Worksheets.Add("Feuil1");
            var head = Header.Split(';');
            // The header cells match the CSV columns. The single data row has a purchase price
            // written as text, while the sale price and quantity are numeric cells.
            for (var c = 0; c < head.Length; c++) ws.Cell(1, c + 1).Value = head[c];
            ws.Cell(2, 1).Value = "Riz";
            ws.Cell(2, 6).Value = "1\u202F250,00"; // « 1 250,00 » tel que le donne la culture française
            ws.Cell(2, 7).Value = 120.5;
            ws.Cell(2, 8).Value = 4;
            wb.SaveAs(file);
        }
        var import = d.Get<ImportService>();

        var row = Assert.Single(await import.PreviewAsync(file));
        // Both the text price and the numeric cell come out as decimals, 1250 and 120.5.
        Assert.Equal((ImportRowStatus.Ok, 1250m, 120.5m, 4m), (row.Status, row.PurchasePrice, row.SalePrice, row.Quantity));
        Assert.Equal(1, await import.CommitAsync([row]));
        await using var db = d.Db();
        Assert.Equal(4m, (await db.Products.SingleAsync(p => p.Name == "Riz")).Quantity);
    }

    [Fact]
    public void Decimal_parsing_accepts_local_formats()
    {
        // Spaces, either separator as the decimal mark, and a trailing currency word are accepted,
        // so '1.234,50' and '1,234.50' both give 1234.50.
        foreach (var (text, expected) in new[] { ("1 234,50 DA", 1234.50m), ("1,234.50", 1234.50m), ("1.234,50", 1234.50m), ("12.5 DZD", 12.5m) })
            Assert.Equal((true, expected), (ImportService.TryParseDecimal(text, out var v), v));
        // Non-numeric text fails to parse.
        Assert.False(ImportService.TryParseDecimal("abc", out _));
    }
}
