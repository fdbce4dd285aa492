/*
 * Loads the sales of a chosen period and search text into an observable list, and totals the
 * completed ones. Navigation fills the owner-only employee filter once, then loads. Changing the
 * period kind, the employee, or a custom date while in custom mode starts a reload that is not
 * awaited. Opening a sale loads a detail view model, shows it as a dialog and reloads the list if
 * the detail reports a change.
 */
using System.Collections.ObjectModel;
using CLICK.Application;
using CLICK.Desktop.Services;
using CLICK.Desktop.Views;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace CLICK.Desktop.ViewModels;

/// <summary>
/// Entrée du filtre employé de l'historique : <c>Id</c> vaut <c>null</c> pour « tous les employés ».
/// </summary>
public sealed record EmployeeFilter(int? Id, string Name);

/// <summary>
/// Historique des ventes sur une période jour/semaine/mois/personnalisée, avec recherche.
/// <see cref="Permission.SaleHistory"/> porte la page entière ; le filtre employé n'est transmis
/// que pour les propriétaires. Le détail d'une vente s'ouvre dans un dialogue.
/// </summary>
[RequiresPermission(Permission.SaleHistory)]
public sealed partial class HistoryViewModel(
    SaleService sales, AuthService auth, UserSession session) : ViewModelBase, INavigable
{
    public ObservableCollection<Sale> Sales { get; } = [];
    public ObservableCollection<EmployeeFilter> Employees { get; } = [];

    [ObservableProperty] private PeriodKind _kind;
    [ObservableProperty] private DateTime? _customFrom = DateTime.Today.AddDays(-7);
    [ObservableProperty] private DateTime? _customTo = DateTime.Today;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private EmployeeFilter? _employee;
    [ObservableProperty] private Sale? _selectedSale;
    [ObservableProperty] private decimal _total;
    [ObservableProperty] private string _periodLabel = "";

    public bool IsCustom => Kind == PeriodKind.Custom;
    public bool IsOwner => session.Current?.IsOwner == true;

    public async Task OnNavigatedToAsync(object? parameter)
    {
        // The list is filled only on the first visit, so later navigations keep the existing
        // entries and the current selection.
        if (IsOwner && Employees.Count == 0)
        {
            Employees.Add(new EmployeeFilter(null, "Tous les employés"));
            foreach (var u in await auth.ListUsersAsync())
                Employees.Add(new EmployeeFilter(u.Id, u.DisplayName));
            // Writing the backing field skips OnEmployeeChanged, which would start an extra load;
            // the view is notified by hand and LoadAsync below does the single load.
            _employee = Employees[0];
            OnPropertyChanged(nameof(Employee));
        }
        await LoadAsync();
    }

    // Un changement de période recharge d'emblée (boutons exclusifs) ;
    // les dates de l'intervalle rechargent en mode personnalisé.
    partial void OnKindChanged(PeriodKind value) { OnPropertyChanged(nameof(IsCustom)); _ = LoadAsync(); }
    partial void OnCustomFromChanged(DateTime? value) { if (IsCustom) _ = LoadAsync(); }
    partial void OnCustomToChanged(DateTime? value) { if (IsCustom) _ = LoadAsync(); }
    partial void OnEmployeeChanged(EmployeeFilter? value) => _ = LoadAsync();

    [RelayCommand]
    private Task LoadAsync() => RunAsync(async () =>
    {
        // A lifted comparison with a null date is false, so a missing bound passes this check.
        if (IsCustom && CustomFrom > CustomTo)
            throw new BusinessException("La date de début doit précéder la date de fin.");

        var period = ReportPeriod.For(Kind, DateTime.Now, CustomFrom, CustomTo);
        // Non-owners always send a null employee id, whatever Employee holds.
        var rows = await sales.SearchAsync(period.From, period.To, SearchText,
            IsOwner ? Employee?.Id : null);

        Sales.Clear();
        foreach (var s in rows) Sales.Add(s);
        // Only completed sales count: rows of 10 (completed) and 5 (any other status) list both
        // but give a total of 10.
        Total = rows.Where(s => s.Status == SaleStatus.Completed).Sum(s => s.Total);
        PeriodLabel = period.Label;
    });

    [RelayCommand]
    private async Task OpenAsync(Sale? sale)
    {
        if (sale is null) return;
        var vm = App.Services.GetRequiredService<SaleDetailViewModel>();
        // When RunAsync returns false, no dialog is shown.
        if (!await RunAsync(() => vm.LoadAsync(sale.Id))) return;
        Dialogs.Show(vm);
        if (vm.Changed) await LoadAsync();
    }
}
