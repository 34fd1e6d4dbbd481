/*
 * Menus and route access per role (MenuRegistry): what roles below manager may not open, unknown
 * kinds and routes, and the rank that makes a manager.
 */
using WelraRex.Core.Navigation;

namespace WelraRex.Tests;

/// <summary>
/// Each row checks that CanAccess and the built menu agree: a route is allowed exactly when a menu
/// entry for it exists.
/// </summary>
public class MenuRegistryTests
{
    [Theory]
    [InlineData("general", "cashier", "reports", false)]
    [InlineData("general", "cashier", "sales", true)]
    [InlineData("general", "warehouse_staff", "sales", false)]
    [InlineData("general", "warehouse_staff", "wh-check", true)]
    [InlineData("general", "staff", "staff-accounts", false)]
    [InlineData("general", "manager", "staff-accounts", true)]
    [InlineData("bida", "staff", "b-setup", false)]
    [InlineData("restaurant", "accountant", "money", true)]
    [InlineData("pharmacy", "cashier", "p-pos", true)]
    [InlineData("pharmacy", "cashier", "p-controlled", false)]
    public void Roles_below_manager_open_only_their_work(string kind, string role, string route, bool allowed)
    {
        Assert.Equal(allowed, MenuRegistry.CanAccess(kind, role, route));
        Assert.Equal(allowed, MenuRegistry.MenusFor(kind, role).Any(m => m.Route == route));
    }

    [Fact]
    public void Unknown_kind_is_general_and_unknown_route_is_refused()
    {
        // A null kind becomes general. "Pharmacy" shows that the normalization is
        // case-insensitive.
        Assert.Equal("general", MenuRegistry.NormalizeVertical(null));
        Assert.Equal("pharmacy", MenuRegistry.NormalizeVertical("Pharmacy"));
        // Even owner is refused a route that no kind's menu defines.
        Assert.False(MenuRegistry.CanAccess("general", "owner", "no-such-page"));
    }

    [Theory]
    [InlineData("admin", true)]
    [InlineData("owner", true)]
    [InlineData("manager", true)]
    [InlineData("accountant", false)]
    [InlineData("cashier", false)]
    [InlineData("warehouse_staff", false)]
    [InlineData("staff", false)]
    [InlineData("unknown", false)]
    public void Rank_four_and_above_is_manager_owner_admin(string role, bool manages)
    {
        // Only the threshold is pinned. Roles must sit at rank 4 or above exactly when they
        // manage, and an unknown role falls below 4.
        Assert.Equal(manages, MenuRegistry.RoleRank(role) >= 4);
    }
}
