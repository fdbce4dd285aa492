/*
 * Backs a purchases screen that lists purchases for a date range and supplier, shows the period
 * total, and lets the user create, edit, delete and export a selected purchase to PDF. Navigating
 * to the screen fills the supplier list, starting with a catch-all entry, and then loads the list.
 * After that, changing From, To or Supplier reloads the list. Commands go through the base class's
 * RunAsync, which reports success as a bool. The list is refreshed only when an action succeeded.
 */
using System.Collections.ObjectModel;
using CLICK.Application;
using CLICK.Desktop.Services;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace CLICK.Desktop.ViewModels;

[RequiresPermission(Permission.Purchases)]
public sealed partial class PurchasesViewModel : ViewModelBase, INavigable
{
    /// <summary>
    /// Sentinel entry with Id 0. LoadCoreAsync keeps only ids above zero, so choosing this entry
    /// means no supplier filter.
    /// </summary>
    private static readonly Supplier AllSuppliers = new() { Id = 0, Name = "Tous les fournisseurs" };

    private readonly PurchaseService _purchases;
    private readonly CatalogService _catalog;
    private readonly SettingsService _settings;
    private readonly AdminService _admin;
    private readonly UserSession _session;

    [ObservableProperty] private DateTime? _from;
    [ObservableProperty] private DateTime? _to;
    [ObservableProperty] private Supplier? _supplier;
    [ObservableProperty] private Purchase? _selected;
    [ObservableProperty] private decimal _periodTotal;

    /// <summary>
    /// Stays false until navigation, and is cleared again while Supplier is reset, so the change
    /// handlers don't start extra loads before the explicit one.
    /// </summary>
    private bool _ready;

    public PurchasesViewModel(PurchaseService purchases, CatalogService catalog,
                              SettingsService settings, AdminService admin, UserSession session)
    {
        _purchases = purchases;
        _catalog = catalog;
        _settings = settings;
        _admin = admin;
        _session = session;
        Suppliers = new ObservableCollection<Supplier>();
        Items = new ObservableCollection<Purchase>();
        // The default period runs from the first of the current month to today, for example from
        // the 1st to the 17th. Assigning the backing fields here skips the change handlers.
        _from = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _to = DateTime.Today;
    }

    /// <summary>
    /// False when there is no current user.
    /// </summary>
    public bool IsOwner => _session.Current?.IsOwner == true;

    /// <summary>Modifie la facture sélectionnée dans l'éditeur.</summary>
    [RelayCommand]
    private async Task EditAsync()
    {
        if (Selected is null)
        {
            Toasts.Warning("Sélectionnez une facture.");
            return;
        }

        // Captured so the lambda edits the same purchase even if Selected changes during the
        // await.
        var p = Selected;
        var editor = App.Services.GetRequiredService<PurchaseEditorViewModel>();
        var ok = await RunAsync(() => editor.LoadForEditAsync(p));
        if (!ok)
        {
            return;
        }
        // The list is reloaded only when the dialog returns true. Cancelling returns false or null
        // and leaves the list untouched.
        if (Dialogs.Show(editor) != true)
        {
            return;
        }
        await RunAsync(LoadCoreAsync);
    }

    /// <summary>Supprime la facture avec confirmation explicite.</summary>
    [RelayCommand]
    private async Task DeleteAsync()
    {
        var p = Selected;
        if (p is null)
        {
            Toasts.Warning("Sélectionnez une facture.");
            return;
        }
        if (!Dialogs.Confirm("Supprimer l'achat",
                $"Supprimer définitivement l'achat {p.Number} " +
                $"({Money.Format(p.Total, "DA")}) ?\n\n" +
                "Les quantités de cette facture seront retirées du stock.",
                "Supprimer", danger: true))
        {
            return;
        }
        // RunAsync shows the message on success. The reload runs only if the deletion succeeded.
        var done = await RunAsync(() => _admin.DeletePurchaseAsync(p.Id),
            $"Achat {p.Number} supprimé, stock corrigé.");
        if (done)
        {
            await RunAsync(LoadCoreAsync);
        }
    }

    public ObservableCollection<Supplier> Suppliers { get; }
    public ObservableCollection<Purchase> Items { get; }

