/*
 * Role editor dialog. Load sets the name and builds one checkbox option per permission from the
 * role's flags; a new role starts with none checked. Save combines the checked options back into
 * flags and passes them to SaveRoleAsync with the id, which is null for a new role. A business
 * error is shown in Error and the dialog stays open.
 */
using System.Collections.ObjectModel;
using CLICK.Application;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CLICK.Desktop.ViewModels;

/// <summary>Création / modification d'un rôle : nom et droits cochés.</summary>
public sealed partial class RoleEditorViewModel(AuthService auth) : DialogViewModelBase
{
    /// <summary>
    /// Null while creating a role; this also drives the title.
    /// </summary>
    private int? _id;

    public override string Title => _id is null ? "Nouveau rôle" : "Modifier le rôle";
    public override double DialogWidth => 560;

    /// <summary>
    /// Replaced on each Load rather than refilled, so Load raises the change for it by hand.
    /// </summary>
    public ObservableCollection<PermissionOption> Options { get; private set; } = [];

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string? _error;

    public void Load(Role? role)
    {
        _id = role?.Id;
        Name = role?.Name ?? "";
        Options = PermissionOption.All(role?.Permissions ?? Permission.None);
        OnPropertyChanged(nameof(Options));
        OnPropertyChanged(nameof(Title));
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        Error = null;
        // The flags are recombined from the current checkboxes at save time, so no separate state
        // has to be kept.
        try { await auth.SaveRoleAsync(_id, Name, PermissionOption.Combine(Options)); }
        catch (BusinessException ex) { Error = ex.Message; return; }
        Close(true);
    });

    [RelayCommand] private void Cancel() => Close(false);
}
