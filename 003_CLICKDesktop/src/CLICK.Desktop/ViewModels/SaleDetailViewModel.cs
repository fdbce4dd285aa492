/*
 * Two dialogs about a past sale. SaleDetailViewModel loads the sale, its lines and the returns
 * already made. Its reprint, cancel and return actions are gated by the sale status and the
 * session's permissions. After each action it sets Changed and reloads. ReturnViewModel, opened
 * from the detail dialog, lists only lines with quantity left to return and keeps a live total. It
 * sends one request containing the lines whose quantity is positive.
 */
using System.Collections.ObjectModel;
using CLICK.Application;
using CLICK.Desktop.Services;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace CLICK.Desktop.ViewModels;

/// <summary>Détail d'une vente de l'historique : lignes, retours déjà faits, duplicata, annulation et retour.</summary>
public sealed partial class SaleDetailViewModel(SaleService sales, SettingsService settings, ReceiptPrinter printer, UserSession session)
    : DialogViewModelBase
{
    /// <summary>
    /// Assigning Sale refreshes the title and all three action flags.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(IsCompleted), nameof(CanCancel), nameof(CanReturn))]
    private Sale? _sale;

    public override string Title => $"Vente {Sale?.Number}";
    public override double DialogWidth => 760;

    public ObservableCollection<SaleLine> Lines { get; } = [];
    public ObservableCollection<SaleReturn> Returns { get; } = [];

    /// <summary>Vrai après une réimpression, une annulation ou un retour : l'historique se recharge.</summary>
    public bool Changed { get; private set; }

    public bool IsCompleted => Sale?.Status == SaleStatus.Completed;
    public bool CanReprint => session.Has(Permission.ReprintReceipt);
    public bool CanCancel => IsCompleted && session.Has(Permission.CancelSale);
    /// <summary>
    /// Sale! is reached only when IsCompleted is true, which requires a sale. Example: a line sold
    /// 3 and returned 3 blocks returns; returned 2 still allows them.
    /// </summary>
    public bool CanReturn => IsCompleted && session.Has(Permission.Return) && Sale!.Lines.Any(l => l.Quantity > l.ReturnedQuantity);

    public async Task LoadAsync(int saleId)
    {
        // Must run before the dialog is shown. A missing sale throws a BusinessException, and Sale
        // is assigned before the two lists are refilled.
        Sale = await sales.GetAsync(saleId) ?? throw new BusinessException("Vente introuvable.");
        Lines.Clear();
        foreach (var l in Sale.Lines) Lines.Add(l);
        Returns.Clear();
        foreach (var r in await sales.ReturnsForSaleAsync(saleId)) Returns.Add(r);
    }

    [RelayCommand]
    private Task ReprintAsync() => RunAsync(async () =>
    {
        // The reprint is recorded before printing, so Changed is set even if the printer then
        // fails; the toast appears only when printing reports success.
        var sale = await sales.MarkReprintAsync(Sale!.Id) ?? throw new BusinessException("Vente introuvable.");
        Changed = true;
        if (await printer.PrintReceiptAsync(Receipt.From(sale, await settings.GetAsync(), duplicate: true)))
            Toasts.Success("Duplicata envoyé à l'imprimante.");
    });

    [RelayCommand]
    private async Task CancelSaleAsync()
    {
        // The reason is required; a null result means the prompt was cancelled and nothing
        // happens.
        var reason = Dialogs.Prompt("Annuler la vente", $"La vente {Sale!.Number} sera annulée et son stock réintégré.",
            "Motif de l'annulation", "", true);
        if (reason is null) return;
        // The sale is reloaded only when RunAsync reports success, so the status and flags show
        // the cancellation.
        if (await RunAsync(() => sales.CancelAsync(Sale.Id, reason), "Vente annulée."))
        {
            Changed = true;
            await RunAsync(() => LoadAsync(Sale.Id));
        }
    }

    [RelayCommand]
    private async Task ReturnAsync()
    {
        // ReturnViewModel is transient, so each return starts from a fresh dialog.
        var vm = App.Services.GetRequiredService<ReturnViewModel>();
        vm.Init(Sale!);
        // Only a confirmed return gives true; otherwise nothing is reloaded.
        if (Dialogs.Show(vm) != true) return;
        Changed = true;
        await RunAsync(() => LoadAsync(Sale.Id));
    }

    [RelayCommand] private void CloseDialog() => Close(true);
}

/// <summary>Retour d'articles d'une vente : quantité et remise en stock par ligne, type, mode de remboursement, motif.</summary>
public sealed partial class ReturnViewModel(SaleService sales) : DialogViewModelBase
{
    /// <summary>
    /// An empty sale until Init, so Title can be read before Init without a null check.
    /// </summary>
    private Sale _sale = new();

    public override string Title => $"Retour sur la vente {_sale.Number}";
    public override double DialogWidth => 760;

    public ObservableCollection<ReturnLineItem> Items { get; } = [];

    [ObservableProperty] private ReturnType _type = ReturnType.Refund;
    [ObservableProperty] private PaymentKind _refundKind = PaymentKind.Cash;
    [ObservableProperty] private string _reason = "";
    [ObservableProperty] private string? _error;

    /// <summary>
    /// Recalculated from the items each time; the handler attached in Init raises the change
    /// whenever any item property changes.
    /// </summary>
    public decimal Total => Items.Sum(i => i.Amount);

    public void Init(Sale sale)
    {
        _sale = sale;
        Items.Clear();
        // Lines already fully returned are left out: a line sold 5 with 2 returned appears, one
        // with 5 returned does not.
        foreach (var line in sale.Lines.Where(l => l.Quantity > l.ReturnedQuantity))
        {
            var item = new ReturnLineItem(line);
            item.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Total));
            Items.Add(item);
        }
        OnPropertyChanged(nameof(Title));
    }

    [RelayCommand] private void ReturnAll(ReturnLineItem item) => item.ReturnAll();

    [RelayCommand]
    private Task ConfirmAsync() => RunAsync(async () =>
    {
        Error = null;
        if (Items.Any(i => i.IsInvalid)) { Error = "Quantité invalide sur une ligne."; return; }
        // A null quantity fails the > 0 test, so the Value access only ever sees a set, positive
        // quantity. Lines left at 0 are simply not sent.
        var lines = Items.Where(i => i.Quantity > 0).Select(i => new ReturnRequestLine(i.Line.Id, i.Quantity!.Value, i.Restock)).ToList();
        try { await sales.ReturnAsync(new ReturnRequest(_sale.Id, lines, Type, Reason, RefundKind)); }
        catch (BusinessException ex) { Error = ex.Message; return; }
        // Total still holds the amounts entered before the save.
        Toasts.Success($"Retour enregistré : {Money.Format(Total)}.");
        Close(true);
    });

    [RelayCommand] private void Cancel() => Close(false);
}
