namespace WelraRex.Core.Services;

/// <summary>Một dòng quà tặng / giảm giá của một khuyến mãi.</summary>
public sealed record PromoGift(string ProductId, string Name, double Quantity, string PromotionName);

/// <summary>Kết quả áp dụng khuyến mãi lên giỏ hàng.</summary>
public sealed class PromoResult
{
    public List<PromoGift> Gifts { get; } = new();
    public Dictionary<string, double> DiscountByProduct { get; } = new();
    public Dictionary<string, string> LabelByProduct { get; } = new();
    public double TotalDiscount => DiscountByProduct.Values.Sum();
    public bool IsEmpty => Gifts.Count == 0 && DiscountByProduct.Count == 0;
}

/// <summary>Tính khuyến mãi ở cấp hoá đơn.</summary>
public static class Promotions
{
    /// <summary>Chương trình nào đã MỞ với giỏ hiện tại — để người bán chọn. Không tự áp.</summary>
    public static List<Models.PromotionRule> Eligible(IEnumerable<Models.PromotionRule> all,
        IReadOnlyList<PromoCartLine> cart) =>
        all.Where(p => p.IsActive && Qualifies(p, cart)).ToList();

    private static bool Qualifies(Models.PromotionRule p, IReadOnlyList<PromoCartLine> cart)
    {
        // ForAll: chỉ cần một dòng trong giỏ đạt ngưỡng. Còn lại: dòng của đúng sản phẩm kích hoạt phải đạt ngưỡng.
        if (p.ForAllProducts) return cart.Any(l => l.Quantity >= p.TriggerQty);
        var line = cart.FirstOrDefault(l => l.ProductId == p.TriggerProductId);
        return line is not null && line.Quantity >= p.TriggerQty;
    }

    public static PromoResult Compute(IEnumerable<Models.PromotionRule> all,
        IReadOnlyCollection<string> selectedIds, IReadOnlyList<PromoCartLine> cart)
    {
        var result = new PromoResult();
        if (selectedIds.Count == 0 || cart.Count == 0) return result;
        foreach (var p in all.Where(x => x.IsActive && selectedIds.Contains(x.Id)))
        {
            if (p.ForAllProducts)
            {
                foreach (var line in cart) ApplyTo(result, p, line, line.ProductId, line.Name);
                continue;
            }
            var triggerLine = cart.FirstOrDefault(l => l.ProductId == p.TriggerProductId);
            if (triggerLine is not null) ApplyTo(result, p, triggerLine, p.TriggerProductId!, p.TriggerProductName ?? triggerLine.Name);
        }
        return result;
    }

    /// <summary>
    /// Mỗi chương trình cộng dồn theo SỐ LẦN line đạt điều kiện:
    /// "mua 2 được 1" trên 5 món → 2 lần → 2 món quà.
    /// </summary>
    private static void ApplyTo(PromoResult result, Models.PromotionRule p, PromoCartLine line,
        string targetProductId, string targetName)
    {
        if (line.Quantity < p.TriggerQty || p.TriggerQty <= 0) return;
        var times = Math.Floor(line.Quantity / p.TriggerQty);
        if (times <= 0) return;
        switch (p.RuleType)
        {
            case "buy_x_get_y_same":
                result.Gifts.Add(new PromoGift(targetProductId, targetName,
                    times * (p.GiftQty ?? 0), p.Name));
                break;
            case "buy_x_get_y_other":
                if (string.IsNullOrEmpty(p.GiftProductId)) break;
                result.Gifts.Add(new PromoGift(p.GiftProductId!, p.GiftProductName ?? "",
                    times * (p.GiftQty ?? 0), p.Name));
                break;
            case "buy_x_discount_pct":
                var d = Math.Round(line.UnitPrice * line.Quantity * (p.DiscountPct ?? 0) / 100);
                if (d <= 0) break;
                result.DiscountByProduct[targetProductId] =
                    result.DiscountByProduct.GetValueOrDefault(targetProductId) + d;
                result.LabelByProduct[targetProductId] = p.Name;
                break;
        }
    }
}
