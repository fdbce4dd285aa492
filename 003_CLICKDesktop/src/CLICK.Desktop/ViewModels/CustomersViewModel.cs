/*
 * Backs the customer directory screen. Each change to the search text reloads the list, and each
 * change of selection loads that customer's sales and the total of the completed ones. Both loads
 * check after their await whether the search text or selection has changed, and drop stale results
 * so a slow earlier request cannot overwrite newer data. After an edit or delete, the list reloads
 * and tries to reselect the edited customer by Id.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CLICK.Application;
using CLICK.Desktop.Services;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace CLICK.Desktop.ViewModels;

/// <summary>Annuaire clients.</summary>
[RequiresPermission(Permission.ManageCustomers)]
public sealed partial class CustomersViewModel : ViewModelBase, INavigable
{
    private readonly CatalogService catalog;
    private readonly AdminService admin;
    private readonly UserSession session;

    /// <summary>Vrai si l'utilisateur connecté est le propriétaire (accès aux actions destructives).</summary>
    public bool IsOwner => session.Current?.IsOwner ?? false;

    /// <summary>Supprime le client sélectionné après confirmation.</summary>
    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        // Selected is copied before the dialog and the await, so the confirmation and the delete
        // act on the same customer even if the selection changes meanwhile.
        var party = Selected;
        if (party is null) return;
        if (!Dialogs.Confirm("Supprimer le client", $"Supprimer définitivement « {party.Name} » ?", "Supprimer", danger: true)) return;
        // The list reloads only when RunAsync reports success. Since the deleted customer is gone,
        // the selection falls back to the first item.
        if (await RunAsync(() => admin.DeleteCustomerAsync(party.Id), "Client supprimé."))
            await RunAsync(() => LoadAsync());
    }

    /// <summary>Constructeur.</summary>
    public CustomersViewModel(CatalogService catalog, AdminService admin, UserSession session)
    {
        this.catalog = catalog;
        this.admin = admin;
        this.session = session;
    }

    /// <summary>Texte de recherche — déclenche le chargement.</summary>
    [ObservableProperty]
    private string searchText = "";

    /// <summary>Client sélectionné.</summary>
    [ObservableProperty]
    private Customer? selected;

    /// <summary>Historique des ventes du client sélectionné.</summary>
    public ObservableCollection<Sale> History { get; } = [];

    /// <summary>Total des ventes du client sélectionné.</summary>
    [ObservableProperty]
    private decimal historyTotal;

    /// <summary>Liste des clients.</summary>
    public ObservableCollection<Customer> Items { get; } = [];

    /// <summary>Relance la recherche à chaque saisie.</summary>
    partial void OnSearchTextChanged(string value) => _ = SearchAsync();

    /// <summary>Charge l'historique du client sélectionné.</summary>
    partial void OnSelectedChanged(Customer? value) => _ = LoadHistoryAsync(value);

    /// <inheritdoc/>
    public Task OnNavigatedToAsync(object? parameter) => LoadAsync();

    /// <summary>
    /// keep is the Id to reselect after reloading. If it is null or no longer in the list, the
    /// first item is selected, and an empty list leaves Selected null.
    /// </summary>
    private async Task LoadAsync(int? keep = null)
    {
        var term = SearchText;
        var list = await catalog.ListCustomersAsync(term, true);
        // For example, after typing "ab" then "abc", the "ab" result may arrive once SearchText is
        // already "abc", so it is dropped.
        if (term != SearchText) return;   // une saisie plus récente : écarter
        Items.Clear();
        foreach (var p in list) Items.Add(p);
        // Assigning Selected fires OnSelectedChanged, which starts loading that customer's
        // history.
        Selected = Items.FirstOrDefault(c => c.Id == keep) ?? Items.FirstOrDefault();
    }

    private async Task SearchAsync()
    {
        // This runs unawaited from the property-change handler, so a BusinessException is caught
        // here and shown as a toast. Other exceptions are not caught.
        try { await LoadAsync(); }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
    }

    private async Task LoadHistoryAsync(Customer? c)
    {
        // Clearing before the await hides the previous customer's sales while loading, and leaves
        // the history empty when c is null.
        History.Clear();
        HistoryTotal = 0;
        if (c is null) return;
        try
        {
            var sales = await catalog.CustomerHistoryAsync(c.Id);
            // The selection changed during the await, so these sales belong to another customer
            // and are discarded.
            if (Selected != c) return;
            foreach (var s in sales) History.Add(s);
            // History lists every sale, but only completed ones are summed. For example, completed
            // sales of 100 and 50 plus a sale of 30 in another status give 150.
            HistoryTotal = sales.Where(s => s.Status == SaleStatus.Completed).Sum(s => s.Total);
        }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
    }

    /// <summary>Ajouter un client.</summary>
    [RelayCommand]
    private Task AddAsync() => EditAsync(null);

    /// <summary>Modifier le client sélectionné.</summary>
    [RelayCommand]
    private async Task EditAsync(Customer? c)
    {
        // A new editor instance is resolved for each call. Passing c as null sets it up for a new
        // customer.
        var vm = App.Services.GetRequiredService<PartyEditorViewModel>();
        vm.LoadCustomer(c);
        if (Dialogs.Show(vm) != true) return;
        // Passing c?.Id keeps the edited customer selected. For a new customer it is null, so the
        // first item is selected.
        await RunAsync(() => LoadAsync(c?.Id));
    }

    /// <summary>Modifier le client du bouton Modifier (la ligne sélectionnée).</summary>
    [RelayCommand]
    private Task EditSelectedAsync() => Selected is null ? Task.CompletedTask : EditAsync(Selected);
}
