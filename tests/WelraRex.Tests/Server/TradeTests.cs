/*
 * Retail trade through ApiService against the server replacement: a sale with change and a credit
 * part, sales history with detail and return, a goods receipt, a return to a supplier and a stock
 * count, and the rules that refuse a short stock, a credit limit, a walk-in debt and a second
 * return, cancel or confirm.
 */
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Services;

namespace WelraRex.Tests.Server;

/// <summary>
/// Shares the "server" collection, and so the same fixture and one-at-a-time run, with the other
/// server tests.
/// </summary>
[Collection("server")]
public sealed class TradeTests(ServerFixture fx)
{
    /// <summary>
    /// ServerFixture.Tag() supplies the suffix that keeps names unique within the shared general
    /// business.
    /// </summary>
    private static string Tag() => ServerFixture.Tag();

    /// <summary>A product at sale price 100 and cost 60 with stock in the default warehouse.</summary>
    private static Task<ProductItem> NewProduct(SessionService s, string name, double stock)
        => ServerFixture.ProductAsync(s, name, 100, 60, stock, "hộp");

    /// <summary>
    /// The customer starts with no opening balance and the given credit limit, and is looked up
    /// again by its unique name.
    /// </summary>
    private static async Task<CustomerItem> NewCustomer(SessionService s, string name, double limit)
    {
        // The new customer's record is created with blank contact fields and the given limit.
        await s.Service.CreateCustomerAsync(new { code = "", name, phone = "", email = "", address = "", tax_code = "", credit_limit = limit, note = "", opening_balance = 0 });
        return (await s.Service.ReferenceAsync()).Customers.Single(c => c.Name == name);
    }

    private static async Task<SupplierItem> NewSupplier(SessionService s, string name, double opening)
    {
        // opening_balance becomes the supplier's starting payable, which the return test expects
        // as 1000.
        await s.Service.CreateSupplierAsync(new { code = "", name, phone = "", email = "", address = "", tax_code = "", credit_limit = 0, note = "", opening_balance = opening });
        return (await s.Service.ReferenceAsync()).Suppliers.Single(c => c.Name == name);
    }

    /// <summary>The POS body: every line at price 100, the last one a gift priced 0 when asked.</summary>
    private static object Sale(CustomerItem? c, string productId, double qty, double paid, double gift = 0)
    {
        // The first line always sells qty at 100, so the amount due is qty × 100.
        var items = new List<object> { new { product_id = productId, quantity = qty, unit_price = 100d, discount_amount = 0d, tax_rate = 0d } };
        // The gift line takes stock for the same product but adds nothing to the amount due.
        if (gift > 0) items.Add(new { product_id = productId, quantity = gift, unit_price = 0d, discount_amount = 0d, tax_rate = 0d });
        // A null customer sends an empty id and name, which makes the sale a walk-in sale.
        return new { customer_id = c?.Id ?? "", customer_name = c?.Name ?? "", warehouse_id = "", account_id = "", paid_amount = paid, method = "cash", note = "", items };
    }

    /// <summary>
    /// One snapshot of stock, default cash, receivable and payable. The same partner id is looked
    /// up among customers and among suppliers, and an id that matches neither yields 0.
    /// </summary>
    private static async Task<(double Stock, double Cash, double Receivable, double Payable)> Figures(SessionService s, string productId, string partnerId = "")
    {
        var r = await s.Service.ReferenceAsync();
        return (r.Products.Single(p => p.Id == productId).StockOnHand, r.Accounts.Single(a => a.IsDefault).CurrentBalance,
            r.Customers.FirstOrDefault(c => c.Id == partnerId)?.ReceivableBalance ?? 0, r.Suppliers.FirstOrDefault(x => x.Id == partnerId)?.PayableBalance ?? 0);
    }

    /// <summary>
    /// Returns the error code of the ApiException the call must throw; Assert.ThrowsAsync fails the
    /// test if the call succeeds.
    /// </summary>
    private static async Task<string> Refused(Func<Task> call) => (await Assert.ThrowsAsync<ApiException>(call)).Code;

