/*
 * Takes a payment method and, for cash, the amount handed over, and works out the amount received,
 * the change and any shortfall. The method starts as the first in the list and the amount as the
 * total. The method and quick-amount buttons set these same properties through commands. Confirm
 * closes with true only when a method is chosen and the cash covers the total.
 */
using CLICK.Application;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CLICK.Desktop.ViewModels;

/// <summary>Dialogue d'encaissement : mode de paiement et montant reçu (espèces).</summary>
public sealed partial class PaymentViewModel : DialogViewModelBase
{
    public PaymentViewModel(decimal total, IReadOnlyList<PaymentMethod> methods, string currency)
    {
        Total = total;
        Currency = currency;
        Methods = methods;

        SelectedMethod = methods.FirstOrDefault();
        AmountText = total.ToString("0.##");

        // Montants rapides : total exact + montants « ronds » usuels.
        QuickAmounts = new[]
            {
                total,
                Math.Ceiling(total / 100) * 100,
                Math.Ceiling(total / 500) * 500,
                Math.Ceiling(total / 1_000) * 1_000,
                Math.Ceiling(total / 2_000) * 2_000,
            }.Where(a => a >= total).Distinct().Take(5).ToList();
    }

    public override string Title => "Encaissement";
    public override double DialogWidth => 560;

    public decimal Total { get; }
    public string Currency { get; }
    public IReadOnlyList<PaymentMethod> Methods { get; }
    /// <summary>
    /// For example, a total of 1 250 gives 1 250, 1 300, 1 500, 2 000 and 2 000, and Distinct
    /// leaves four buttons.
    /// </summary>
    public IReadOnlyList<decimal> QuickAmounts { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCash), nameof(Change), nameof(Received), nameof(IsInsufficient))]
    private PaymentMethod? _selectedMethod;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Change), nameof(Received), nameof(IsInsufficient))]
    private string _amountText = "0";

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _printTicket = true;

    /// <summary>Espèces : le montant reçu est saisi/rendu. Sinon, le paiement est exact.</summary>
    public bool IsCash => SelectedMethod?.Kind == PaymentKind.Cash;

    /// <summary>
    /// Cash text that cannot be parsed counts as 0, so any positive total shows as insufficient.
    /// Other methods count as paying exactly the total.
    /// </summary>
    public decimal Received => IsCash
        ? (ImportService.TryParseDecimal(AmountText, out var a) ? a : 0m)
        : Total;

    /// <summary>
    /// Kept at zero or above, so an underpayment never shows negative change; a total of 1 250 with
    /// 2 000 received gives 750.
    /// </summary>
    public decimal Change => Math.Max(0m, Received - Total);

    public bool IsInsufficient => IsCash && Received < Total;

    [RelayCommand]
    private void SetMethod(PaymentMethod m) => SelectedMethod = m;

    [RelayCommand]
    private void SetAmount(decimal amount) => AmountText = amount.ToString("0.##");

    [RelayCommand]
    private void Confirm()
    {
        if (SelectedMethod == null) { Error = "Choisissez un mode de paiement."; return; }
        // Underpaid cash is checked again here, so it cannot close the dialogue with true.
        if (IsCash && Received < Total) { Error = "Le montant reçu est inférieur au total."; return; }
        Close(true);
    }

    [RelayCommand]
    private void Cancel() => Close(false);
}
