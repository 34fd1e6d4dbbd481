/*
 * Holds one line of the pharmacy POS cart: a drug sold in one of its units at that unit's price,
 * with the dosage note typed by the cashier. The line total is worked out on every read.
 */
using WelraRex.Core.Models;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>Một dòng thuốc trong đơn bán; Quantity và UnitPrice tính theo UnitName.</summary>
public sealed class DrugCartLine
{
    public DrugListItem Drug { get; init; } = new();
    public string UnitName { get; set; } = "";
    public double UnitPrice { get; set; }
    public double Quantity { get; set; } = 1;
    public string Dosage { get; set; } = "";

    public double LineTotal => UnitPrice * Quantity;
}
