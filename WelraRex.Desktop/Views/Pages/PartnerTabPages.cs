/*
 * The one-tab partner pages that the bida and restaurant menus open: each is a PartnersPage pinned
 * through ForcedTab to its customers (0) or suppliers (1) list.
 */
using WelraRex.Core.Services;

namespace WelraRex.Desktop.Views.Pages;

public sealed class BidaCustomersPage : PartnersPage
{
    public BidaCustomersPage(SessionService s) : base(s) { }
    protected override int ForcedTab => 0;
}

public sealed class BidaSuppliersPage : PartnersPage
{
    public BidaSuppliersPage(SessionService s) : base(s) { }
    protected override int ForcedTab => 1;
}

public sealed class RestaurantCustomersPage : PartnersPage
{
    public RestaurantCustomersPage(SessionService s) : base(s) { }
    protected override int ForcedTab => 0;
}
