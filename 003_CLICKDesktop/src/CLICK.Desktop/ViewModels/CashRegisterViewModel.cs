/*
 * Drives the cash register screen: it loads the current session, its summary, its expenses and the
 * recent closed sessions, then lets the user open a session, record expenses and close the
 * register. Loading reads the currency from settings, asks the cash service for the current
 * session, and fills Summary only when one exists. Every action that changes data reloads
 * afterwards so the bound collections stay in step. Closing goes through a separate dialog view
 * model, and the closed summary it returns can then be printed or exported. ReportRows builds the
 * shared label/value list used for both the printed ticket and the PDF.
 */
using System.Collections.ObjectModel;
using CLICK.Application;
using CLICK.Desktop.Services;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace CLICK.Desktop.ViewModels;

/// <summary>Caisse : ouverture/clôture de session, comparaison au théorique, dépenses, clôture Z.</summary>
[RequiresPermission(Permission.ManageCash)]
public sealed partial class CashRegisterViewModel : ViewModelBase, INavigable
{
    private readonly CashService cash;
    private readonly ReceiptPrinter printer;
    private readonly SettingsService settings;

    /// <summary>
    /// A null summary stands for "no open session", so IsOpen is raised whenever this changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpen))]
    private CashSummary? _summary;
    [ObservableProperty]
    private string _openingFloatText = "";
    [ObservableProperty]
    private string _currency = "DA";

    public ObservableCollection<CashExpense> Expenses { get; } = new();
    public ObservableCollection<HistoryRow> History { get; } = new();
    public bool IsOpen => Summary is not null;

    public CashRegisterViewModel(CashService cash, ReceiptPrinter printer, SettingsService settings)
    {
        this.cash = cash;
        this.printer = printer;
        this.settings = settings;
    }

    public Task OnNavigatedToAsync(object? parameter) => LoadAsync();

    /// <summary>
    /// Currency is read first so any list or report built afterwards uses it; both collections are
    /// cleared before refilling, so repeated loads never duplicate rows.
    /// </summary>
    private async Task LoadAsync()
    {
        Currency = (await settings.GetAsync()).Currency;
        var session = await cash.CurrentAsync();
        Summary = session is null ? null : await cash.SummaryAsync(session.Id);

        Expenses.Clear();
        if (Summary is not null)
            foreach (var e in Summary.Session.ExpensesList.OrderByDescending(e => e.CreatedAt))
                Expenses.Add(e);

        History.Clear();
        // Only closed sessions are kept from the 60 requested, so the history can hold fewer than
        // 60 rows.
        foreach (var s in (await cash.HistoryAsync(60)).Where(s => !s.IsOpen))
            History.Add(new HistoryRow(s));
    }

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(LoadAsync);

    [RelayCommand]
    private Task OpenAsync() => RunAsync(async () =>
    {
        // A blank field opens with a float of zero; text that does not parse throws before any
        // session is opened.
        if (!ImportService.TryParseDecimal(
                string.IsNullOrWhiteSpace(OpeningFloatText) ? "0" : OpeningFloatText, out var amount))
            throw new BusinessException("Fonds initial invalide.");
        await cash.OpenAsync(amount);
        // The field is cleared only after OpenAsync completes, so a failed open keeps what was
        // typed.
        OpeningFloatText = "";
        await LoadAsync();
    }, "Caisse ouverte.");

    [RelayCommand]
    private async Task AddExpenseAsync()
    {
        var amount = Dialogs.PromptNumber("Nouvelle dépense", "Montant sorti de la caisse.", $"Montant ({Currency})");
        // Cancelling either prompt stops here and records nothing.
        if (amount is null) return;
        var reason = Dialogs.Prompt("Nouvelle dépense", "Motif de la dépense.", "Motif");
        if (reason is null) return;

        await RunAsync(async () =>
        {
            await cash.AddExpenseAsync(amount.Value, reason);
            await LoadAsync();
        }, "Dépense enregistrée.");
    }

    [RelayCommand]
    private async Task CloseRegisterAsync()
    {
        if (Summary is null) return;
        // Totals are reloaded just before the close dialog opens so it sees current figures; it
        // stops if that reload failed or the session was closed in the meantime.
        if (!await RunAsync(LoadAsync) || Summary is null) return;

        var vm = App.Services.GetRequiredService<CashCloseViewModel>();
        vm.Init(Summary, Currency);
        // It carries on only when the dialog returned true and produced a closed summary.
        if (Dialogs.Show(vm) != true || vm.Closed is null) return;

        Toasts.Success("Caisse clôturée.");
        await RunAsync(LoadAsync);

        // The report uses vm.Closed because Summary is null once the reload sees no open session.
        if (vm.PrintReport) await PrintAsync(vm.Closed);
        if (vm.ExportPdf) await RunAsync(() => ExportAsync(vm.Closed));
    }

