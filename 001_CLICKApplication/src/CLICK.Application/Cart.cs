/*
 * Keeps the checkout basket as an observable list of lines and turns it into a sale request. Each
 * line raises change events for its quantity and discount, and Cart re-raises its totals whenever
 * a line changes. Add merges a product into its existing line and moves that line to the top, so
 * ToRequest reverses the list to send lines oldest first. Clear empties the basket and starts a
 * new sale identifier. ScanDebouncer separately drops a barcode read that repeats the previous
 * code within a time window.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CLICK.Domain;

namespace CLICK.Application;

/// <summary>Article de la vente en cours côté client (affichage temps réel).</summary>
public sealed class CartLine : INotifyPropertyChanged
{
    private decimal _quantity, _discount;

    public required int ProductId { get; init; }
    public required string Name { get; init; }
    public string? Barcode { get; init; }
    public required decimal UnitPrice { get; init; }
    public string UnitSymbol { get; init; } = "";
    public bool AllowsDecimal { get; init; }

    public decimal Quantity
    {
        get => _quantity;
        // Gross and LineTotal derive from the quantity, so their events are raised here too;
        // without them a bound view would show stale amounts.
        set { _quantity = value; Changed(nameof(Quantity)); Changed(nameof(Gross)); Changed(nameof(LineTotal)); }
    }

    public decimal Discount
    {
        get => _discount;
        set { _discount = value; Changed(nameof(Discount)); Changed(nameof(LineTotal)); }
    }

    public decimal Gross => Money.Round(Quantity * UnitPrice);
    /// <summary>
    /// Discount is not rounded here; SetDiscount rounds it before storing.
    /// </summary>
    public decimal LineTotal => Gross - Discount;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>Panier de la caisse. La dernière ligne ajoutée monte en tête.</summary>
public sealed class Cart : INotifyPropertyChanged
{
    public Guid SaleGuid { get; private set; } = Guid.NewGuid();
    public ObservableCollection<CartLine> Lines { get; } = [];
    public int? HeldSaleId { get; set; }
    private int? _customerId;
    public int? CustomerId
    {
        get => _customerId;
        set { _customerId = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomerId))); }
    }

    public Cart()
    {
        Lines.CollectionChanged += (_, e) =>
        {
            // NewItems is null for removals and Clear's reset, so the empty fallback avoids a null
            // loop, while totals are still re-raised for every collection change.
            foreach (CartLine line in e.NewItems ?? Array.Empty<CartLine>())
                line.PropertyChanged += (_, _) => RaiseTotals();
            RaiseTotals();
        };
    }

    public decimal Subtotal => Lines.Sum(l => l.Gross);
    public decimal DiscountTotal => Lines.Sum(l => l.Discount);
    public decimal Total => Subtotal - DiscountTotal;
    public decimal ItemCount => Lines.Sum(l => l.Quantity);
    public bool IsEmpty => Lines.Count == 0;

    /// <summary>Ajoute un produit ; s'il est déjà présent, augmente sa quantité.</summary>
    public CartLine Add(Product product, decimal quantity = 1, string? barcode = null)
    {
        // Add rejects zero or negative quantities, whereas SetQuantity treats them as a removal.
        if (quantity <= 0) throw new BusinessException("Quantité invalide.");
        // Matching uses the product id only, so scanning the same product under another barcode
        // increases the first line and keeps its original barcode.
        var existing = Lines.FirstOrDefault(l => l.ProductId == product.Id);
        if (existing is not null)
        {
            existing.Quantity += quantity;
            var index = Lines.IndexOf(existing);
            // Index 0 means the line is already on top; otherwise it moves there to stay the most
            // recently touched.
            if (index > 0) Lines.Move(index, 0);
            return existing;
        }
        var line = new CartLine
        {
            ProductId = product.Id, Name = product.Name, Barcode = barcode, UnitPrice = product.SalePrice,
            Quantity = quantity, UnitSymbol = product.Unit?.Symbol ?? "", AllowsDecimal = product.Unit?.AllowsDecimal ?? false
        };
        Lines.Insert(0, line);
        return line;
    }

    public void SetQuantity(CartLine line, decimal quantity)
    {
        if (quantity <= 0) { Remove(line); return; }
        // For example, 2.5 differs from Math.Floor(2.5) = 2 and is rejected for whole units, while
        // 3.0 passes.
        if (!line.AllowsDecimal && quantity != Math.Floor(quantity))
            throw new BusinessException("Cette unité n'accepte que des quantités entières.");
        line.Quantity = quantity;
        // A lower quantity can shrink Gross below the current discount. For example, a discount of
        // 5 on a gross of 8 becomes 4 when the gross drops to 4, so LineTotal never goes negative.
        if (line.Discount > line.Gross) line.Discount = line.Gross;
    }

    public void SetDiscount(CartLine line, decimal amount)
    {
        if (amount < 0) throw new BusinessException("La remise ne peut pas être négative.");
        // The check uses the unrounded amount, and rounding happens only when the discount is
        // stored.
        if (amount > line.Gross) throw new BusinessException("La remise dépasse le montant de la ligne.");
        line.Discount = Money.Round(amount);
    }

    public void Remove(CartLine line) => Lines.Remove(line);

    public void Clear()
    {
        Lines.Clear();
        // A fresh identifier means the next ToRequest describes a new sale.
        SaleGuid = Guid.NewGuid();
        HeldSaleId = null;
        CustomerId = null;
        RaiseTotals();
    }

    /// <summary>Les lignes sont enregistrées de l'ancienne à la plus récente.</summary>
    public SaleRequest ToRequest(int paymentMethodId, decimal amountReceived) => new(
        SaleGuid, Lines.Reverse().Select(l => new SaleRequestLine(l.ProductId, l.Quantity, l.Discount, l.Barcode)).ToList(),
        paymentMethodId, amountReceived, CustomerId, HeldSaleId);

    public event PropertyChangedEventHandler? PropertyChanged;
    private void RaiseTotals()
    {
        foreach (var name in new[] { nameof(Subtotal), nameof(DiscountTotal), nameof(Total), nameof(ItemCount), nameof(IsEmpty) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>Ignore un scannage identique rapporté plusieurs fois en peu de temps.</summary>
public sealed class ScanDebouncer(int windowMs)
{
    private string? _last;
    private long _lastTicks;

    public int WindowMs { get; set; } = windowMs;

    public bool Accept(string code, long nowTicks)
    {
        // Ticks are 100 ns. With a 300 ms window, the same code 2,000,000 ticks (200 ms) later is
        // a duplicate, but 4,000,000 ticks (400 ms) later it is accepted.
        var duplicate = code == _last && TimeSpan.FromTicks(nowTicks - _lastTicks).TotalMilliseconds < WindowMs;
        // The code and time are stored even for a rejected read, so steady repeats within the
        // window keep failing, each measured from the previous read.
        _last = code;
        _lastTicks = nowTicks;
        return !duplicate;
    }
}
