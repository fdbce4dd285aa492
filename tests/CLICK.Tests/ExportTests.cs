/*
 * Checks the static export helpers. ToExcel writes a summary sheet plus one sheet per section with
 * typed cells, and ToPdf spreads long sections over pages. Each row from Section holds a text, an
 * integer, a decimal, a date and a null cell, so the tests can check that each value type comes
 * through.
 */
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using CLICK.Application;

namespace CLICK.Tests;

public class ExportTests
{
    private static readonly string[] Headers = ["Produit", "Qté", "Total", "Date", "Note"];

    /// <summary>
    /// Row i holds quantity i and total 12.5 × i; for row 2 that gives 25.
    /// </summary>
    private static ExportService.Section Section(string title, int rows) => new(title, Headers,
        Enumerable.Range(1, rows).Select(i => (IReadOnlyList<object?>)[$"Produit {i}", i, 12.5m * i, new DateTime(2026, 12, 10), null]).ToList());

    [Fact]
    public void Excel_export_writes_the_summary_and_typed_section_cells()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        try
        {
            // Both sections are titled 'Ventes', so the second sheet is named 'Ventes 2', as
            // checked at the end.
            ExportService.ToExcel(path, "Rapport", [("CA", "190,00 DA")], [Section("Ventes", 2), Section("Ventes", 1)]);

            using var wb = new XLWorkbook(path);
            var main = wb.Worksheet("Synthèse");
            // The summary sheet has the title in A1 and its label/value pairs from row 3.
            Assert.Equal(("Rapport", "CA", "190,00 DA"),
                (main.Cell(1, 1).GetString(), main.Cell(3, 1).GetString(), main.Cell(3, 2).GetString()));
            var ws = wb.Worksheet("Ventes");
            Assert.Equal(Headers, ws.Row(1).Cells(1, 5).Select(c => c.GetString()));
            // Row 3 is the second data row, below the header row.
            Assert.Equal(("Produit 2", 2.0, 25.0, new DateTime(2026, 12, 10)),
                (ws.Cell(3, 1).GetText(), ws.Cell(3, 2).GetDouble(), ws.Cell(3, 3).GetDouble(), ws.Cell(3, 4).GetDateTime()));
            // The null value is written as a blank cell.
            Assert.True(ws.Cell(3, 5).Value.IsBlank);
            Assert.True(wb.Worksheets.Contains("Ventes 2"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Pdf_export_spreads_a_long_section_over_several_pages()
    {
        int Pages(int rows)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            try
            {
                ExportService.ToPdf(path, "Ma boutique", "Ventes", [("Total", "10 DA")], [Section("Ventes", rows)]);
                // Latin1 maps each byte to one char, so the PDF bytes can be searched as text.
                var text = Encoding.Latin1.GetString(File.ReadAllBytes(path));
                Assert.StartsWith("%PDF", text);
                // Counts page objects; [^s] leaves out the /Pages tree node.
                return Regex.Matches(text, @"/Type\s*/Page[^s]").Count;
            }
            finally { File.Delete(path); }
        }

        Assert.Equal(1, Pages(3));
        // Three rows fit on one page, while 150 rows need more than two.
        Assert.True(Pages(150) > 2);
    }
}
