/*
 * Holds one cart line with editable price, quantity, discount and tax rate, and works out the line
 * amounts on every read.
 */
namespace WelraRex.Desktop.Views.Pages;

/// <summary>Một dòng hàng trong giỏ bán hàng.</summary>
public sealed class CartLine
{
    public string ProductId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Unit { get; init; } = "";
    public double UnitPrice { get; set; }
    public double Quantity { get; set; } = 1;
    public double Discount { get; set; }
    public double TaxRate { get; set; }
    public double StockOnHand { get; init; }

    /// <summary>
    /// Discount is a flat amount. TaxRate is a percent of the discounted amount: 2 × 50 − 10 = 90,
    /// 10% adds 9, giving 99.
    /// </summary>
    public double LineSubtotal => UnitPrice * Quantity - Discount;
    public double LineTax => LineSubtotal * TaxRate / 100;
    public double LineTotal => LineSubtotal + LineTax;
}
