/*
 * Shows all suppliers, inactive ones included, filtered in memory by name or phone, together with
 * the selected supplier's purchases and their total. LoadAsync fetches the full list into _all,
 * ApplyFilter rebuilds Items from it, and every selection change loads that supplier's purchases.
 * Add, edit and delete open a dialog or confirmation and then reload through RunAsync, keeping the
 * edited supplier selected when possible.
 */
using System.Collections.ObjectModel;
using CLICK.Application;
using CLICK.Desktop.Services;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace CLICK.Desktop.ViewModels;

/// <summary>Fournisseurs — approvisionnement.</summary>
[RequiresPermission(Permission.ManageSuppliers)]
public sealed partial class SuppliersViewModel : ViewModelBase, INavigable
{
    private readonly CatalogService _catalog;
    private readonly StockLookupService _lookup;
    private readonly AdminService _admin;
    private readonly UserSession _session;
    /// <summary>
    /// Unfiltered list from the last load; searching filters this copy without another query.
    /// </summary>
    private List<Supplier> _all = [];

    public SuppliersViewModel(CatalogService catalog, StockLookupService lookup, AdminService admin,
        UserSession session)
    {
        _catalog = catalog;
        _lookup = lookup;
        _admin = admin;
        _session = session;
    }

    /// <summary>Le propriétaire peut supprimer un fournisseur.</summary>
    public bool IsOwner => _session.Current?.IsOwner == true;

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        if (Selected is not { } s) return;
        if (!Dialogs.Confirm("Supprimer le fournisseur", $"Supprimer définitivement « {s.Name} » ?",
                "Supprimer", danger: true)) return;
        if (await RunAsync(() => _admin.DeleteSupplierAsync(s.Id), "Fournisseur supprimé."))
            await RunAsync(() => LoadAsync());
    }

    public ObservableCollection<Supplier> Items { get; } = [];
    public ObservableCollection<Purchase> Purchases { get; } = [];

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private Supplier? _selected;
    [ObservableProperty] private decimal _purchasesTotal;

    public Task OnNavigatedToAsync(object? parameter) => LoadAsync();

    private async Task LoadAsync(int? keep = null)
    {
        _all = await _catalog.ListSuppliersAsync(includeInactive: true);
        ApplyFilter();
        // Keeps the supplier whose Id is keep if still listed, otherwise selects the first item,
        // or null when the list is empty.
        Selected = Items.FirstOrDefault(s => s.Id == keep) ?? Items.FirstOrDefault();
    }

    private void ApplyFilter()
    {
        // Empty trimmed text matches every supplier; the name match ignores case under the current
        // culture, the phone match is case-sensitive, and a supplier without a phone matches only
        // by name.
        var s = SearchText.Trim();
        Items.Clear();
        foreach (var x in _all.Where(x => s.Length == 0
                                          || x.Name.Contains(s, StringComparison.CurrentCultureIgnoreCase)
                                          || (x.Phone?.Contains(s) ?? false)))
            Items.Add(x);
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// The task is discarded: the purchase list is cleared at once and filled when the query
    /// returns.
    /// </summary>
    partial void OnSelectedChanged(Supplier? value) => _ = LoadPurchasesAsync(value);

    private async Task LoadPurchasesAsync(Supplier? s)
    {
        Purchases.Clear();
        PurchasesTotal = 0;
        if (s is null) return;
        try
        {
            var purchases = await _lookup.SupplierPurchasesAsync(s.Id);
            // If the selection changed while waiting, these purchases belong to an earlier
            // supplier and are dropped.
            if (!ReferenceEquals(Selected, s)) return;
            foreach (var p in purchases) Purchases.Add(p);
            PurchasesTotal = purchases.Sum(p => p.Total);
        }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
    }

    [RelayCommand] private Task AddAsync() => EditAsync(null);

    [RelayCommand]
    private async Task EditAsync(Supplier? s)
    {
        var editor = App.Services.GetRequiredService<PartyEditorViewModel>();
        // AddAsync passes null here, which is the path for creating a supplier.
        editor.LoadSupplier(s);
        if (Dialogs.Show(editor) != true) return;
        // s?.Id is null for a new supplier, so the reload selects the first item.
        await RunAsync(() => LoadAsync(s?.Id));
    }

    [RelayCommand]
    private Task EditSelectedAsync()
        => Selected is null ? Task.CompletedTask : EditAsync(Selected);
}
