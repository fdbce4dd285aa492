/*
 * Shows held sales in a dialogue and lets the user either resume one or delete one. Resuming
 * stores the sale's id and closes with true. Deleting asks for confirmation, then removes the sale
 * from the service and from the list. LoadAsync must run before the list shows anything.
 */
using System.Collections.ObjectModel;
using CLICK.Application;
using CLICK.Domain;
using CommunityToolkit.Mvvm.Input;

namespace CLICK.Desktop.ViewModels;

/// <summary>Dialogue « tickets en attente » : reprise d'une vente enregistrée ou suppression.</summary>
public sealed partial class HeldSalesViewModel : DialogViewModelBase
{
    private SaleService _sales;

    public HeldSalesViewModel(SaleService sales)
    {
        _sales = sales;
        Items = new ObservableCollection<Sale>();
    }

    public override string Title => "Tickets en attente";
    public override double DialogWidth => 620;

    public ObservableCollection<Sale> Items { get; }

    /// <summary>Id de la vente à reprendre si l'utilisateur a choisi « Reprendre » ; null si annulé.</summary>
    public int? ResumeId { get; private set; }

    /// <summary>
    /// Clearing first means a repeated load replaces the list instead of adding duplicates.
    /// </summary>
    public async Task LoadAsync()
    {
        Items.Clear();
        foreach (var s in await _sales.HeldAsync())
            Items.Add(s);
    }

    [RelayCommand]
    private void Resume(Sale sale)
    {
        // ResumeId is set before Close, so a caller that checks it after a true result sees the
        // chosen sale.
        ResumeId = sale.Id;
        Close(true);
    }

    [RelayCommand]
    private async Task DeleteAsync(Sale sale)
    {
        if (!Dialogs.Confirm("Supprimer le ticket",
            "Supprimer définitivement ce ticket en attente ? (aucune vente n'a été enregistrée)",
            "Supprimer", true)) return;

        await RunAsync(async () =>
        {
            // Items.Remove runs only after DeleteHeldAsync completes, so if the delete throws, the
            // ticket stays in the list.
            await _sales.DeleteHeldAsync(sale.Id);
            Items.Remove(sale);
        });
    }

    [RelayCommand]
    private void Cancel() => Close(false);
}
