/*
 * Lets the owner manage employee accounts and roles. Navigating here loads users and roles only
 * when the current user is the owner, and shows an error toast otherwise. User and role editors
 * open as dialogs. A dialog closed with true shows a success toast and reloads both lists.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CLICK.Application;
using CLICK.Desktop.Services;
using CLICK.Domain;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace CLICK.Desktop.ViewModels;

/// <summary>Gestion des employés et des rôles.</summary>
public sealed partial class EmployeesViewModel : ViewModelBase, INavigable
{
    private readonly AuthService auth;
    private readonly UserSession session;

    /// <summary>Utilisateurs.</summary>
    public ObservableCollection<User> Users { get; } = [];

    /// <summary>Rôles.</summary>
    public ObservableCollection<Role> Roles { get; } = [];

    /// <summary>Vrai si l'utilisateur connecté est le propriétaire.</summary>
    public bool IsOwner => session.Current?.IsOwner ?? false;

    /// <summary>Constructeur.</summary>
    public EmployeesViewModel(AuthService auth, UserSession session)
    {
        this.auth = auth;
        this.session = session;
    }

    /// <inheritdoc/>
    public Task OnNavigatedToAsync(object? parameter)
    {
        // A non-owner gets only a toast, and both lists stay as they were.
        if (!IsOwner)
        {
            Toasts.Error("Accès réservé au propriétaire.");
            return Task.CompletedTask;
        }
        return LoadAsync();
    }

    /// <summary>Charge employés et rôles.</summary>
    [RelayCommand]
    private Task LoadAsync() => RunAsync(async () =>
    {
        // Both lists are fetched before either collection is cleared, so a failure in either call
        // leaves both lists unchanged.
        var users = await auth.ListUsersAsync();
        var roles = await auth.ListRolesAsync();
        Users.Clear();
        foreach (var u in users) Users.Add(u);
        Roles.Clear();
        foreach (var r in roles) Roles.Add(r);
    });

    /// <summary>Nouvel employé.</summary>
    [RelayCommand]
    private Task NewUserAsync() => EditUserAsync(null);

    /// <summary>Modifie un employé.</summary>
    [RelayCommand]
    private async Task EditUserAsync(User? user)
    {
        // The owner check is repeated here because this command does not go through
        // OnNavigatedToAsync.
        if (!IsOwner) return;
        var vm = App.Services.GetRequiredService<UserEditorViewModel>();
        // The current Roles collection is handed to the editor along with the user, or null for a
        // new employee.
        vm.Load(user, Roles);
        if (Dialogs.Show(vm) != true) return;
        // A dialog result of true is taken to mean the editor saved. This method does not save
        // anything itself.
        Toasts.Success(user is null ? "Employé créé." : "Employé enregistré.");
        await LoadAsync();
    }

    /// <summary>Nouveau rôle.</summary>
    [RelayCommand]
    private Task NewRoleAsync() => EditRoleAsync(null);

    /// <summary>Modifie un rôle.</summary>
    [RelayCommand]
    private async Task EditRoleAsync(Role? role)
    {
        if (!IsOwner) return;
        // The check matches the role's name, not its IsSystem flag, so any role with exactly this
        // name is refused.
        if (role?.Name == "Propriétaire")
        {
            Toasts.Warning("Le rôle Propriétaire n'est pas modifiable.");
            return;
        }
        var vm = App.Services.GetRequiredService<RoleEditorViewModel>();
        vm.Load(role);
        if (Dialogs.Show(vm) != true) return;
        Toasts.Success("Rôle enregistré.");
        await LoadAsync();
    }

    /// <summary>Supprime un rôle personnalisé.</summary>
    [RelayCommand]
    private async Task DeleteRoleAsync(Role role)
    {
        // System roles are ignored silently, with no message and no ownership check.
        if (role.IsSystem) return;
        if (!Dialogs.Confirm("Supprimer le rôle", $"Supprimer le rôle « {role.Name} » ?", "Supprimer", danger: true)) return;
        // The lists reload only when RunAsync reports that the delete succeeded.
        if (await RunAsync(() => auth.DeleteRoleAsync(role.Id), "Rôle supprimé.")) await LoadAsync();
    }
}
