/*
 * Edits a supplier or a customer through one shared form. LoadSupplier or LoadCustomer should run
 * first: they set the kind, the id and the field values that Title and SaveAsync read. SaveAsync
 * checks the name, builds a PartyInput and sends it to the customer or supplier save depending on
 * the kind flag. A BusinessException is shown in Error and keeps the dialog open, while success
 * shows a toast and closes with true.
 */
using System.Threading.Tasks;
using CLICK.Application;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CLICK.Desktop.ViewModels;

/// <summary>
/// Édition d'un fournisseur ou d'un client : nom obligatoire, téléphone, adresse, notes et
/// actif/inactif. Client et fournisseur partagent le même formulaire.
/// Nouveau (Id null) ou modification.
/// </summary>
public sealed partial class PartyEditorViewModel : DialogViewModelBase
{
    private readonly CatalogService _catalog;
    /// <summary>
    /// Null means a new record and is passed unchanged to the save call.
    /// </summary>
    private int? _id;
    private bool _isCustomer;

    public PartyEditorViewModel(CatalogService catalog)
    {
        _catalog = catalog;
        // Évite les null.
        _name = ""; _phone = ""; _address = ""; _notes = ""; _isActive = true;
    }

    public override string Title => (_id is null ? "Nouveau " : "Modifier le ")
        + (_isCustomer ? "client" : "fournisseur");

    public override double DialogWidth => 520;

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _phone;
    [ObservableProperty] private string _address;
    [ObservableProperty] private string _notes;
    [ObservableProperty] private bool _isActive;

    /// <summary>Message d'erreur du formulaire.</summary>
    [ObservableProperty] private string? _error;

    /// <summary>
    /// A null supplier gives empty fields, active true and a null id, so the title reads "Nouveau
    /// fournisseur".
    /// </summary>
    public void LoadSupplier(Supplier? s)
        => Load(false, s?.Id, s?.Name, s?.Phone, s?.Address, s?.Notes, s?.IsActive ?? true);

    public void LoadCustomer(Customer? c)
        => Load(true, c?.Id, c?.Name, c?.Phone, c?.Address, c?.Notes, c?.IsActive ?? true);

    private void Load(bool customer, int? id, string? name, string? phone, string? address,
        string? notes, bool active)
    {
        _isCustomer = customer;
        _id = id;
        Name = name ?? "";
        Phone = phone ?? "";
        Address = address ?? "";
        Notes = notes ?? "";
        IsActive = active;
        // Title is computed from plain fields, so its change must be raised by hand.
        OnPropertyChanged(nameof(Title));
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        Error = null;
        // A blank or whitespace-only name, such as "  ", sets Error and returns before any save.
        if (string.IsNullOrWhiteSpace(Name)) { Error = "Le nom est obligatoire."; return; }
        var input = new PartyInput(Name, Phone, Address, Notes, IsActive);
        try
        {
            if (_isCustomer) await _catalog.SaveCustomerAsync(_id, input);
            else await _catalog.SaveSupplierAsync(_id, input);
        }
        catch (BusinessException ex) { Error = ex.Message; return; }

        // Trim only shapes the toast text, since Name went untrimmed into PartyInput.
        Toasts.Success($"« {Name.Trim()} » enregistré.");
        Close(true);
    });

    [RelayCommand]
    private void Cancel() => Close(false);
}
