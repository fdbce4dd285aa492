/*
 * Holds the signed-in user and enforces permission checks against it. Listeners are notified
 * through Changed on every sign-in or sign-out.
 */
using CLICK.Domain;
namespace CLICK.Application;
public sealed class UserSession
{
    public User? Current { get; private set; }
    public event Action? Changed;
    public void SignIn(User user) { Current = user; Changed?.Invoke(); }
    public void SignOut() { Current = null; Changed?.Invoke(); }
    public bool Has(Permission p) => Current?.Has(p) == true;
    public User Require(Permission p)
    {
        var u = Current ?? throw new PermissionDeniedException("Aucun utilisateur connecté.");
        if (!u.Has(p))
        {
            // Uses the catalog label in the message, falling back to the permission's name when
            // the looked-up label is null.
            var label = PermissionCatalog.Items.FirstOrDefault(i => i.Permission == p).Label ?? p.ToString();
            throw new PermissionDeniedException($"Accès refusé : droit « {label} » requis.");
        }
        return u;
    }
    public User RequireOwner()
    {
        var u = Current ?? throw new PermissionDeniedException("Aucun utilisateur connecté.");
        if (!u.IsOwner) throw new PermissionDeniedException("Action réservée au propriétaire.");
        return u;
    }
}
