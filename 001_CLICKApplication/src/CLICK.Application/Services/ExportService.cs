/*
 * Builds report exports from one shared shape: a title, key/value summary lines and tabular
 * sections. ToExcel writes the summary to a first sheet and each section to its own sheet, named
 * through SafeSheetName. ToPdf renders the summary as a two-column table, followed by one table
 * per non-empty section, on A4 pages with a header and a page-numbered footer. Both methods write
 * straight to the given file path.
 */
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CLICK.Application;

/// <summary>Generates Excel workbooks (ClosedXML) and PDF documents (QuestPDF).</summary>
public static class ExportService
{
    /// <summary>
    /// Runs once before ExportService is first used, so the QuestPDF license setting is in place
    /// before ToPdf generates anything.
    /// </summary>
    static ExportService()
    {
        QuestPDF.Settings.License = LicenseType.Professional;
    }

    /// <summary>
    /// One table: Headers gives the column titles, and each entry of Rows is one row of cell values
    /// in column order.
    /// </summary>
    public sealed record Section(string Title, IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<object?>> Rows);

    public static void ToExcel(string path, string title, IReadOnlyList<(string Key, string Value)> summary,
        IReadOnlyList<Section> sections)
    {
        using var wb = new XLWorkbook();
        var main = wb.Worksheets.Add("Synthèse");
        main.Cell(1, 1).Value = title;
        main.Cell(1, 1).Style.Font.Bold = true;
        main.Cell(1, 1).Style.Font.FontSize = 16;
        for (var i = 0; i < summary.Count; i++)
        {
            // The summary starts at row 3, leaving row 2 empty beneath the title.
            main.Cell(i + 3, 1).Value = summary[i].Key;
            main.Cell(i + 3, 2).Value = summary[i].Value;
        }
        main.Columns().AdjustToContents();

        foreach (var section in sections)
        {
            var sheet = wb.Worksheets.Add(SafeSheetName(section.Title, wb));
            for (var c = 0; c < section.Headers.Count; c++)
            {
                sheet.Cell(1, c + 1).Value = section.Headers[c];
                sheet.Cell(1, c + 1).Style.Font.Bold = true;
                sheet.Cell(1, c + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#E8F0FF");
            }
            for (var r = 0; r < section.Rows.Count; r++)
                for (var c = 0; c < section.Rows[r].Count; c++)
                {
                    // Data rows start at row 2, below the bold, shaded header row.
                    var cell = sheet.Cell(r + 2, c + 1);
                    switch (section.Rows[r][c])
                    {
                        // Null becomes an empty cell, and decimal, int and DateTime keep their
                        // type in the cell. Anything else, including long or double, is stored as
                        // its ToString text.
                        case null: cell.Value = Blank.Value; break;
                        case decimal d: cell.Value = d; break;
                        case int i: cell.Value = i; break;
                        case DateTime dt: cell.Value = dt; break;
                        default: cell.Value = section.Rows[r][c]!.ToString(); break;
                    }
                }
            sheet.Columns().AdjustToContents();
        }
        wb.SaveAs(path);
    }

    public static void ToPdf(string path, string shopName, string title,
        IReadOnlyList<(string Key, string Value)> summary, IReadOnlyList<Section> sections)
    {
        Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(32);
                page.DefaultTextStyle(t => t.FontSize(10).FontFamily("Segoe UI"));

                page.Header().Column(col =>
                {
                    col.Item().Text(shopName).Bold().FontSize(18).FontColor("#1E6BFF");
                    col.Item().Text(title).SemiBold().FontSize(13);
                    col.Item().Text($"Édité le {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(8).FontColor(Colors.Grey.Darken1);
                });

                page.Content().PaddingTop(12).Column(col =>
                {
                    col.Spacing(10);
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(c => { c.RelativeColumn(2); c.RelativeColumn(1); });
                        foreach (var (key, value) in summary)
                        {
                            t.Cell().BorderBottom(.5f).BorderColor(Colors.Grey.Lighten2).Padding(4).Text(key);
                            t.Cell().BorderBottom(.5f).BorderColor(Colors.Grey.Lighten2).Padding(4)
                                .AlignRight().Text(value).SemiBold();
                        }
                    });

                    // Sections without rows are left out of the PDF, while ToExcel still creates a
                    // sheet holding only their headers.
                    foreach (var section in sections.Where(s => s.Rows.Count > 0))
                    {
                        col.Item().PaddingTop(8).Text(section.Title).Bold().FontSize(12);
                        col.Item().Table(t =>
                        {
                            t.ColumnsDefinition(c =>
                            {
                                // The first column is weighted 3 and each other column 1: with
                                // four headers the widths are 3:1:1:1, giving the first column
                                // half the table.
                                c.RelativeColumn(3);
                                for (var i = 1; i < section.Headers.Count; i++) c.RelativeColumn();
                            });
                            t.Header(h =>
                            {
                                foreach (var head in section.Headers)
                                    h.Cell().Background("#E8F0FF").Padding(4).Text(head).SemiBold();
                            });
                            foreach (var row in section.Rows)
                                for (var c = 0; c < row.Count; c++)
                                {
                                    var cell = t.Cell().BorderBottom(.5f).BorderColor(Colors.Grey.Lighten3).Padding(4);
                                    // Decimals are shown with two decimals and group separators in
                                    // the current culture, dates in day/month/year hour:minute
                                    // form, and null as an empty string.
                                    var text = row[c] switch
                                    {
                                        decimal d => d.ToString("N2"),
                                        DateTime dt => dt.ToString("dd/MM/yyyy HH:mm"),
                                        var o => o?.ToString() ?? ""
                                    };
                                    // Every column after the first is right-aligned; the first
                                    // stays left-aligned.
                                    if (c > 0) cell.AlignRight().Text(text); else cell.Text(text);
                                }
                        });
                    }
                });

                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span("CLICK — Caisse & Gestion de Stock · page ");
                    x.CurrentPageNumber();
                });
            });
        }).GeneratePdf(path);
    }

    /// <summary>
    /// Produces a unique sheet name. It removes the characters [ ] : * ? / \ that Excel rejects,
    /// then cuts the name to 28 characters to leave room for a suffix under Excel's 31-character
    /// limit. It then appends " 2", " 3"… until no sheet has that name, so a section titled
    /// "Synthèse" becomes "Synthèse 2" because the summary sheet already uses that name.
    /// </summary>
    private static string SafeSheetName(string title, XLWorkbook wb)
    {
        var name = new string(title.Where(ch => !"[]:*?/\\".Contains(ch)).ToArray());
        if (name.Length > 28) name = name[..28];
        var candidate = name;
        var i = 2;
        while (wb.Worksheets.Contains(candidate)) { candidate = $"{name} {i}"; i++; }
        return candidate;
    }
}
