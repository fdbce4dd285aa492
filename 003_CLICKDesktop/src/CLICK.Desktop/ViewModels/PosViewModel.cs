/*
 * Runs the point-of-sale screen. When navigated to, it loads settings, a barcode-to-product cache,
 * cash and held-ticket status and the customer list. After that it turns barcode scans, keyboard
 * searches and grid commands into changes on the Cart. Scans first pass a duplicate filter, then a
 * one-slot semaphore serializes them, so each lookup, possibly remote, finishes before the next
 * scan is handled. Checkout needs an open cash session, shows a payment dialog, completes the sale
 * through SaleService, clears the cart, refreshes the counters and may print a receipt. Most
 * actions end by raising FocusScanRequested so the view can return input to the scan field.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CLICK.Application;
using CLICK.Desktop.Services;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace CLICK.Desktop.ViewModels;

/// <summary>L'écran principal : vente au comptoir au lecteur de codes-barres.</summary>
/// <remarks>
/// Le scan est volontairement non bloquant pour l'interface. Les ajouts successifs sont
/// sérialisés par un verrou pour ne jamais perdre un scan pendant qu'une recherche réseau est en cours.
/// </remarks>
[RequiresPermission(Permission.Sell)]
public sealed partial class PosViewModel : ViewModelBase, INavigable
{
    private readonly CatalogService _catalog;
    private readonly SaleService _sales;
    private readonly CashService _cash;
    private readonly SettingsService _settings;
    private readonly UserSession _session;
    private readonly ReceiptPrinter _printer;

    /// <summary>Le panier en cours, lié directement à la grille.</summary>
    public Cart Cart { get; } = new();

    /// <summary>Résultats de la recherche par libellé (saisie clavier).</summary>
    public ObservableCollection<Product> SearchResults { get; } = new();

    /// <summary>Clients enregistrés, pour rattacher une vente (fidélité, crédit).</summary>
    public ObservableCollection<Customer> Customers { get; } = new();

    [ObservableProperty] private CartLine? _selectedLine;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _nextNumber = "";
    /// <summary>
    /// Status line under the scan field, shared by scans, unknown codes and completed sales;
    /// LastScanError tells the view whether it reports a failure.
    /// </summary>
    [ObservableProperty] private string? _lastScanMessage;
    [ObservableProperty] private bool _lastScanError;
    [ObservableProperty] private bool _cashOpen;
    [ObservableProperty] private int _heldCount;
    [ObservableProperty] private string _currency = "DA";

    // Cache du catalogue codes-barres -> produit (+ conditionnement) pour scanner sans aller-retour réseau.
    private readonly Dictionary<string, (Product Product, decimal Pack)> _byBarcode = new(StringComparer.Ordinal);
    /// <summary>
    /// The 120 ms window applies only until OnNavigatedToAsync replaces it with the ScanDuplicateMs
    /// setting.
    /// </summary>
    private readonly ScanDebouncer _debouncer = new(120);
    /// <summary>
    /// Initial and maximum count of 1, so only one scan at a time runs past WaitAsync in ScanAsync.
    /// </summary>
    private readonly SemaphoreSlim _scanLock = new(1, 1);

    public PosViewModel(CatalogService catalog, SaleService sales, CashService cash, SettingsService settings,
        UserSession session, ReceiptPrinter printer)
    {
        _catalog = catalog;
        _sales = sales;
        _cash = cash;
        _settings = settings;
        _session = session;
        _printer = printer;
        // Re-evaluates the checkout button whenever the cart changes, so it enables on the first
        // item and disables once the cart is cleared.
        Cart.PropertyChanged += (_, _) => CheckoutCommand.NotifyCanExecuteChanged();
        // HasSearchResults is computed, so it needs an explicit notification each time the result
        // list changes.
        SearchResults.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasSearchResults));
    }

    /// <summary>Vrai quand la recherche renvoie des produits ; pilote l'affichage du panneau de résultats.</summary>
    public bool HasSearchResults => SearchResults.Count > 0;

    /// <summary>
    /// These computed properties read the session and raise no notifications of their own;
    /// OnNavigatedToAsync re-raises them for the current user.
    /// </summary>
    public string CashierName => _session.Current?.DisplayName ?? "";
    public event Action? FocusScanRequested;
    public bool HasOpenTicket => !Cart.IsEmpty;
    public bool CanDiscount => _session.Has(Permission.Discount);
    public bool CanManageCash => _session.Has(Permission.ManageCash);

    // ------------------------------------------------------------------
    // Navigation
    // ------------------------------------------------------------------

    /// <summary>Chargement des données de l'écran à l'ouverture (et à chaque retour sur la caisse).</summary>
    public async Task OnNavigatedToAsync(object? parameter)
    {
        var s = await _settings.GetAsync();
        ShopName = s.ShopName;
        Currency = s.Currency;
        _debouncer.WindowMs = s.ScanDuplicateMs;
        OnPropertyChanged(nameof(CashierName));
        OnPropertyChanged(nameof(CanDiscount));
        OnPropertyChanged(nameof(CanManageCash));

        await ReloadCacheAsync();
        // Must run before the cash-open check below, because that check reads the CashOpen value
        // this call sets from the cash service.
        await RefreshStatusAsync();
        Customers.Clear();
        foreach (var c in await _catalog.ListCustomersAsync())
            Customers.Add(c);

        // Caisse non ouverte : on propose l'ouverture immédiate.
        if (!CashOpen && CanManageCash)
            await OpenCashAsync();

        FocusScanRequested?.Invoke();
    }

    /// <summary>
    /// Rebuilds the whole cache from the full catalog (take int.MaxValue). Without ProductsView
    /// permission the cache stays empty, and every scan then goes through ScanLookupAsync. If two
    /// products share a code, the one enumerated last wins.
    /// </summary>
    private async Task ReloadCacheAsync()
    {
        _byBarcode.Clear();
        if (!_session.Has(Permission.ProductsView)) return;
        foreach (var p in await _catalog.SearchProductsAsync(null, take: int.MaxValue))
            foreach (var b in p.Barcodes)
                _byBarcode[b.Code] = (p, b.PackQuantity);
    }

    private async Task RefreshStatusAsync()
    {
        // The register counts as open whenever the cash service reports a current session.
        CashOpen = await _cash.CurrentAsync() is not null;
        HeldCount = (await _sales.HeldAsync()).Count;
        NextNumber = await _sales.PeekNextNumberAsync();
    }

    // ------------------------------------------------------------------
    // Scan / recherche
    // ------------------------------------------------------------------

    /// <summary>Point d'entrée unique d'un code-barres lu par la douchette.</summary>
    /// <remarks>Accepte le format « quantité*code » : un lecteur peut être configuré pour préfixer la quantité.</remarks>
    public async Task ScanAsync(string raw)
    {
        var code = raw.Trim();
        // Blank input and codes the debouncer rejects return before the lock is taken, so a
        // repeated read never queues behind a slow lookup.
        if (code.Length == 0 || !_debouncer.Accept(code, Stopwatch.GetElapsedTime(0).Ticks)) return;

        // Released in the finally block, which also covers the early return for an unknown code.
        await _scanLock.WaitAsync();
        try
        {
            var qty = 1m;
            var star = code.IndexOf('*');
            // For example, "3*123456" gives qty 3 and code "123456". A leading star (index 0), an
            // unparsable prefix or a value of 0 or less keeps qty 1 and leaves the whole string,
            // star included, as the code.
            if (star > 0 && ImportService.TryParseDecimal(code[..star], out var parsed) && parsed > 0)
            {
                qty = parsed;
                code = code[(star + 1)..].Trim();
            }

            (Product Product, decimal Pack) hit;
            // A cache hit avoids any service call; only a miss goes to ScanLookupAsync.
            if (_byBarcode.TryGetValue(code, out var cached)) hit = cached;
            else
            {
                var found = await _catalog.ScanLookupAsync(code);
                if (found is null)
                {
                    await UnknownCodeAsync(code, qty);
                    return;
                }
                hit = found.Value;
                // Met l'élément scanné (nom, conditionnement) en cache pour les prochains passages.
                var product = await _catalog.GetProductAsync(hit.Product.Id);
                if (product is not null)
                    foreach (var b in product.Barcodes)
                        _byBarcode[b.Code] = (hit.Product, b.PackQuantity);
            }

            // The scanned quantity is multiplied by the pack size: "2*" on a barcode for a pack of
            // 6 adds 12 units, and the barcode and pack are kept for the line and the message.
            AddToCart(hit.Product, qty * hit.Pack, code, hit.Pack);
        }
        finally { _scanLock.Release(); }
    }

    /// <summary>
    /// Inactive products and products in an inactive category are refused with a scan error before
    /// the cart is touched. Business errors raised by Cart.Add are reported the same way.
    /// </summary>
    private void AddToCart(Product product, decimal qty, string? barcode, decimal pack = 1m)
    {
        if (!product.IsActive)
        {
            ScanError($"« {product.Name} » est désactivé.");
            return;
        }
        if (product.Category is { IsActive: false })
        {
            ScanError($"La catégorie de « {product.Name} » est désactivée.");
            return;
        }
        try
        {
            var line = Cart.Add(product, qty, barcode);
            SelectedLine = line;
            LastScanError = false;
            // For a pack the message shows the pack price: unit price 50 with pack 6 shows 300.
            LastScanMessage = pack > 1
                ? $"✓ {product.Name} — conditionnement ×{pack:0.###} ({Money.Format(product.SalePrice * pack, Currency)})"
                : $"✓ {product.Name} — {Money.Format(product.SalePrice, Currency)}";
            // Only a warning: with stock 5 and a line at 6 the item stays in the cart and the note
            // is appended.
            if (product.Quantity - line.Quantity < 0)
                LastScanMessage += "  ·  stock insuffisant";
            OnPropertyChanged(nameof(HasOpenTicket));
        }
        catch (BusinessException ex) { ScanError(ex.Message); }
    }

    /// <summary>
    /// Sets the error flag and message and plays the system "hand" sound, giving the cashier an
    /// audible cue without looking at the screen.
    /// </summary>
    private void ScanError(string message)
    {
        LastScanError = true;
        LastScanMessage = message;
        System.Media.SystemSounds.Hand.Play();
    }

    /// <summary>
    /// Always reports the error first. Only users with ManageProducts are offered to create the
    /// product. This runs while ScanAsync still holds the scan lock, so scans made while the
    /// dialogs are open wait until this method returns.
    /// </summary>
    private async Task UnknownCodeAsync(string code, decimal qty)
    {
        ScanError($"Code inconnu : {code}");
        if (!_session.Has(Permission.ManageProducts)) return;
        if (!Dialogs.Confirm("Produit inconnu",
                $"Le code-barres {code} n'existe pas.\nVoulez-vous créer ce produit maintenant ?", "Créer le produit"))
            return;

        var editor = App.Services.GetRequiredService<ProductEditorViewModel>();
        // The editor is opened for a new product, with the unknown code passed in.
        await editor.LoadAsync(null, code);
        if (Dialogs.Show(editor) == true && editor.Saved is not null)
        {
            var p = await _catalog.GetProductAsync(editor.Saved.Id);
            if (p is null) return;
            foreach (var b in p.Barcodes) _byBarcode[b.Code] = (p, b.PackQuantity);
            // Finds the pack size of the code that was actually scanned, defaulting to 1 if the
            // saved product no longer carries it.
            var pack = p.Barcodes.FirstOrDefault(b => b.Code == code)?.PackQuantity ?? 1m;
            AddToCart(p, qty * pack, code, pack);
        }
        FocusScanRequested?.Invoke();
    }

    /// <summary>
    /// Fire-and-forget on every keystroke; SearchAsync compares its text with SearchText to drop
    /// answers that arrive late.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = SearchAsync(value);

    /// <summary>Recherche instantanée pendant la saisie clavier dans le champ de saisie rapide.</summary>
    private async Task SearchAsync(string text)
    {
        // Fewer than 2 non-space characters clears the results without querying.
        if (text.Trim().Length < 2)
        {
            SearchResults.Clear();
            return;
        }
        try
        {
            var found = await _catalog.SearchProductsAsync(text, take: 12);
            // If the field changed while the query ran, these results are stale and a newer call
            // will fill the list.
            if (text != SearchText) return; // saisie déjà poursuivie
            SearchResults.Clear();
            foreach (var p in found) SearchResults.Add(p);
        }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
    }

    // ------------------------------------------------------------------
    // Panier
    // ------------------------------------------------------------------

    [RelayCommand]
    private void AddProduct(Product product)
    {
        // Adds one unit, using the product's first single-unit barcode if it has one, otherwise no
        // barcode.
        AddToCart(product, 1m, product.Barcodes.FirstOrDefault(b => b.PackQuantity == 1m)?.Code);
        SearchText = "";
        SearchResults.Clear();
        FocusScanRequested?.Invoke();
    }

    [RelayCommand]
    private void Increase(CartLine line) => Cart.SetQuantity(line, line.Quantity + 1);

    [RelayCommand]
    private void Decrease(CartLine line)
    {
        // HasOpenTicket derives from Cart.IsEmpty, so it is re-raised after changes that may
        // shrink the cart; Increase does not need it.
        Cart.SetQuantity(line, line.Quantity - 1);
        OnPropertyChanged(nameof(HasOpenTicket));
    }

    [RelayCommand]
    private void Remove(CartLine line)
    {
        Cart.Remove(line);
        OnPropertyChanged(nameof(HasOpenTicket));
        FocusScanRequested?.Invoke();
    }

    [RelayCommand]
    private void EditQuantity(CartLine line)
    {
        // The prompt starts at the current quantity; null means the dialog was cancelled and
        // nothing changes.
        var qty = Dialogs.PromptNumber("Quantité", line.Name, $"Quantité ({line.UnitSymbol})", line.Quantity);
        if (qty is not null)
        {
            try { Cart.SetQuantity(line, qty.Value); }
            catch (BusinessException ex) { Toasts.Error(ex.Message); }
        }
        OnPropertyChanged(nameof(HasOpenTicket));
        FocusScanRequested?.Invoke();
    }

    [RelayCommand]
    private void EditDiscount(CartLine line)
    {
        // Assumes a signed-in user; the screen requires the Sell permission.
        var user = _session.Current!;
        if (!user.Has(Permission.Discount)) { Toasts.Error("Vous n'êtes pas autorisé à accorder des remises."); return; }

        // Plafond = ce que l'utilisateur peut encore donner sur le ticket (remises déjà accordées déduites).
        var remaining = user.IsOwner ? line.Gross : Math.Min(line.Gross, user.MaxDiscount - (Cart.DiscountTotal - line.Discount));
        // A negative remainder, possible when other lines already exceed the cap, is shown as 0.
        var amount = Dialogs.PromptNumber("Remise", $"{line.Name}\nRemise maximale autorisée : {Money.Format(Math.Max(remaining, 0), Currency)}",
            "Montant de la remise (DA)", line.Discount);
        if (amount is not null)
        {
            // Checked against the unclamped remainder, so any positive amount is refused when the
            // remainder is negative.
            if (amount > remaining) Toasts.Error("Remise supérieure à votre plafond autorisé.");
            else
            {
                try { Cart.SetDiscount(line, amount.Value); }
                catch (BusinessException ex) { Toasts.Error(ex.Message); }
            }
        }
        FocusScanRequested?.Invoke();
    }

    // ------------------------------------------------------------------
    // Encaissement
    // ------------------------------------------------------------------

    private bool CanCheckout() => !Cart.IsEmpty;

    [RelayCommand(CanExecute = nameof(CanCheckout))]
    private async Task CheckoutAsync()
    {
        // Rechecked because the command can also be invoked when its CanExecute state is out of
        // date.
        if (Cart.IsEmpty) return;
        if (!CashOpen)
        {
            if (!CanManageCash) { Toasts.Error("La caisse n'est pas ouverte. Demandez à un responsable de l'ouvrir."); return; }
            await OpenCashAsync();
            // The user may cancel the opening dialog or opening may fail; either way checkout
            // stops.
            if (!CashOpen) return;
        }

        var methods = await _sales.PaymentMethodsAsync();
        var settings = await _settings.GetAsync();
        var payment = new PaymentViewModel(Cart.Total, methods, Currency) { PrintTicket = settings.PrintAutomatically };
        // A cancelled payment dialog leaves the cart unchanged.
        if (Dialogs.Show(payment) != true) { FocusScanRequested?.Invoke(); return; }

        // Le choix d'impression est mémorisé comme préférence de la caisse.
        if (payment.PrintTicket != settings.PrintAutomatically)
        {
            settings.PrintAutomatically = payment.PrintTicket;
            // Saved only when the cashier changed the print choice, so a normal sale causes no
            // settings write.
            await _settings.SaveInternalAsync(settings, _session.Current?.Id);
        }

        Sale? sale = null;
        // RunAsync reports success as a bool; the sale itself is captured through the closure.
        var ok = await RunAsync(async () =>
        {
            sale = await _sales.CompleteAsync(Cart.ToRequest(payment.SelectedMethod!.Id, payment.Received));
        });

        if (!ok || sale is null)
        {
            FocusScanRequested?.Invoke();
            return;
        }

        // The cart is cleared only after the sale has been recorded, so a failed completion keeps
        // the ticket for another try.
        Cart.Clear();
        OnPropertyChanged(nameof(HasOpenTicket));
        LastScanError = false;
        LastScanMessage = sale.ChangeGiven > 0
            ? $"Vente {sale.Number} enregistrée · Monnaie à rendre : {Money.Format(sale.ChangeGiven, Currency)}"
            : $"Vente {sale.Number} enregistrée";
        Toasts.Success(LastScanMessage);
        // Refreshes NextNumber and HeldCount after the new sale.
        await RefreshStatusAsync();

        if (payment.PrintTicket)
        {
            var saved = await _sales.GetAsync(sale.Id);
            // Printing uses the reloaded sale and the current settings. The sale is marked printed
            // only if the printer reports success, and a print failure never undoes the sale.
            var printed = saved is not null && await _printer.PrintReceiptAsync(Receipt.From(saved, settings));
            if (printed) await _sales.MarkPrintedAsync(sale.Id);
        }
        FocusScanRequested?.Invoke();
    }

    [RelayCommand]
    private async Task HoldAsync()
    {
        if (Cart.IsEmpty) return;
        var label = Dialogs.Prompt("Mettre en attente", "Le ticket sera conservé et pourra être repris plus tard.",
            "Nom ou repère (facultatif)");
        // null means cancelled; an empty label is still accepted.
        if (label is null) { FocusScanRequested?.Invoke(); return; }
        // The cart is cleared only when holding succeeded, so a failure keeps the ticket on
        // screen.
        if (await RunAsync(() => _sales.HoldAsync(Cart, label), "Ticket mis en attente."))
        {
            Cart.Clear();
            OnPropertyChanged(nameof(HasOpenTicket));
            await RefreshStatusAsync();
        }
        FocusScanRequested?.Invoke();
    }

    /// <summary>Met le ticket courant en attente avant de quitter la session (verrouillage station).</summary>
    public async Task HoldForExitAsync()
    {
        // Unlike HoldAsync it asks nothing and does not wrap the call in RunAsync, so exceptions
        // reach the caller, and it raises no property notifications.
        if (Cart.IsEmpty) return;
        await _sales.HoldAsync(Cart, $"Session {CashierName}");
        Cart.Clear();
    }

    [RelayCommand]
    private async Task ShowHeldAsync()
    {
        var vm = new HeldSalesViewModel(_sales);
        await vm.LoadAsync();
        if (Dialogs.Show(vm) == true && vm.ResumeId is int id)
        {
            if (!Cart.IsEmpty && !Dialogs.Confirm("Ticket en cours",
                    "Le ticket actuel sera mis en attente avant de reprendre l'autre. Continuer ?", "Confirmer"))
                return;
            // The current ticket is held under a session label before the chosen one is loaded
            // into the same Cart.
            if (!Cart.IsEmpty) await _sales.HoldAsync(Cart, $"Session {CashierName}");
            await RunAsync(() => _sales.ResumeAsync(id, Cart));
            OnPropertyChanged(nameof(HasOpenTicket));
        }
        // Runs whether or not a ticket was resumed, keeping HeldCount accurate after changes made
        // in the dialog.
        await RefreshStatusAsync();
        FocusScanRequested?.Invoke();
    }

    [RelayCommand]
    private void CancelTicket()
    {
        if (Cart.IsEmpty) return;
        if (Dialogs.Confirm("Annuler le ticket", "Vider le ticket en cours ? Aucune vente n'a encore été enregistrée.",
                "Vider le ticket", danger: true))
        {
            Cart.Clear();
            // Clearing the message removes the previous scan's feedback along with the ticket.
            LastScanMessage = null;
            OnPropertyChanged(nameof(HasOpenTicket));
        }
        FocusScanRequested?.Invoke();
    }

    // ------------------------------------------------------------------
    // Caisse
    // ------------------------------------------------------------------

    [RelayCommand]
    private async Task OpenCashAsync()
    {
        // If a session is already open, only the local flag is synced, with no prompt.
        if (await _cash.CurrentAsync() is not null) { CashOpen = true; return; }
        var amount = Dialogs.PromptNumber("Ouverture de caisse", "Comptez le fonds de caisse avant de commencer les ventes.",
            "Fonds initial (DA)", 0m);
        // Cancelling the amount prompt returns without restoring scan focus.
        if (amount is null) return;
        // CashOpen becomes true only after the service opened the session successfully.
        if (await RunAsync(() => _cash.OpenAsync(amount.Value), "Caisse ouverte.")) CashOpen = true;
        FocusScanRequested?.Invoke();
    }
}
