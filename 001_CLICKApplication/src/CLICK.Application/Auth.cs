/*
 * Manages accounts and roles. It covers one-time owner creation, password login with a temporary
 * lockout, changing your own password, and owner-only maintenance of users and roles. Each public
 * method opens its own context through DbAsync and saves once at the end, so a BusinessException
 * thrown before SaveChangesAsync stores nothing. Most changes also add an entry through db.Audit.
 * LoginAsync and Logout set and clear the Session user, which ChangeOwnPasswordAsync and the
 * RequireOwner checks then read, so those methods depend on an earlier successful login.
 */
using CLICK.Domain;
using CLICK.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace CLICK.Application;

/// <summary>
/// Password may be null or empty when editing, and then the stored hash is kept. It is required
/// when creating. RoleId, Permissions and IsActive are ignored when the edited account is the
/// owner.
/// </summary>
public record UserInput(string Username, string DisplayName, string? Password, int? RoleId,
    Permission Permissions, decimal MaxDiscount, bool IsActive);

public sealed class AuthService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c) : ServiceBase(f, s, c)
{
    /// <summary>
    /// This many consecutive wrong passwords lock the account for one minute and reset the counter.
    /// </summary>
    public const int MaxFailedLogins = 5;

    public async Task<bool> HasOwnerAsync()
    {
        await using var db = await DbAsync();
        return await db.Users.AnyAsync(u => u.IsOwner);
    }

    public async Task<User> CreateOwnerAsync(string username, string displayName, string password)
    {
        await using var db = await DbAsync();
        // This guard makes owner creation happen only once. HasOwnerAsync lets a caller check
        // beforehand.
        if (await db.Users.AnyAsync(u => u.IsOwner)) throw new BusinessException("Le propriétaire existe déjà.");
        ValidatePassword(password);
        // FirstAsync throws if no role named "Propriétaire" exists.
        var owner = await db.Roles.FirstAsync(r => r.Name == "Propriétaire");
        var user = new User
        {
            Username = Required(username, "Nom d'utilisateur"), DisplayName = string.IsNullOrWhiteSpace(displayName) ? username.Trim() : displayName.Trim(),
            PasswordHash = PasswordHasher.Hash(password), IsOwner = true, RoleId = owner.Id, Permissions = Permission.All,
            MaxDiscount = 0, CreatedAt = Now
        };
        db.Users.Add(user);
        db.Audit(null, "Création propriétaire", user.Username, Now);
        await db.SaveChangesAsync();
        return user;
    }

    public async Task<User> LoginAsync(string username, string password)
    {
        await using var db = await DbAsync();
        var user = await db.Users.Include(u => u.Role).FirstOrDefaultAsync(u => u.Username == username.Trim());
        // Unknown and inactive accounts get the same message as a wrong password.
        if (user is null || !user.IsActive) throw new BusinessException("Identifiants incorrects.");
        // The lock is checked before the password, so attempts during the lock neither count nor
        // extend it.
        if (user.LockedUntil is { } until && until > Now)
            throw new BusinessException($"Compte bloqué jusqu'à {until:HH:mm:ss} après trop d'essais.");
        if (!PasswordHasher.Verify(password, user.PasswordHash))
        {
            // For example, the fifth wrong password in a row raises the counter to 5. That sets
            // LockedUntil to Now plus one minute and resets the counter to 0, so five more
            // failures are allowed once the lock expires.
            user.FailedLogins++;
            if (user.FailedLogins >= MaxFailedLogins)
            {
                user.LockedUntil = Now.AddMinutes(1);
                user.FailedLogins = 0;
            }
            db.Audit(user.Id, "Échec connexion", null, Now);
            // The failure is saved before throwing, so the counter and lock persist across calls.
            await db.SaveChangesAsync();
            throw new BusinessException("Identifiants incorrects.");
        }
        // A successful login clears any earlier failures and lock.
        user.FailedLogins = 0;
        user.LockedUntil = null;
        user.LastLoginAt = Now;
        db.Audit(user.Id, "Connexion", null, Now);
        await db.SaveChangesAsync();
        // The session is signed in only after the login state has been saved.
        Session.SignIn(user);
        return user;
    }

    public void Logout() => Session.SignOut();

    public async Task ChangeOwnPasswordAsync(string current, string next)
    {
        // The user row is reloaded by id so that the hash is checked and replaced within this
        // context.
        var me = Session.Current ?? throw new PermissionDeniedException("Aucun utilisateur connecté.");
        await using var db = await DbAsync();
        var user = await db.Users.FirstAsync(u => u.Id == me.Id);
        if (!PasswordHasher.Verify(current, user.PasswordHash)) throw new BusinessException("Mot de passe actuel incorrect.");
        ValidatePassword(next);
        user.PasswordHash = PasswordHasher.Hash(next);
        db.Audit(user.Id, "Changement mot de passe", null, Now);
        await db.SaveChangesAsync();
    }

