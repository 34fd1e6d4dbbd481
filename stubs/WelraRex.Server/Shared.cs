/*
 * Server replacement (stub): what several endpoint files of one business share. Products and
 * their stock per warehouse, partners, warehouses and money accounts; every money movement
 * (balances, cash flow, payment history), every sale of any kind (dashboard and report
 * figures) and the recent-activity feed. Each vertical posts its sales here, so the shared
 * dashboard and reports add up whatever kind of shop the business is.
 */
using WelraRex.Core.Models;

namespace WelraRex.Server;

/// <summary>One account movement: positive in, negative out.</summary>
public sealed record MoneyMove(DateTimeOffset At, string AccountId, double Amount, string Kind, string Note, string Method = "cash");

/// <summary>
/// One sale of any kind (retail, table, bill, drug), or its reversal with negative amounts.
/// StaffUserId is the signed-in user who made it (payroll commission).
/// </summary>
public sealed record Revenue(DateTimeOffset At, string Kind, string DocNo, double Total, double Cogs, double Tax,
    string? CustomerId, string StaffUserId);

public sealed partial class BizData
{
    /// <summary>Products and ingredients (IsIngredient) alike.</summary>
    public List<ProductItem> Products { get; } = new();
    public List<CategoryItem> Categories { get; } = new();
    public List<CustomerItem> Customers { get; } = new();
    public List<SupplierItem> Suppliers { get; } = new();
    public List<WarehouseItem> Warehouses { get; } = new()
    {
        new WarehouseItem { Id = Api.NewId(), Code = "KHO01", Name = "Kho chính", IsDefault = true },
    };
    public List<AccountItem> Accounts { get; } = new()
    {
        new AccountItem { Id = Api.NewId(), Name = "Tiền mặt", Type = "cash", IsDefault = true },
    };
    /// <summary>Retired accounts: gone from the forms, kept in history.</summary>
    public HashSet<string> RetiredAccounts { get; } = new();
    public TaxSettings Tax { get; set; } = new();
    public Dictionary<(string Product, string Warehouse), double> Stock { get; } = new();
    public List<MoneyMove> Moves { get; } = new();
    public List<Revenue> Revenues { get; } = new();
    public List<DashboardActivity> Activities { get; } = new();

    public ProductItem Product(string id)
        => Products.FirstOrDefault(p => p.Id == id) ?? throw Api.NotFound("Không tìm thấy sản phẩm.");

    public CustomerItem? Customer(string? id)
        => string.IsNullOrEmpty(id) ? null : Customers.FirstOrDefault(c => c.Id == id) ?? throw Api.NotFound("Không tìm thấy khách hàng.");

    public SupplierItem? Supplier(string? id)
        => string.IsNullOrEmpty(id) ? null : Suppliers.FirstOrDefault(s => s.Id == id) ?? throw Api.NotFound("Không tìm thấy nhà cung cấp.");

    /// <summary>The warehouse named, or the default one when the id is empty.</summary>
    public WarehouseItem Warehouse(string? id)
        => (string.IsNullOrEmpty(id) ? Warehouses.FirstOrDefault(w => w.IsDefault) ?? Warehouses.FirstOrDefault()
            : Warehouses.FirstOrDefault(w => w.Id == id)) ?? throw Api.NotFound("Không tìm thấy kho.");

    /// <summary>The active account named, or the default one when the id is empty.</summary>
    public AccountItem Account(string? id)
    {
        var active = Accounts.Where(a => !RetiredAccounts.Contains(a.Id)).ToList();
        return (string.IsNullOrEmpty(id) ? active.FirstOrDefault(a => a.IsDefault) ?? active.FirstOrDefault()
            : active.FirstOrDefault(a => a.Id == id)) ?? throw Api.NotFound("Không tìm thấy tài khoản tiền.");
    }

    public double StockIn(string productId, string warehouseId) => Stock.GetValueOrDefault((productId, warehouseId));

    /// <summary>Moves stock of a product in a warehouse and keeps its totals and low-stock flag.</summary>
    public void MoveStock(string productId, string warehouseId, double delta)
    {
        var p = Product(productId);
        Stock[(productId, warehouseId)] = StockIn(productId, warehouseId) + delta;
        p.StockOnHand = Stock.Where(s => s.Key.Product == productId).Sum(s => s.Value);
        p.IsLowStock = p.StockOnHand <= p.MinStock;
    }

    /// <summary>Moves money in (positive) or out (negative) of an account and keeps the movement.</summary>
    public AccountItem MoveMoney(string? accountId, double amount, string kind, string note, string method = "cash")
    {
        var acc = Account(accountId);
        acc.CurrentBalance += amount;
        Moves.Add(new MoneyMove(DateTimeOffset.Now, acc.Id, amount, kind, note, method));
        return acc;
    }

    /// <summary>Records a sale (or, with negative figures, its reversal) and its line in the activity feed.</summary>
    public void Sold(Ctx c, string kind, string docNo, double total, double cogs, double tax, string? customerId, string title, string status)
    {
        Revenues.Add(new Revenue(DateTimeOffset.Now, kind, docNo, total, cogs, tax, customerId, c.User.Id));
        Activity(total >= 0 ? "sale" : "return", title, Math.Abs(total), status);
    }

    public void Activity(string type, string title, double amount, string status)
        => Activities.Add(new DashboardActivity { Type = type, Title = title, OccurredAt = DateTimeOffset.Now, Amount = amount, Status = status });
}
