/*
 * Turns a sale and the shop settings into a ticket record that knows nothing of the printer. From
 * copies a Sale and ShopSettings into the record. Test builds a sample ticket with no lines.
 * ToText lays any such record out as fixed-width plain text. Its width is Columns, which WidthMm
 * selects, and Amount formats every money figure with French grouping and two decimals.
 */
using System.Globalization;
using System.Text;
using CLICK.Domain;

namespace CLICK.Application;

/// <summary>
/// Ticket déjà normalisé pour l'impression : cette couche ignore l'imprimante
/// physique. Les couches infrastructure sauront le rendre en texte brut, PDF,
/// SVG ou en commandes ESC/POS selon le matériel.
/// </summary>
public sealed record Receipt
{
    public required string ShopName { get; init; }
    public string? Address { get; init; }
    public string? Phone { get; init; }
    public string? LogoPath { get; init; }

    public required string Number { get; init; }
    public DateTime Date { get; init; }
    public required string Cashier { get; init; }
    public string? Customer { get; init; }

    /// <summary>
    /// Defaults to an empty array, so ToText's line loop simply prints nothing when Lines is never
    /// set, as in Test.
    /// </summary>
    public IReadOnlyList<ReceiptLine> Lines { get; init; } = Array.Empty<ReceiptLine>();

    public decimal Subtotal { get; init; }
    public decimal Discount { get; init; }
    public decimal Total { get; init; }

    public required string PaymentMethod { get; init; }
    public decimal Received { get; init; }
    public decimal Change { get; init; }

    public string Footer { get; init; } = "";
    public bool Duplicate { get; init; }
    public bool Cancelled { get; init; }
    public bool Demo { get; init; }

    public int WidthMm { get; init; } = 80;
    public string Currency { get; init; } = "DA";

    /// <summary>Nombre de caractères disponibles sur des polices standard.</summary>
    public int Columns => WidthMm == 58 ? 32 : 48;

    /// <summary>
    /// Number, Cashier and PaymentMethod fall back to an empty string because they are required and
    /// non-nullable. The date prefers CompletedAt over CreatedAt, and Demo is never set here, so it
    /// stays false.
    /// </summary>
    public static Receipt From(Sale sale, ShopSettings s, bool duplicate = false) => new()
    {
        ShopName = s.ShopName,
        Address = s.Address,
        Phone = s.Phone,
        LogoPath = s.LogoPath,
        Number = sale.Number ?? "",
        Date = sale.CompletedAt ?? sale.CreatedAt,
        Cashier = sale.User?.DisplayName ?? "",
        Customer = sale.Customer?.Name,
        Lines = sale.Lines.Select(l => new ReceiptLine(l.ProductName, l.Quantity, l.UnitPrice, l.Discount, l.LineTotal)).ToList(),
        Subtotal = sale.Subtotal,
        Discount = sale.DiscountTotal,
        Total = sale.Total,
        PaymentMethod = sale.PaymentMethod?.Name ?? "",
        Received = sale.AmountReceived,
        Change = sale.ChangeGiven,
        Footer = s.ReceiptFooter,
        Duplicate = duplicate,
        Cancelled = sale.Status == SaleStatus.Cancelled,
        WidthMm = s.TicketWidthMm,
        Currency = s.Currency,
    };

    /// <summary>Ticket type servant au test d'imprimante.</summary>
    public static Receipt Test(ShopSettings s) => new()
    {
        ShopName = s.ShopName,
        Address = s.Address,
        Phone = s.Phone,
        LogoPath = s.LogoPath,
        Number = "TEST",
        Date = DateTime.Now,
        Cashier = "Test",
        PaymentMethod = "—",
        Footer = "Impression test réussie",
        WidthMm = s.TicketWidthMm,
        Currency = s.Currency,
    };

    // ------------------------------------------------------------------
    // Décompositions utiles aux couches qui dessinent le ticket.
    // ------------------------------------------------------------------

    public string Amount(decimal v) => v.ToString("N2", CultureInfo.GetCultureInfo("fr-FR"));

    /// <summary>Version texte brut, utile pour un aperçu ou un journal.</summary>
    public string ToText()
    {
        var w = Columns;
        var sb = new StringBuilder();
        // Right-aligns the right text against the full width. When both texts plus one space do
        // not fit, the left text is cut to make room. For example, with w = 32, "TOTAL" (5 chars)
        // and an 11-char amount fit (17 ≤ 32), so the amount is padded to 27 and the line is
        // exactly 32 chars. If the right text alone reaches w, the left text is cut to empty.
        string TwoColumns(string left, string right) =>
            left.Length + right.Length + 1 > w
                ? left[..Math.Max(0, w - right.Length - 1)] + " " + right
                : left + right.PadLeft(w - left.Length);
        void Center(string? t)
        {
            // Blank or null values print no line at all, which is what makes Address, Phone and
            // Footer optional.
            if (string.IsNullOrWhiteSpace(t)) return;
            // Texts of w characters or more are cut to w. Otherwise padding to (w + length) / 2
            // centres the text: with w = 48 and a 10-char text, PadLeft(29) adds 19 spaces.
            sb.AppendLine(t.Length >= w ? t[..w] : t.PadLeft((w + t.Length) / 2));
        }
        string Rule = new('-', w);

        Center(ShopName.ToUpperInvariant());
        Center(Address);
        Center(Phone is null ? null : "Tél : " + Phone);
        if (Duplicate) Center("*** DUPLICATA ***");
        if (Cancelled) Center("*** VENTE ANNULÉE ***");
        if (Demo) Center("*** VERSION DÉMO ***");
        sb.AppendLine(Rule);
        // The number and date share one line only when "Ticket {Number} {date}" fits the width.
        // Otherwise they are printed on two separate lines.
        if ($"Ticket {Number} {Date:dd/MM/yyyy HH:mm}".Length > w)
        {
            sb.AppendLine($"Ticket {Number}");
            sb.AppendLine(Date.ToString("dd/MM/yyyy HH:mm"));
        }
        else
        {
            sb.AppendLine(TwoColumns("Ticket " + Number, Date.ToString("dd/MM/yyyy HH:mm")));
        }
        sb.AppendLine($"Caissier : {Cashier}");
        if (Customer is not null) sb.AppendLine($"Client : {Customer}");
        sb.AppendLine(Rule);

        foreach (var l in Lines)
        {
            sb.AppendLine(l.Name.Length > w ? l.Name[..w] : l.Name);
            // Adds the line discount back onto Total, so the following Remise line shows the
            // deduction from that figure.
            sb.AppendLine(TwoColumns($"  {l.Quantity:0.###} x {Amount(l.UnitPrice)}", Amount(l.Total + l.Discount)));
            if (l.Discount > 0) sb.AppendLine(TwoColumns("  Remise", "-" + Amount(l.Discount)));
        }
        sb.AppendLine(Rule);
        // The subtotal and total discount lines appear only when a discount exists. Otherwise the
        // TOTAL line stands alone.
        if (Discount > 0)
        {
            sb.AppendLine(TwoColumns("Sous-total", Amount(Subtotal)));
            sb.AppendLine(TwoColumns("Remises", "-" + Amount(Discount)));
        }
        sb.AppendLine(TwoColumns("TOTAL", Amount(Total) + " " + Currency));
        sb.AppendLine(TwoColumns("Paiement : " + PaymentMethod, Amount(Received)));
        // Change is printed only when it is positive, so exact payments show no change line.
        if (Change > 0) sb.AppendLine(TwoColumns("Monnaie rendue", Amount(Change)));
        sb.AppendLine(Rule);
        Center(Footer);
        return sb.ToString();
    }
}
