namespace WelraRex.Core.Services
{
    /// <summary>
    /// Một dòng của giỏ hàng, dùng cho thuần tuý việc phân tích khuyến mãi.
    /// </summary>
    public sealed record PromoCartLine(string ProductId, string Name, double Quantity, double UnitPrice);
}
