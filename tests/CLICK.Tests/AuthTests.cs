/*
 * Tests AuthService sign-in, lockout, password change, and user and role management. Through
 * IAsyncLifetime, each test gets fresh test data signed in as the owner "patron" with password
 * "secret1", and it is disposed afterwards. Emp builds a UserInput whose display name equals the
 * username, with password "pass1" and the Sell right unless stated otherwise.
 */
using CLICK.Application;
using CLICK.Domain;

namespace CLICK.Tests;

public class AuthTests : IAsyncLifetime
{
    private TestData data = null!;
    private AuthService auth = null!;

    public async Task InitializeAsync() => auth = (data = await TestData.OwnerAsync()).Get<AuthService>();

    public Task DisposeAsync() { data.Dispose(); return Task.CompletedTask; }

    private static Task Refused(Func<Task> act) => Assert.ThrowsAsync<BusinessException>(act);

    private static UserInput Emp(string name, string? pwd = "pass1", int? role = null, Permission rights = Permission.Sell) =>
        new(name, name, pwd, role, rights, 0, true);

    [Fact]
    public async Task Owner_is_created_once_and_signed_in()
    {
        Assert.True(data.Get<UserSession>().Current!.IsOwner);
        // An owner already exists, so a second owner creation is refused.
        await Refused(() => auth.CreateOwnerAsync("autre", "", "secret1"));
    }

    [Fact]
    public async Task Five_wrong_passwords_lock_the_account_for_a_while()
    {
        async Task Fail(int n, string pwd = "bad")
        {
            // Each wrong attempt must be refused on its own.
            for (var i = 0; i < n; i++) await Refused(() => auth.LoginAsync("patron", pwd));
        }
        await Fail(4);
        await auth.LoginAsync("patron", "secret1"); // 4 do not lock; success resets
        await Fail(4);
        await auth.LoginAsync("patron", "secret1");
        // Five failures in a row lock the account, so the correct password is refused next.
        await Fail(5);
        await Fail(1, "secret1");
        // After 61 seconds on the test clock the lock is over and the correct password works
        // again.
        data.Clock.Advance(TimeSpan.FromSeconds(61));
        await auth.LoginAsync("patron", "secret1");
    }

    [Fact]
    public async Task Changing_own_password_needs_the_current_one()
    {
        await Refused(() => auth.ChangeOwnPasswordAsync("bad", "nouveau"));
        // The current password is right, but the three-character new one is refused; the
        // seven-character "nouveau" passes below.
        await Refused(() => auth.ChangeOwnPasswordAsync("secret1", "abc"));
        await auth.ChangeOwnPasswordAsync("secret1", "nouveau");
        await Refused(() => auth.LoginAsync("patron", "secret1"));
        await auth.LoginAsync("patron", "nouveau");
    }

    [Fact]
    public async Task Owner_saves_and_lists_employees()
    {
        var ali = await auth.SaveUserAsync(null, Emp("ali"));
        // A duplicate username is refused, and a new user without a password is refused.
        await Refused(() => auth.SaveUserAsync(null, Emp("ali")));
        await Refused(() => auth.SaveUserAsync(null, Emp("sara", null)));
        // The list keeps the owner first, then employees in creation order.
        Assert.Equal(new[] { "patron", "ali" }, (await auth.ListUsersAsync()).Select(u => u.Username));

        // Saving an existing user with a null password keeps the old one, which the login below
        // proves.
        await auth.SaveUserAsync(ali.Id, Emp("ali", null, rights: Permission.ManageProducts)); // password kept
        Assert.Equal(Permission.ManageProducts, (await auth.LoginAsync("ali", "pass1")).Permissions);
        // The login above switched the session to ali, whose ManageProducts right alone does not
        // allow listing users.
        await Assert.ThrowsAsync<PermissionDeniedException>(auth.ListUsersAsync);
    }

    [Fact]
    public async Task Roles_are_saved_and_deleted_unless_system_or_used()
    {
        var system = await auth.ListRolesAsync();
        var role = await auth.SaveRoleAsync(null, "Vendeur", Permission.Sell);
        await auth.SaveRoleAsync(role.Id, "Vendeur", Permission.Return);
        await Refused(() => auth.SaveRoleAsync(null, "Vendeur", Permission.Sell));
        // The first system role cannot be edited, and the second cannot be deleted.
        await Refused(() => auth.SaveRoleAsync(system[0].Id, "Chef", Permission.Sell)); // Propriétaire
        await Refused(() => auth.DeleteRoleAsync(system[1].Id));
        var used = await auth.SaveRoleAsync(null, "Aide", Permission.Sell);
        await auth.SaveUserAsync(null, Emp("ali", role: used.Id));
        // A role assigned to a user cannot be deleted, but the unused "Vendeur" can, so the net
        // count grows by one ("Aide").
        await Refused(() => auth.DeleteRoleAsync(used.Id));
        await auth.DeleteRoleAsync(role.Id);
        Assert.Equal(system.Count + 1, (await auth.ListRolesAsync()).Count);
    }

    [Fact]
    public async Task Employee_rights_come_from_permissions_not_role()
    {
        var roles = await auth.ListRolesAsync();
        var cashier = roles.First(r => r.Name == "Caissier").Id; // can sell
        await auth.SaveUserAsync(null, Emp("ali", role: cashier, rights: Permission.ManageProducts));
        await auth.SaveUserAsync(null, Emp("sami", rights: roles.First(r => r.Name == "Responsable stock").Permissions));
        await auth.SaveUserAsync(null, Emp("nora"));
        await data.ProductAsync("Savon", 1, 2);
        var catalog = data.Get<CatalogService>();
        // Both the permissions copied from "Responsable stock" and the default Sell right allow
        // searching the catalogue.
        foreach (var viewer in new[] { "sami", "nora" }) // « Consulter le catalogue » ou « Vendre »
        {
            await auth.LoginAsync(viewer, "pass1");
            Assert.Single(await catalog.SearchProductsAsync());
        }
        var me = await auth.LoginAsync("ali", "pass1");
        // ali holds ManageProducts, yet Has is false for Sell|ManageProducts, so Has requires
        // every flag given. The Caissier role adds no rights.
        Assert.False(me.Has(Permission.Sell | Permission.ManageProducts));
        await Assert.ThrowsAsync<PermissionDeniedException>(() => catalog.SearchProductsAsync());
    }
}
