/*
 * Loads a sales report for the chosen period and turns it into one revenue value and one label per
 * day for a trend chart. It can also export the same report to Excel or PDF. Changing the period
 * kind always reloads. Changing a custom date reloads only while the custom kind is selected. Each
 * load replaces Report and both daily lists, and raises change notice for ShowProfit by hand
 * because it is derived from Report. Exports use the report from the last load and do nothing
 * until one exists.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CLICK.Application;
using CLICK.Desktop.Services;
using CLICK.Domain;

namespace CLICK.Desktop.ViewModels;

/// <summary>Rapports de ventes sur n'importe quelle période, avec exports Excel et PDF.</summary>
[RequiresPermission(Permission.ReportsView)]
public sealed partial class ReportsViewModel : ViewModelBase, INavigable
{
    /// <summary>
    /// French culture is used for chart labels, counts and export dates, so the output does not
    /// depend on the machine's culture.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private readonly ReportService reportService;
    private readonly SettingsService settingsService;

    [ObservableProperty] private PeriodKind kind = PeriodKind.Month;
    /// <summary>
    /// The default custom range runs from 30 days ago to today. Edits to either date trigger a
    /// reload only while Kind is Custom.
    /// </summary>
    [ObservableProperty] private DateTime? customFrom = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime? customTo = DateTime.Today;
    [ObservableProperty] private SalesReport? report;

    /// <summary>Valeurs et étiquettes du graphique de tendance (une entrée par jour).</summary>
    [ObservableProperty] private IReadOnlyList<decimal> dailyValues = [];
    [ObservableProperty] private IReadOnlyList<string> dailyLabels = [];

    public ReportsViewModel(ReportService reports, SettingsService settings)
    {
        reportService = reports;
        settingsService = settings;
    }

    /// <summary>Vrai quand la période personnalisée est sélectionnée.</summary>
    public bool IsCustom => Kind == PeriodKind.Custom;

    /// <summary>Marges visibles : le rapport les fournit avec le droit correspondant.</summary>
    public bool ShowProfit => Report?.GrossProfit is not null;

    public Task OnNavigatedToAsync(object? parameter) => LoadAsync();

    partial void OnKindChanged(PeriodKind value)
    {
        OnPropertyChanged(nameof(IsCustom));
        // The load is started without being awaited here, and its task is discarded.
        _ = LoadAsync();
    }

    partial void OnCustomFromChanged(DateTime? value)
    {
        if (IsCustom) _ = LoadAsync();
    }

    partial void OnCustomToChanged(DateTime? value)
    {
        if (IsCustom) _ = LoadAsync();
    }

    [RelayCommand]
    private Task LoadAsync() => RunAsync(async () =>
    {
        // This is a lifted comparison: if either date is null it yields false, so the check passes
        // and the period is still built.
        if (IsCustom && CustomFrom > CustomTo)
            throw new BusinessException("La date de début doit précéder la date de fin.");

        // The current time and both custom dates are passed whatever the kind is.
        var period = ReportPeriod.For(Kind, DateTime.Now, CustomFrom, CustomTo);
        var value = await reportService.BuildAsync(period);
        Report = value;

        DailyValues = value.Daily.Select(d => d.Revenue).ToList();
        // Étiquettes abrégées : intitulé de jour pour une semaine, jour/mois sinon.
        var fmt = value.Daily.Count <= 7 ? "ddd dd" : "dd/MM";
        DailyLabels = value.Daily.Select(d => d.Day.ToString(fmt, Fr)).ToList();

        // ShowProfit is computed from Report, so its change must be announced after Report is
        // replaced.
        OnPropertyChanged(nameof(ShowProfit));
    });

    [RelayCommand]
    private Task ExportExcelAsync() => ExportAsync(pdf: false);

    [RelayCommand]
    private Task ExportPdfAsync() => ExportAsync(pdf: true);

    private async Task ExportAsync(bool pdf)
    {
        // Exporting needs a loaded report; without one the command returns at once.
        if (Report is not { } r) return;

        // The end date printed is the day before Period.To, so a To at the start of a month prints
        // the last day of the previous month.
        var title = "Rapport " + r.Period.From.ToString("yyyy-MM-dd") + " au " + r.Period.To.AddDays(-1).ToString("yyyy-MM-dd");
        var path = pdf
            ? Dialogs.SaveFile("Document PDF (*.pdf)|*.pdf", title + ".pdf")
            : Dialogs.SaveFile("Classeur Excel (*.xlsx)|*.xlsx", title + ".xlsx");
        // A cancelled save dialog gives null and ends the export before any work starts.
        if (path is null) return;

        await RunAsync(async () =>
        {
            var heading = "Rapport des ventes — " + r.Period.Label;
            var summary = Summary(r);
            var sections = Sections(r);
            var shop = (await settingsService.GetAsync()).ShopName;
            // Heading, rows and shop name are all prepared before Task.Run, so only the file
            // writing runs on the thread pool.
            await Task.Run(() =>
            {
                // Only the PDF export receives the shop name.
                if (pdf) ExportService.ToPdf(path, shop, heading, summary, sections);
                else ExportService.ToExcel(path, heading, summary, sections);
            });
        }, "Rapport exporté.");
    }

    /// <summary>
    /// The profit and cost rows are spread in only when the report carries them. Without them, the
    /// list has two fewer rows.
    /// </summary>
    private static List<(string Label, string Value)> Summary(SalesReport r) =>
    [
        ("Période", r.Period.Label),
        ("Chiffre d'affaires net", Money.Format(r.NetRevenue, "DA")),
        ("Ventes brutes", Money.Format(r.GrossSales, "DA")),
        ("Nombre de ventes", r.SalesCount.ToString(Fr)),
        ("Panier moyen", Money.Format(r.AverageTicket, "DA")),
        ("Remises", Money.Format(r.Discounts, "DA")),
        ("Remboursements", Money.Format(r.Refunds, "DA")),
        .. r.GrossProfit is { } profit
            ? new[] { ("Bénéfice brut", Money.Format(profit, "DA")) }
            : Array.Empty<(string, string)>(),
        .. r.CostOfGoods is { } cost
            ? new[] { ("Coût des marchandises", Money.Format(cost, "DA")) }
            : Array.Empty<(string, string)>(),
        ("Achats", Money.Format(r.Purchases, "DA")),
        ("Retours", r.ReturnsCount.ToString(Fr)),
        ("Annulations", r.CancellationsCount.ToString(Fr)),
        ("Valeur du stock", Money.Format(r.StockValue, "DA"))
    ];

    private static List<ExportService.Section> Sections(SalesReport r)
    {
        // One non-null test on GrossProfit decides both the extra header and the extra cell in
        // every product row, which keeps the header and the rows the same width.
        var withProfit = r.GrossProfit is not null;
        var sections = new List<ExportService.Section>
        {
            new("Produits les plus vendus",
                withProfit
                    ? ["Désignation", "Quantité", "CA", "Bénéfice"]
                    : ["Désignation", "Quantité", "CA"],
                r.TopProducts.Select(p => (IReadOnlyList<object>)(withProfit
                    ? [p.Name, p.Quantity, p.Revenue, p.Profit]
                    : [p.Name, p.Quantity, p.Revenue])).ToList()),
            new("Performance des vendeurs",
                ["Nom", "Ventes", "CA", "Annulations", "Retours"],
                r.Employees.Select(e => (IReadOnlyList<object>)[
                    e.Name, e.SalesCount, e.Revenue, e.Cancellations, e.Returns]).ToList()),
        };

        // The daily trend section is inserted at the front only when there are days, giving the
        // order trend, top products, then employees.
        if (r.Daily.Count > 0)
            sections.Insert(0, new ExportService.Section(
                "Évolution du chiffre d'affaires",
                ["Date", "CA"],
                r.Daily.Select(d => (IReadOnlyList<object>)[d.Day.ToString("dd/MM/yyyy", Fr), d.Revenue]).ToList()));

        return sections;
    }
}
