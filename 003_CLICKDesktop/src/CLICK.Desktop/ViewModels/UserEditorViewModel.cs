/*
 * Edits an employee account inside a dialog. Load fills the role list and the permission check
 * boxes, either from an existing user or from defaults for a new one. Picking a role re-ticks the
 * boxes from that role's flags, and the user can then adjust them one by one. SaveAsync checks the
 * discount cap and the password, builds a UserInput, passes it to AuthService and closes the
 * dialog with a positive result once the save succeeds. The owner account keeps its stored
 * username, role, permissions, discount cap and active flag whatever the form shows.
 */
using System.Collections.ObjectModel;
using CLICK.Application;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CLICK.Desktop.ViewModels;

/// <summary>Case à cocher d'une permission.</summary>
public sealed partial class PermissionOption : ObservableObject
{
    public PermissionOption(Permission permission, string label)
    {
        Permission = permission;
        Label = label;
    }

    public Permission Permission { get; }
    public string Label { get; }

    [ObservableProperty] private bool _isChecked;

    /// <summary>
    /// A box is ticked only when every bit of its flag is present in selected, so a flag made of
    /// two bits needs both of them.
    /// </summary>
    public static ObservableCollection<PermissionOption> All(Permission selected)
        => new(PermissionCatalog.Items.Select(i => new PermissionOption(i.Permission, i.Label)
        { IsChecked = (selected & i.Permission) == i.Permission }));

    /// <summary>
    /// ORs the flags of the ticked boxes together, starting from None, so with nothing ticked the
    /// result is None.
    /// </summary>
    public static Permission Combine(IEnumerable<PermissionOption> options)
        => options.Where(o => o.IsChecked).Aggregate(Permission.None, (acc, o) => acc | o.Permission);
}

/// <summary>
/// Saisie d'un employé : identité, rôle modèle (qui pré-coche les permissions)
/// puis ajustement case par case.
/// </summary>
public sealed partial class UserEditorViewModel : DialogViewModelBase
{
    private readonly AuthService _auth;
    private User? _user;

    public UserEditorViewModel(AuthService auth)
    {
        _auth = auth;
    }

    public override string Title
        => _user is null ? "Nouvel employé" : _user.IsOwner ? "Compte propriétaire" : "Modifier l'employé";
    public override double DialogWidth => 760;

    public ObservableCollection<Role> Roles { get; } = [];
    public ObservableCollection<PermissionOption> Options { get; private set; } = [];

    public void Load(User? user, IEnumerable<Role> roles)
    {
        _user = user;
        // The owner role is offered only when editing the owner account, so a new user never sees
        // it.
        foreach (var r in roles.Where(r => r.Name != "Propriétaire" || (user?.IsOwner ?? false)))
            Roles.Add(r);
        // Options is rebuilt before any role is selected, so the role handler ticks these new
        // boxes.
        Options = PermissionOption.All(user?.Permissions ?? Permission.None);
        if (user is null)
        {
            // Assigning through the property runs OnSelectedRoleChanged, which replaces the empty
            // selection with the first role's permissions.
            SelectedRole = Roles.FirstOrDefault();
        }
        else
        {
            Username = user.Username;
            DisplayName = user.DisplayName;
            // With this format a cap of 12.5 shows as "12.5" and a cap of 10 shows as "10".
            MaxDiscountText = user.MaxDiscount.ToString("0.##");
            IsActive = user.IsActive;
            // Writing the field skips OnSelectedRoleChanged, so the user's own stored permissions
            // stay ticked rather than being reset to the role's, and the change is then announced
            // by hand.
            _selectedRole = Roles.FirstOrDefault(r => r.Id == user.RoleId);
            OnPropertyChanged(nameof(SelectedRole));
        }
    }

    public User? Saved { get; private set; }

    public bool IsNew => _user is null;
    public bool IsOwnerAccount => _user?.IsOwner ?? false;
    public bool CanEditRights => !IsOwnerAccount;
    public string PasswordHint => IsNew ? "Mot de passe *" : "Nouveau mot de passe (laisser vide = inchangé)";

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private Role? _selectedRole;
    [ObservableProperty] private string _maxDiscountText = "0";
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string? _error;

    partial void OnSelectedRoleChanged(Role? value)
    {
        // Un rôle modèle pré-coche les permissions, que l'utilisateur peut ensuite ajuster.
        if (value is null) return;
        foreach (var o in Options) o.IsChecked = (value.Permissions & o.Permission) == o.Permission;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        Error = null;
        // Rejects text that does not parse as well as negative values, while zero is accepted.
        if (!ImportService.TryParseDecimal(MaxDiscountText, out var maxDiscount) || maxDiscount < 0)
        { Error = "Plafond de remise invalide."; return; }
        // An empty password is refused only for a new user, and for an existing user it is passed
        // on as is.
        if (IsNew && string.IsNullOrEmpty(Password))
        { Error = "Le mot de passe est obligatoire."; return; }

        // For the owner, only the display name and password come from the form, and the active
        // flag is forced to true.
        var input = IsOwnerAccount
            ? new UserInput(_user!.Username, DisplayName, Password, _user.RoleId,
                _user.Permissions, _user.MaxDiscount, true)
            : new UserInput(Username, DisplayName, Password, SelectedRole?.Id,
                PermissionOption.Combine(Options), maxDiscount, IsActive);
        // A business error shows its own message, while any other error gets a prefix. IsBusy is
        // reset on every path, and the dialog stays open after a failure.
        try
        {
            IsBusy = true;
            // A null id means a new user.
            Saved = await _auth.SaveUserAsync(_user?.Id, input);
            Close(true);
        }
        catch (BusinessException ex) { Error = ex.Message; }
        catch (Exception ex) { Error = "Enregistrement impossible : " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand] private void Cancel() => Close(false);
}