    [RelayCommand]
    private async Task ReprintAsync(CashSession? session)
    {
        CashSummary? s = null;
        // The lambda assigns s; printing happens only when RunAsync returns true and a summary was
        // fetched.
        if (await RunAsync(async () => s = await cash.SummaryAsync(session!.Id)) && s is not null)
            await PrintAsync(s);
    }

    [RelayCommand]
    private Task ExportSessionAsync(CashSession? session) => RunAsync(async () =>
    {
        var s = await cash.SummaryAsync(session!.Id);
        await ExportAsync(s);
    });

    // — Rapport (partagé par la clôture, la ré-impression et l'export) —

    private async Task PrintAsync(CashSummary s)
    {
        if (await printer.PrintSummaryAsync("RAPPORT DE CLÔTURE", ReportRows(s, Currency)))
            Toasts.Success("Rapport envoyé à l'imprimante.");
    }

    private async Task ExportAsync(CashSummary s)
    {
        // The suggested file name comes from the session's opening time in yyyyMMdd_HHmm form.
        var path = Dialogs.SaveFile("PDF (*.pdf)|*.pdf", $"cloture_caisse_{s.Session.OpenedAt:yyyyMMdd_HHmm}.pdf");
        if (path is null) return;

        var shop = (await settings.GetAsync()).ShopName;
        var expenses = new ExportService.Section("Dépenses", new[] { "Date", "Motif", "Montant" },
            s.Session.ExpensesList.OrderBy(e => e.CreatedAt)
                .Select(e => (IReadOnlyList<object?>)
                [e.CreatedAt.ToString("dd/MM/yyyy HH:mm"), e.Reason, Money.Format(e.Amount, Currency)])
                .ToList());

        // The PDF is written on a thread-pool thread, and the success toast appears only after it
        // finishes.
        await Task.Run(() => ExportService.ToPdf(path, shop, "Rapport de clôture de caisse",
            ReportRows(s, Currency), new[] { expenses }));
        Toasts.Success("Rapport PDF exporté.");
    }

    /// <summary>Lignes du rapport de clôture (imprimé sur ticket ou exporté en PDF).</summary>
    public static List<(string Label, string Value)> ReportRows(CashSummary s, string currency)
    {
        string M(decimal v) => Money.Format(v, currency);
        var session = s.Session;
        var rows = new List<(string, string)>
        {
            ("Ouverture", $"{session.OpenedAt:dd/MM/yyyy HH:mm}"),
            ("Ouverte par", session.OpenedBy?.DisplayName ?? "—")
        };
        // Closing time and closer appear only for sessions that have a ClosedAt value.
        if (session.ClosedAt is { } closedAt)
        {
            rows.Add(("Clôture", $"{closedAt:dd/MM/yyyy HH:mm}"));
            rows.Add(("Clôturée par", session.ClosedBy?.DisplayName ?? "—"));
        }
        // Refunds and expenses are shown with a leading minus because they are taken away from the
        // theoretical total.
        rows.AddRange(new[]
        {
            ("Nombre de ventes", s.SaleCount.ToString()),
            ("Fonds initial", M(session.OpeningFloat)),
            ("Ventes espèces", M(s.CashSales)),
            ("Paiements carte", M(s.CardSales)),
            ("Autres paiements", M(s.OtherSales)),
            ("Remboursements", "-" + M(s.Refunds)),
            ("Dépenses", "-" + M(s.Expenses)),
            ("TOTAL THÉORIQUE", M(s.ExpectedCash))
        });
        if (session.CountedCash is { } counted)
            rows.Add(("Montant compté", M(counted)));
        // Only a positive gap gets an added "+". For example, a difference of 500 becomes "+"
        // followed by the formatted 500, while zero and negative values get no added sign.
        if (session.Difference is { } diff)
            rows.Add(("ÉCART", (diff > 0 ? "+" : "") + M(diff)));
        if (!string.IsNullOrWhiteSpace(session.Notes))
            rows.Add(("Notes", session.Notes!));
        return rows;
    }

    public sealed record HistoryRow(CashSession Session)
    {
        /// <summary>
        /// When Difference is null, both comparisons are false, so a row is flagged neither short
        /// nor over.
        /// </summary>
        public bool IsShort => Session.Difference < 0;
        public bool IsOver => Session.Difference > 0;
    }
}
