/*
 * Menus and route access per kind of business and role (MenuRegistry): the kind isolation the
 * desktop SelfTest expects, what roles below manager may not open, and the role ranks and labels.
 */
using WelraRex.Core.Navigation;

namespace WelraRex.Tests;

public class MenuRegistryTests
{
    [Theory]
    [InlineData("general", "r-floor", false)]
    [InlineData("general", "r-kds", false)]
    [InlineData("pharmacy", "r-floor", false)]
    [InlineData("pharmacy", "r-kds", false)]
    [InlineData("restaurant", "r-floor", true)]
    [InlineData("restaurant", "r-kds", true)]
    [InlineData("bida", "b-floor", true)]
    [InlineData("bida", "r-kds", false)]
    [InlineData("general", "settings", true)]
    [InlineData("restaurant", "settings", true)]
    [InlineData("bida", "settings", true)]
    [InlineData("pharmacy", "p-settings", true)]
    [InlineData("pharmacy", "settings", false)]
    public void Owner_sees_only_the_routes_of_the_kind(string kind, string route, bool allowed)
    {
        Assert.Equal(allowed, MenuRegistry.CanAccess(kind, "owner", route));
        Assert.Equal(allowed, MenuRegistry.MenusFor(kind, "owner").Any(m => m.Route == route));
    }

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
        Assert.Equal("general", MenuRegistry.NormalizeVertical(null));
        Assert.Equal("pharmacy", MenuRegistry.NormalizeVertical("Pharmacy"));
        Assert.False(MenuRegistry.CanAccess("general", "owner", "no-such-page"));
    }

    [Fact]
    public void Fresh_menus_compare_equal_so_the_sidebar_can_select_from_them()
    {
        Assert.Equal(MenuRegistry.MenusFor("bida", "owner")[1], MenuRegistry.MenusFor("bida", "owner")[1]);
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
        Assert.Equal(manages, MenuRegistry.RoleRank(role) >= 4);
    }

    [Theory]
    [InlineData("manager", "Quản lý")]
    [InlineData("accountant", "Kế toán")]
    [InlineData("cashier", "Thu ngân")]
    [InlineData("warehouse_staff", "Nhân viên kho")]
    [InlineData("staff", "Nhân viên")]
    public void Role_labels_match_the_staff_page(string role, string label)
    {
        Assert.Equal(label, MenuRegistry.RoleDisplayName(role));
    }
}