    [Fact]
    public async Task Sale_with_change_and_a_credit_part_moves_stock_money_and_receivable()
    {
        var s = await fx.OwnerAsync("general");
        var t = Tag();
        var p = await NewProduct(s, "Bánh " + t, 10);
        var c = await NewCustomer(s, "Chị Lan " + t, 0);
        var before = await Figures(s, p.Id, c.Id);

        await s.Service.CreateSaleAsync(Sale(null, p.Id, 3, paid: 500));           // 300 due, 200 change
        await s.Service.CreateSaleAsync(Sale(c, p.Id, 2, paid: 50, gift: 1));       // 200 due, 150 on credit

        var after = await Figures(s, p.Id, c.Id);
        // Stock 10 − 3 − 2 − 1 gift = 4, and cash rises by 300 + 50 = 350. With a credit limit of
        // 0, the 150 debt is still accepted.
        Assert.Equal((4.0, before.Cash + 350, 150.0), (after.Stock, after.Cash, after.Receivable));
    }

    [Fact]
    public async Task Sales_history_shows_the_sale_whose_return_puts_everything_back_once()
    {
        var s = await fx.OwnerAsync("general");
        var t = Tag();
        var p = await NewProduct(s, "Kẹo " + t, 10);
        var c = await NewCustomer(s, "Anh Minh " + t, 0);
        var tax = await s.Service.GetTaxSettingsAsync();
        tax.ReturnWindowDays = 7;
        // A 7-day return window, so the deadline below is the issue time plus 7 days.
        await s.Service.UpdateTaxSettingsAsync(tax);
        var before = await Figures(s, p.Id, c.Id);
        // 4 × 100 = 400 due and 100 paid, leaving 300 owed and the status "partial".
        await s.Service.CreateSaleAsync(Sale(c, p.Id, 4, paid: 100));

        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var row = Assert.Single(await s.Service.ListSalesAsync(today, today, "Anh Minh " + t));
        Assert.Equal((400.0, 100.0, 300.0, "partial"), (row.Total, row.Paid, row.Debt, row.Status));
        // The same sale is also found by its invoice number.
        Assert.Contains(await s.Service.ListSalesAsync(search: row.InvoiceNo), x => x.Id == row.Id);
        var d = (await s.Service.SaleDetailAsync(row.Id))!;
        Assert.Equal(("Kẹo " + t, "hộp", true), (d.Items[0].ProductName, d.Items[0].UnitName, d.CanReturn));
        Assert.Equal(row.IssuedAt.AddDays(7), d.ReturnDeadline);

        await s.Service.ReturnSaleAsync(row.Id, new { reason = "Hoàn trả từ phần mềm desktop" });
        // The return puts stock, cash and receivable back to the exact figures read before the
        // sale.
        Assert.Equal(before, await Figures(s, p.Id, c.Id));
        Assert.False((await s.Service.SaleDetailAsync(row.Id))!.CanReturn);
        Assert.Equal("returned", (await s.Service.ListSalesAsync(search: row.InvoiceNo)).Single().Status);
        // A second return of the same sale is refused with Conflict.
        Assert.Equal(ApiErrorCodes.Conflict, await Refused(() => s.Service.ReturnSaleAsync(row.Id, new { reason = "" })));
    }

    [Fact]
    public async Task Import_raises_stock_average_cost_and_the_supplier_payable()
    {
        var s = await fx.OwnerAsync("general");
        var t = Tag();
        var p = await NewProduct(s, "Sữa " + t, 10);
        var sup = await NewSupplier(s, "NCC Sữa " + t, 0);
        var before = await Figures(s, p.Id, sup.Id);

        await s.Service.ImportStockAsync(new
        {
            supplier_id = sup.Id, supplier_name = sup.Name, warehouse_id = "", account_id = "", paid_amount = 300, method = "cash", note = "",
            items = new[] { new { product_id = p.Id, product_name = p.Name, quantity = 10, unit_cost = 80, discount_amount = 0.0, tax_rate = 10 } },
        });

        var after = await Figures(s, p.Id, sup.Id);
        // Stock 10 + 10 = 20, cash falls by the 300 paid, and the payable is the 580 unpaid.
        Assert.Equal((20.0, before.Cash - 300, 580.0), (after.Stock, after.Cash, after.Payable));
        var q = (await s.Service.ReferenceAsync()).Products.Single(x => x.Id == p.Id);
        // Average cost is (10 × 60 + 10 × 80) / 20 = 70, without the tax; the purchase price
        // becomes the last cost, 80.
        Assert.Equal((70.0, 80.0), (q.AverageCost, q.PurchasePrice));
        // The test relies on the newest purchase coming first among the 150 listed.
        var bill = (await s.Service.ListPurchasesAsync(150)).First();
        Assert.Equal((sup.Name, 880.0, 580.0, "partial"), (bill.SupplierName, Math.Round(bill.Total, 2), Math.Round(bill.Debt, 2), bill.Status));
    }

