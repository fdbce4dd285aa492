/*
 * People and system records: roles, users, suppliers and customers sharing the Party fields, audit
 * entries, numbering counters and settings stored by key. A user carries its own permission flags
 * next to an optional role. The Has method checks only those own flags, unless the user is the
 * owner.
 */
namespace CLICK.Domain;

public class Role
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// A combination of Permission flags, as built by the role editor's checkboxes.
    /// </summary>
    public Permission Permissions { get; set; }
    public bool IsSystem { get; set; }
}

public class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public bool IsOwner { get; set; }
    public int? RoleId { get; set; }
    public Role? Role { get; set; }
    /// <summary>
    /// Has requires every bit of the argument: with Sell and Return set, Has(Sell | CancelSale) is
    /// false. IsOwner returns true whatever these flags are, and the role's flags are not
    /// consulted.
    /// </summary>
    public Permission Permissions { get; set; }
    public decimal MaxDiscount { get; set; }
    public bool IsActive { get; set; } = true;
    public int FailedLogins { get; set; }
    public DateTime? LockedUntil { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>Le propriétaire a tous les droits ; les autres, ceux qui leur sont cochés.</summary>
    public bool Has(Permission p) => IsOwner || (Permissions & p) == p;
}

/// <summary>Fournisseur ou client : mêmes coordonnées.</summary>
public abstract class Party
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Supplier and Customer add no members; they exist as separate types over the same Party fields.
/// </summary>
public class Supplier : Party;

public class Customer : Party;

/// <summary>Journal des actions.</summary>
public class AuditEntry
{
    public int Id { get; set; }
    public int? UserId { get; set; }
    public string Action { get; set; } = "";
    public string? Details { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>Compteur de numérotation (V2026, A2026, R2026…).</summary>
public class Counter
{
    /// <summary>
    /// A named counter holding its current value.
    /// </summary>
    public string Name { get; set; } = "";
    public int Value { get; set; }
}

/// <summary>Paramètre stocké par clé.</summary>
public class AppSetting
{
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}
