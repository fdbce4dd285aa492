/*
 * Models one editable line of a purchase. The quantity, cost and pack texts are parsed on each
 * read into nullable numbers, and the line total and the conversion to stock units are derived
 * from them. Every text edit re-announces the derived values and calls the owner's callback.
 */
using CLICK.Application;
using CLICK.Desktop.Services;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CLICK.Desktop.ViewModels;

public sealed partial class PurchaseLineItem(Product product, decimal pack, Action changed) : ObservableObject
{
    private readonly Action _changed = changed;
    public Product Product { get; } = product;
    [ObservableProperty] private string _quantityText = "1";
    /// <summary>
    /// Starts as the unit purchase price times the pack: a price of 25 with a pack of 12 shows
    /// "300".
    /// </summary>
    [ObservableProperty] private string _costText = (product.PurchasePrice * pack).ToString("0.##");
    [ObservableProperty] private string _packText = pack.ToString("0.###");

    /// <summary>
    /// Text that does not parse or is out of range gives null: quantity must be above 0, cost at
    /// least 0, and pack at least 1.
    /// </summary>
    public decimal? Quantity => ImportService.TryParseDecimal(QuantityText, out var value) && value > 0 ? value : null;
    public decimal? Cost => ImportService.TryParseDecimal(CostText, out var value) && value >= 0 ? value : null;
    public decimal? Pack => ImportService.TryParseDecimal(PackText, out var value) && value >= 1 ? value : null;
    /// <summary>
    /// A null quantity or cost counts as 0, so a half-typed line still totals; for example, 3 ×
    /// 12.5 gives 37.5.
    /// </summary>
    public decimal Total => Money.Round((Quantity ?? 0) * (Cost ?? 0));
    public decimal? StockQuantity => Quantity is { } qty && Pack is { } pack ? qty * pack : null;
    /// <summary>
    /// Cost per stock unit: 300 for a pack of 12 gives 25, rounded to 4 decimals.
    /// </summary>
    public decimal? StockUnitCost => Cost is { } cost && Pack is { } pack ? Math.Round(cost / pack, 4) : null;
    public string Conversion => Pack is > 1 && StockQuantity is { } units && StockUnitCost is { } unit
        ? $"= {units:0.###} {Product.Unit?.Name?.ToLowerInvariant() ?? "unité"}(s) à {Money.Format(unit, "DA")} l'unité"
        : "";
    /// <summary>
    /// An invalid quantity counts as 0, so the increment restarts from 1.
    /// </summary>
    public void Increment() => QuantityText = ((Quantity ?? 0) + 1).ToString("0.###");
    partial void OnQuantityTextChanged(string value) => Refresh();
    partial void OnCostTextChanged(string value) => Refresh();
    partial void OnPackTextChanged(string value) => Refresh();

    private void Refresh()
    {
        // Total and Conversion are computed properties, so their change has to be raised by hand.
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(Conversion));
        _changed();
    }
}
