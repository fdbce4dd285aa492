/*
 * Prints receipts and summary reports as monospace text through WPF printing. Each public method
 * turns its input into a block of text and a paper width in millimetres and passes them to
 * PrintAsync. PrintAsync targets the printer named in settings, or the dialog's default queue when
 * none is set. It reports failure as a toast and a false result instead of throwing.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CLICK.Application;

namespace CLICK.Desktop.Services;

/// <summary>Impression des tickets et rapports en texte à chasse fixe, sur l'imprimante choisie dans les paramètres.</summary>
public sealed class ReceiptPrinter(SettingsService settings, LicenseService license, Toasts toasts)
{
    /// <summary>Imprimantes installées sur ce poste.</summary>
    public static List<string> AvailablePrinters()
    {
        using var server = new LocalPrintServer();
        return server.GetPrintQueues().Select(q => q.FullName).ToList();
    }

    /// <summary>
    /// The record is copied with Demo taken from the licence's trial flag, so the caller's receipt
    /// is left unchanged.
    /// </summary>
    public Task<bool> PrintReceiptAsync(Receipt receipt) =>
        PrintAsync($"Ticket {receipt.Number}", (receipt with { Demo = license.IsTrial }).ToText(), receipt.WidthMm);

    public async Task<bool> PrintSummaryAsync(string title, IEnumerable<(string Label, string Value)> rows)
    {
        var width = (await settings.GetAsync()).TicketWidthMm;
        // Only a width of exactly 58 mm gives 32 characters per line; every other width is laid
        // out on 48.
        var columns = width == 58 ? 32 : 48;
        // The value is left-padded so that label plus value fill the line. With 48 columns, the
        // label "Total" (5 characters) pads the value to 43. Math.Max keeps the pad width at least
        // 1, because PadLeft throws on a negative width when the label is longer than the line.
        var lines = rows.Select(r => r.Label + r.Value.PadLeft(Math.Max(1, columns - r.Label.Length)));
        // Centres the title: a 10-character title on 48 columns is padded to (48+10)/2 = 29, which
        // puts 19 spaces before it.
        var text = title.PadLeft((columns + title.Length) / 2) + "\n" + new string('-', columns) + "\n" + string.Join("\n", lines);
        return await PrintAsync(title, text, width);
    }

    private async Task<bool> PrintAsync(string title, string text, int widthMm)
    {
        var printerName = (await settings.GetAsync()).PrinterName;
        try
        {
            var dialog = new PrintDialog();
            // With no printer name set, no server or queue is created and the dialog keeps its
            // default queue. Both objects are disposed only after printing, at the end of the try
            // block.
            using var server = printerName is null ? null : new LocalPrintServer();
            using var queue = server is null ? null : new PrintQueue(server, printerName!);
            if (queue is not null) dialog.PrintQueue = queue;
            // Converts millimetres to WPF device-independent units (96 per inch, 25.4 mm per
            // inch): 80 mm gives about 302.4 and 58 mm about 219.2.
            var pageWidth = widthMm / 25.4 * 96;
            // ColumnWidth is set equal to the page width so the FlowDocument keeps the text in a
            // single column.
            var document = new FlowDocument(new Paragraph(new Run(text)))
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = widthMm == 58 ? 8 : 9,
                PageWidth = pageWidth,
                ColumnWidth = pageWidth,
                PagePadding = new Thickness(4),
            };
            // Calling PrintDocument without ShowDialog prints straight to the chosen queue without
            // showing any dialog.
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, title);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception lands here, including one from building a PrintQueue for a printer
            // name that does not exist.
            toasts.Error("Impression impossible : " + ex.Message);
            return false;
        }
    }
}