    public async Task<List<User>> ListUsersAsync()
    {
        Session.RequireOwner();
        await using var db = await DbAsync();
        return await db.Users.Include(u => u.Role).OrderByDescending(u => u.IsOwner).ThenBy(u => u.Username).ToListAsync();
    }

    public async Task<User> SaveUserAsync(int? id, UserInput input)
    {
        var owner = Session.RequireOwner();
        await using var db = await DbAsync();
        var username = Required(input.Username, "Nom d'utilisateur");
        // Your own row is excluded so an edit can keep its username. For a new user (id null) the
        // comparison uses 0.
        if (await db.Users.AnyAsync(u => u.Username == username && u.Id != (id ?? 0)))
            throw new BusinessException("Ce nom d'utilisateur existe déjà.");
        NonNegative(input.MaxDiscount, "Plafond de remise");
        User user;
        if (id is null)
        {
            // The password is required only for new accounts.
            if (string.IsNullOrEmpty(input.Password)) throw new BusinessException("Le mot de passe est obligatoire.");
            user = new User { CreatedAt = Now };
            db.Users.Add(user);
        }
        else
        {
            user = await db.Users.FirstOrDefaultAsync(u => u.Id == id) ?? throw new BusinessException("Utilisateur introuvable.");
            if (user.IsOwner && !input.IsActive) throw new BusinessException("Le compte propriétaire ne peut pas être désactivé.");
        }
        // An empty password on edit keeps the existing hash. A non-empty one must pass the same
        // length rule as elsewhere.
        if (!string.IsNullOrEmpty(input.Password))
        {
            ValidatePassword(input.Password);
            user.PasswordHash = PasswordHasher.Hash(input.Password);
        }
        user.Username = username;
        user.DisplayName = string.IsNullOrWhiteSpace(input.DisplayName) ? username : input.DisplayName.Trim();
        // The owner's role, permissions and active flag are left as CreateOwnerAsync set them. Its
        // names and MaxDiscount are still updated.
        if (!user.IsOwner)
        {
            user.RoleId = input.RoleId;
            user.Permissions = input.Permissions;
            user.IsActive = input.IsActive;
        }
        user.MaxDiscount = input.MaxDiscount;
        db.Audit(owner.Id, id is null ? "Création employé" : "Modification employé", username, Now);
        await db.SaveChangesAsync();
        return user;
    }

    public async Task<List<Role>> ListRolesAsync()
    {
        await using var db = await DbAsync();
        return await db.Roles.OrderBy(r => r.Id).ToListAsync();
    }

    public async Task<Role> SaveRoleAsync(int? id, string name, Permission permissions)
    {
        var owner = Session.RequireOwner();
        await using var db = await DbAsync();
        name = Required(name, "Nom du rôle");
        if (await db.Roles.AnyAsync(r => r.Name == name && r.Id != (id ?? 0)))
            throw new BusinessException("Ce rôle existe déjà.");
        // Editing uses FirstAsync, which throws if the id does not exist.
        var role = id is null ? db.Roles.Add(new Role()).Entity : await db.Roles.FirstAsync(r => r.Id == id);
        // This check blocks renaming or changing the permissions of the existing owner role.
        if (role.Name == "Propriétaire") throw new BusinessException("Le rôle Propriétaire n'est pas modifiable.");
        role.Name = name;
        role.Permissions = permissions;
        db.Audit(owner.Id, "Rôle enregistré", name, Now);
        await db.SaveChangesAsync();
        return role;
    }

    public async Task DeleteRoleAsync(int id)
    {
        Session.RequireOwner();
        await using var db = await DbAsync();
        var role = await db.Roles.FirstAsync(r => r.Id == id);
        // System roles are refused first. A role still assigned to any user is refused next, so
        // users never reference a deleted role.
        if (role.IsSystem) throw new BusinessException("Les rôles prédéfinis ne peuvent pas être supprimés.");
        if (await db.Users.AnyAsync(u => u.RoleId == id)) throw new BusinessException("Ce rôle est attribué à des employés.");
        db.Roles.Remove(role);
        await db.SaveChangesAsync();
    }

    private static void ValidatePassword(string password)
    {
        // The only rule is a minimum length: "abcd" passes and "abc" is rejected.
        if (password.Length < 4) throw new BusinessException("Le mot de passe doit contenir au moins 4 caractères.");
    }
}