    [Fact]
    public async Task Supplier_return_lowers_stock_and_payable_and_its_cancel_gives_them_back_once()
    {
        var s = await fx.OwnerAsync("general");
        var t = Tag();
        var p = await NewProduct(s, "Mì " + t, 10);
        var sup = await NewSupplier(s, "NCC Mì " + t, 1000);
        var wh = (await s.Service.ReferenceAsync()).Warehouses.Single(w => w.IsDefault);

        var made = await s.Service.CreatePurchaseReturnAsync(sup.Id, wh.Id, "Hàng móp",
            new[] { new { product_id = p.Id, quantity = 2, unit_cost = 100, tax_rate = 0.0 } });
        var r = (await s.Service.PurchaseReturnAsync(made.Return!.Id))!;
        Assert.Equal((sup.Name, 200.0, "Mì " + t), (r.SupplierName, r.Total, r.Items.Single().ProductName));
        var f = await Figures(s, p.Id, sup.Id);
        Assert.Equal((8.0, 800.0), (f.Stock, f.Payable));

        // The cancel gives back both the 2 units and the 200 of payable.
        await s.Service.CancelPurchaseReturnAsync(r.Id);
        f = await Figures(s, p.Id, sup.Id);
        Assert.Equal((10.0, 1000.0), (f.Stock, f.Payable));
        Assert.Equal("cancelled", (await s.Service.PurchaseReturnsAsync()).Single(x => x.Id == r.Id).Status);
        // A second cancel of the same return is refused with Conflict.
        Assert.Equal(ApiErrorCodes.Conflict, await Refused(() => s.Service.CancelPurchaseReturnAsync(r.Id)));
    }

    [Fact]
    public async Task Stock_count_sets_stock_to_the_counted_quantity_once()
    {
        var s = await fx.OwnerAsync("general");
        var p = await NewProduct(s, "Trà " + Tag(), 10);
        var wh = (await s.Service.ReferenceAsync()).Warehouses.Single(w => w.IsDefault);

        var check = (await s.Service.CreateStockCheckAsync(wh.Id, "Cuối tháng"))!;
        var item = (await s.Service.StockCheckAsync(check.Id))!.Items.Single(i => i.ProductId == p.Id);
        // A new count copies the system quantity into the counted quantity, so both start at 10.
        Assert.Equal((10.0, (double?)10.0), (item.SystemQty, item.ActualQty));
        await s.Service.UpdateStockCheckItemAsync(check.Id, p.Id, 7);
        await s.Service.ConfirmStockCheckAsync(check.Id);

        // Confirming sets stock to the counted 7 rather than subtracting it.
        Assert.Equal(7, (await Figures(s, p.Id)).Stock);
        Assert.Equal("confirmed", (await s.Service.StockChecksAsync()).Single(x => x.Id == check.Id).Status);
        Assert.Equal(ApiErrorCodes.Conflict, await Refused(() => s.Service.ConfirmStockCheckAsync(check.Id)));
        // Once the count is confirmed, neither a second confirm nor a change to a line is
        // accepted.
        Assert.Equal(ApiErrorCodes.Conflict, await Refused(() => s.Service.UpdateStockCheckItemAsync(check.Id, p.Id, 3)));
    }

    [Fact]
    public async Task Short_stock_a_credit_limit_and_a_walk_in_debt_are_refused_without_moving_anything()
    {
        var s = await fx.OwnerAsync("general");
        var t = Tag();
        var p = await NewProduct(s, "Nước " + t, 5);
        var c = await NewCustomer(s, "Cô Hoa " + t, 150);
        var before = await Figures(s, p.Id, c.Id);

        // 5 sold + 1 gift = 6 units against 5 on hand: the gift line counts toward the stock
        // check.
        Assert.Equal(ApiErrorCodes.InsufficientStock, await Refused(() => s.Service.CreateSaleAsync(Sale(c, p.Id, 5, paid: 500, gift: 1))));
        // 2 × 100 = 200 left entirely on credit is more than the 150 limit.
        Assert.Equal(ApiErrorCodes.CreditLimitExceeded, await Refused(() => s.Service.CreateSaleAsync(Sale(c, p.Id, 2, paid: 0))));
        // A walk-in sale paying 100 of 200 would leave a debt with no customer to carry it, and it
        // is refused as a validation error.
        Assert.Equal(ApiErrorCodes.ValidationError, await Refused(() => s.Service.CreateSaleAsync(Sale(null, p.Id, 2, paid: 100))));
        // None of the three refusals changes stock, cash or receivable.
        Assert.Equal(before, await Figures(s, p.Id, c.Id));
    }
}
