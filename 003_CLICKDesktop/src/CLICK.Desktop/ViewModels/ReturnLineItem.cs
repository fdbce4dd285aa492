/*
 * Wraps one sale line for a return form. The quantity typed as text is parsed, checked against
 * what is still returnable, and turned into a refund amount proportional to the line total.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CLICK.Application;
using CLICK.Domain;

namespace CLICK.Desktop.ViewModels;

/// <summary>Une ligne de vente pouvant faire l'objet d'un retour.</summary>
public sealed partial class ReturnLineItem : ObservableObject
{
    public ReturnLineItem(SaleLine line)
    {
        Line = line;
        // Starting at "0" keeps the item valid, with a zero refund, until a quantity is entered.
        QuantityText = "0";
        Restock = true;
    }

    public SaleLine Line { get; }
    public decimal Remaining => Line.Quantity - Line.ReturnedQuantity;
    public bool CanReturn => Remaining > 0;
    /// <summary>
    /// Editing the text re-raises change notice for the three properties derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Quantity), nameof(Amount), nameof(IsInvalid))]
    private string? _quantityText;

    public decimal? Quantity =>
        ImportService.TryParseDecimal(QuantityText, out var value) ? value : null;

    [ObservableProperty] private bool restock;

    /// <summary>
    /// Unparseable text counts as invalid, just like a negative quantity or one above Remaining.
    /// </summary>
    public bool IsInvalid => Quantity is not { } q || q < 0 || q > Remaining;

    public decimal Amount
    {
        get
        {
            // Example: with LineTotal 100 and Quantity 3, after one unit was returned, returning
            // the last two refunds 100 - Round(100/3). The two refunds then sum to exactly 100.
            if (IsInvalid || Quantity is not { } quantity || quantity == 0 || Line.Quantity == 0) return 0m;
            // Le retour du reste de la ligne est remboursé sur le solde restant pour éviter un centime d'écart.
            return quantity == Remaining
                ? Line.LineTotal - Money.Round(Line.LineTotal * Line.ReturnedQuantity / Line.Quantity)
                : Money.Round(Line.LineTotal * quantity / Line.Quantity);
        }
    }

    public void ReturnAll() => QuantityText = Remaining.ToString("0.###");
}
