/*
 * Dialog for closing the till. Init receives the session summary and pre-fills the counted amount
 * with the expected cash. Difference updates live as the user types. Confirm parses the amount,
 * calls CloseAsync with the amount and the notes, stores the result in Closed and closes with
 * true. A business error keeps the dialog open and appears in Error. Init must run before the
 * dialog is shown.
 */
using CLICK.Application;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CLICK.Desktop.ViewModels;

/// <summary>Clôture de caisse : comptage des espèces, écart avec le théorique, notes, puis rapport.</summary>
public sealed partial class CashCloseViewModel(CashService cash) : DialogViewModelBase
{
    public override string Title => "Clôture de caisse";
    public override double DialogWidth => 520;

    /// <summary>
    /// Null until Init runs; ExpectedCash reads 0 meanwhile.
    /// </summary>
    public CashSummary? Summary { get; private set; }
    public string Currency { get; private set; } = "DA";

    /// <summary>Résultat de la clôture, une fois faite.</summary>
    public CashSummary? Closed { get; private set; }

    /// <summary>
    /// Each edit of the text also raises a change for Difference, so the gap is recalculated as the
    /// user types.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Difference))] private string _countedText = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private bool _printReport = true;
    [ObservableProperty] private bool _exportPdf;
    [ObservableProperty] private string? _error;

    public decimal ExpectedCash => Summary?.ExpectedCash ?? 0m;

    /// <summary>
    /// Positive means more cash was counted than expected. Example: expected 12000 and typed
    /// "11950" give −50; text that does not parse gives null.
    /// </summary>
    public decimal? Difference => ImportService.TryParseDecimal(CountedText, out var counted) ? counted - ExpectedCash : null;

    public void Init(CashSummary summary, string currency)
    {
        Summary = summary;
        Currency = currency;
        // The pre-fill makes the difference start at 0; 1250.5 is shown as "1250.5".
        CountedText = summary.ExpectedCash.ToString("0.##");
        // An empty property name refreshes every binding at once, including Summary and Currency,
        // which have no notifications of their own.
        OnPropertyChanged(string.Empty);
    }

    [RelayCommand]
    private Task ConfirmAsync() => RunAsync(async () =>
    {
        Error = null;
        if (!ImportService.TryParseDecimal(CountedText, out var counted)) { Error = "Saisissez le montant compté."; return; }
        // Closed is set only when the close succeeds; the caller reads it after a true result.
        try { Closed = await cash.CloseAsync(counted, Notes); }
        catch (BusinessException ex) { Error = ex.Message; return; }
        Close(true);
    });

    [RelayCommand] private void Cancel() => Close(false);
}