    public async Task OnNavigatedToAsync(object? parameter)
    {
        Suppliers.Clear();
        Suppliers.Add(AllSuppliers);
        foreach (var s in await _catalog.ListSuppliersAsync(includeInactive: false))
        {
            Suppliers.Add(s);
        }
        // Setting Supplier with _ready true would start a second, untracked load alongside the
        // awaited LoadCoreAsync below.
        _ready = false;
        Supplier = AllSuppliers;
        _ready = true;
        // This load is awaited directly rather than through RunAsync, so its exceptions reach the
        // navigation caller.
        await LoadCoreAsync();
    }

    partial void OnFromChanged(DateTime? value)
    {
        if (_ready)
        {
            // Fire-and-forget: each change starts its own load, and nothing waits for it.
            _ = LoadAsync();
        }
    }

    partial void OnToChanged(DateTime? value)
    {
        if (_ready)
        {
            _ = LoadAsync();
        }
    }

    partial void OnSupplierChanged(Supplier? value)
    {
        if (_ready)
        {
            _ = LoadAsync();
        }
    }

    [RelayCommand]
    private Task LoadAsync() => RunAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        var from = From?.Date ?? DateTime.MinValue;
        // Adding a day makes the end exclusive. A To on the 10th gives an upper bound at midnight
        // on the 11th, so purchases at any time on the 10th are included. Null bounds become the
        // widest possible range.
        var to = To?.Date.AddDays(1) ?? DateTime.MaxValue; // borne de fin exclusive
        // A null supplier and the Id 0 sentinel both pass null.
        var items = await _purchases.ListAsync(from, to, Supplier?.Id is { } id and > 0 ? id : null);
        Items.Clear();
        foreach (var p in items)
        {
            Items.Add(p);
        }
        // For example, totals of 1200 and 800 give 2000. An empty list gives 0.
        PeriodTotal = items.Sum(p => p.Total);

        // Null when the list is empty, so Edit, Delete and Export then show the "select an
        // invoice" warning.
        Selected = Items.FirstOrDefault();
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        // A new editor is resolved from the container for each call.
        var editor = App.Services.GetRequiredService<PurchaseEditorViewModel>();
        var ok = await RunAsync(editor.LoadAsync);
        if (!ok)
        {
            return;
        }
        if (Dialogs.Show(editor) != true)
        {
            return;
        }
        await RunAsync(LoadCoreAsync); // rafraîchir la liste
    }

    /// <summary>Exporte la facture sélectionnée en PDF : lignes produit/quantité/coût.</summary>
    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        if (Selected is null)
        {
            Toasts.Warning("Sélectionnez une facture.");
            return;
        }
        var path = Dialogs.SaveFile("Document PDF (*.pdf)|*.pdf", $"Achat {Selected.Number}.pdf");
        // Null means the user cancelled the save dialog.
        if (path is null)
        {
            return;
        }

        var p = Selected;
        var shopName = (await _settings.GetAsync()).ShopName;

        List<(string Label, string Value)> fields =
        [
            ("N° interne", p.Number),
            ("Fournisseur", p.Supplier?.Name ?? "—"),
            ("N° facture fournisseur", p.InvoiceNumber ?? "—"),
            ("Date", p.Date.ToString("dd/MM/yyyy")),
            ("Saisi par", p.User?.DisplayName ?? "—"),
            ("Total", Money.Format(p.Total, "DA"))
        ];
        if (!string.IsNullOrWhiteSpace(p.Notes))
        {
            fields.Add(("Notes", p.Notes));
        }

        var rows = p.Lines
            .Select<PurchaseLine, IReadOnlyList<object>>(l => [l.ProductName, l.Quantity.ToString("0.###"), l.UnitCost, l.LineTotal])
            .ToList();

        try
        {
            ExportService.ToPdf(path, shopName, $"Facture d'achat {p.Number}", fields,
            [
                new ExportService.Section("Lignes",
                    ["Produit", "Quantité", "Prix unitaire (DA)", "Total (DA)"],
                    rows)
            ]);
            Toasts.Success("PDF enregistré.");
        }
        catch (IOException ex)
        {
            Toasts.Error($"Export impossible : {ex.Message}");
        }
    }
}
