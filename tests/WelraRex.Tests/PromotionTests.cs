/*
 * Promotions.Compute and Promotions.Eligible over PromotionRule, on the cart the desktop SelfTest
 * uses: 5 × 10.000 of p1 and 2 × 20.000 of p2.
 */
using WelraRex.Core.Models;
using WelraRex.Core.Services;

namespace WelraRex.Tests;

public class PromotionTests
{
    private static readonly List<PromoCartLine> Cart = [new("p1", "Nước ngọt", 5, 10000), new("p2", "Bánh mì", 2, 20000)];

    private static PromotionRule Rule(string type, double trigger = 2, bool active = true) => new()
    {
        Id = "r", Name = "KM", RuleType = type, TriggerProductId = "p1", TriggerQty = trigger,
        GiftQty = 1, GiftProductId = "p2", GiftProductName = "Bánh mì", DiscountPct = 10, IsActive = active,
    };

    [Theory]
    [InlineData("buy_x_get_y_same", "p1")]
    [InlineData("buy_x_get_y_other", "p2")]
    public void Each_full_set_bought_earns_one_gift(string type, string giftProduct)
    {
        var gift = Assert.Single(Promotions.Compute([Rule(type)], ["r"], Cart).Gifts);
        Assert.Equal((giftProduct, 2.0), (gift.ProductId, gift.Quantity));
    }

    [Fact]
    public void Discount_applies_to_the_trigger_line_or_to_every_line()
    {
        Assert.Equal(5000, Promotions.Compute([Rule("buy_x_discount_pct")], ["r"], Cart).TotalDiscount, 2);
        var all = Rule("buy_x_discount_pct");
        all.AppliesToAll = true;
        Assert.Equal(9000, Promotions.Compute([all], ["r"], Cart).TotalDiscount, 2);
    }

    [Fact]
    public void Nothing_applies_unselected_inactive_or_below_the_trigger()
    {
        Assert.True(Promotions.Compute([Rule("buy_x_get_y_same")], [], Cart).IsEmpty);
        Assert.True(Promotions.Compute([Rule("buy_x_get_y_same", active: false)], ["r"], Cart).IsEmpty);
        Assert.True(Promotions.Compute([Rule("buy_x_get_y_same", trigger: 10)], ["r"], Cart).IsEmpty);
    }

    [Fact]
    public void Eligible_lists_only_active_rules_the_cart_meets()
    {
        var ok = Rule("buy_x_get_y_same");
        var eligible = Promotions.Eligible([ok, Rule("buy_x_get_y_same", trigger: 10), Rule("buy_x_get_y_same", active: false)], Cart);
        Assert.Same(ok, Assert.Single(eligible));
    }
}
