/*
 * Money and reports: accounts, debt collection and payment, expenses, and the dashboard and report
 * figures they feed, through ApiService against the server replacement. Figures are compared
 * before and after, since the server state is shared by every test.
 */
using System.Text.Json;
using WelraRex.Core.Api;
using WelraRex.Core.Services;

namespace WelraRex.Tests.Server;

/// <summary>
/// Shares the "server" collection and its fixture with the other server tests.
/// </summary>
[Collection("server")]
public sealed class MoneyReportTests(ServerFixture fx)
{
    /// <summary>
    /// "yyyy-MM-dd" of the local date, computed once for the day reports below.
    /// </summary>
    private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

    private static string Tag() => ServerFixture.Tag();
    /// <summary>
    /// Reads a numeric property from a report. GetProperty throws if the name is missing, and
    /// GetDouble throws if the value is not a number.
    /// </summary>
    private static double N(JsonElement e, string name) => e.GetProperty(name).GetDouble();

    /// <summary>A new customer (with an opening debt) and a new bank account, as the reference shows them.</summary>
    private static async Task<(string Customer, string Account)> PartnerAndAccountAsync(ApiService api, string tag, double debt)
    {
        await api.CreateCustomerAsync(new { name = "Khách " + tag, phone = "0901234567", opening_balance = debt });
        await api.CreateAccountAsync(new { name = "Ngân hàng " + tag, type = "bank", opening_balance = 0, is_default = false });
        var r = await api.ReferenceAsync();
        return (r.Customers.Single(c => c.Name == "Khách " + tag).Id, r.Accounts.Single(a => a.Name == "Ngân hàng " + tag).Id);
    }

    [Fact]
    public async Task Collecting_a_customer_debt_lowers_it_and_fills_the_account_and_history()
    {
        var api = (await fx.OwnerAsync("general")).Service;
        var tag = Tag();
        var (cu, acc) = await PartnerAndAccountAsync(api, tag, 500000);

        await api.CollectCustomerDebtAsync(cu, acc, 200000, "bank_transfer", "đợt 1");

        var r = await api.ReferenceAsync();
        // 500000 − 200000 leaves 300000 owed, and the account, which opened at 0, now holds
        // 200000.
        Assert.Equal(300000, r.Customers.Single(c => c.Id == cu).ReceivableBalance);
        Assert.Equal(200000, r.Accounts.Single(a => a.Id == acc).CurrentBalance);
        var h = (await api.ReceivableHistoryAsync()).Single(x => x.Partner == "Khách " + tag);
        Assert.Equal(("Ngân hàng " + tag, 200000.0, "bank_transfer", "đợt 1"), (h.AccountName, h.Amount, h.Method, h.Note));
    }

    [Fact]
    public async Task Paying_a_supplier_lowers_the_payable_and_the_account()
    {
        var api = (await fx.OwnerAsync("bida")).Service;
        var tag = Tag();
        await api.CreateSupplierAsync(new { name = "NCC " + tag, opening_balance = 300000 });
        await api.CreateAccountAsync(new { name = "Quỹ " + tag, type = "cash", opening_balance = 1000000 });
        var r = await api.ReferenceAsync();
        var (su, acc) = (r.Suppliers.Single(s => s.Name == "NCC " + tag).Id, r.Accounts.Single(a => a.Name == "Quỹ " + tag).Id);

        await api.PaySupplierDebtAsync(su, acc, 120000, "cash", "");

        r = await api.ReferenceAsync();
        // 300000 − 120000 = 180000 still payable, and 1000000 − 120000 = 880000 left in the fund.
        Assert.Equal(180000, r.Suppliers.Single(s => s.Id == su).PayableBalance);
        Assert.Equal(880000, r.Accounts.Single(a => a.Id == acc).CurrentBalance);
        Assert.Equal(120000, (await api.PayableHistoryAsync()).Single(x => x.Partner == "NCC " + tag).Amount);
    }

    [Fact]
    public async Task A_collection_beyond_the_debt_or_of_nothing_is_refused()
    {
        var api = (await fx.OwnerAsync("general")).Service;
        var (cu, acc) = await PartnerAndAccountAsync(api, Tag(), 100000);

        // 100001 is one more than the 100000 owed, and 0 collects nothing. Both fail validation.
        foreach (var amount in new[] { 100001.0, 0 })
        {
            var e = await Assert.ThrowsAsync<ApiException>(() => api.CollectCustomerDebtAsync(cu, acc, amount, "cash", ""));
            Assert.Equal(ApiErrorCodes.ValidationError, e.Code);
        }
        var r = await api.ReferenceAsync();
        // Neither refused collection changed the debt or the account.
        Assert.Equal(100000, r.Customers.Single(c => c.Id == cu).ReceivableBalance);
        Assert.Equal(0, r.Accounts.Single(a => a.Id == acc).CurrentBalance);
    }

    [Fact]
    public async Task An_expense_takes_its_payment_from_the_account_and_gives_it_back_when_edited_or_deleted()
    {
        var api = (await fx.OwnerAsync("restaurant")).Service;
        var tag = Tag();
        await api.CreateAccountAsync(new { name = "Quỹ " + tag, type = "cash", opening_balance = 1000000 });
        var acc = (await api.ReferenceAsync()).Accounts.Single(a => a.Name == "Quỹ " + tag).Id;
        async Task<double> BalanceAsync() => (await api.ReferenceAsync()).Accounts.Single(a => a.Id == acc).CurrentBalance;
        object Body(double paid) => new
        {
            supplier_id = "", supplier_name = "", account_id = acc, category_name = "Điện", title = "Tiền điện " + tag,
            subtotal_amount = 100000, tax_amount = 10000, paid_amount = paid, method = "cash", note = "",
        };

        // A subtotal of 100000 plus 10000 tax makes 110000. Paying it in full marks the expense
        // "paid" and leaves 1000000 − 110000 = 890000.
        await api.CreateExpenseAsync(Body(110000));
        var e = (await api.ListExpensesAsync()).Single(x => x.Title == "Tiền điện " + tag);
        Assert.Equal((110000.0, "paid"), (e.Total, e.Status));
        Assert.StartsWith("PC", e.ExpenseNo);
        Assert.Equal(890000, await BalanceAsync());

        // Paying only 50000 makes the expense "partial" and gives back 60000, for a balance of
        // 950000.
        await api.UpdateExpenseAsync(e.Id, Body(50000));
        Assert.Equal("partial", (await api.ListExpensesAsync()).Single(x => x.Id == e.Id).Status);
        Assert.Equal(950000, await BalanceAsync());

        // Deleting the expense returns the remaining 50000, so the balance is back to the opening
        // 1000000.
        await api.DeleteExpenseAsync(e.Id);
        Assert.DoesNotContain(await api.ListExpensesAsync(), x => x.Id == e.Id);
        Assert.Equal(1000000, await BalanceAsync());
    }

    [Fact]
    public async Task A_retired_account_leaves_the_forms_but_stays_in_the_history()
    {
        var api = (await fx.OwnerAsync("pharmacy")).Service;
        var tag = Tag();
        var (cu, acc) = await PartnerAndAccountAsync(api, tag, 50000);
        // The account is made the default and used in a collection before it is retired.
        await api.UpdateAccountAsync(acc, new { name = "Ngân hàng " + tag, type = "bank", opening_balance = 0, is_default = true });
        await api.CollectCustomerDebtAsync(cu, acc, 50000, "bank_transfer", "");

        await api.DeactivateAccountAsync(acc);

        Assert.DoesNotContain((await api.ReferenceAsync()).Accounts, a => a.Id == acc);
        var left = await api.ListAccountsAsync();
        Assert.DoesNotContain(left, a => a.Id == acc);
        // The retired account is gone from both the reference and the account list, and exactly
        // one default account remains.
        Assert.Single(left, a => a.IsDefault);
        // The history still shows the retired account's name.
        Assert.Equal("Ngân hàng " + tag, (await api.ReceivableHistoryAsync()).Single(h => h.Partner == "Khách " + tag).AccountName);
    }

    [Fact]
    public async Task Dashboard_and_reports_add_up_a_sale_an_expense_and_a_collection()
    {
        var s = await fx.OwnerAsync("general");
        var api = s.Service;
        var tag = Tag();
        await api.CreateCustomerAsync(new { name = "Khách " + tag, opening_balance = 0 });
        var cu = (await api.ReferenceAsync()).Customers.Single(c => c.Name == "Khách " + tag).Id;
        // Baselines are taken first, because the shared business already has figures.
        var dash0 = (await api.DashboardAsync("day")).Metrics;
        var life0 = await api.LifetimeStatsAsync();
        var mix0 = await api.RevenueBreakdownAsync("day", Today);
        var flow0 = await api.CashflowAsync("day", Today);
        var series0 = (await api.RevenueSeriesAsync("day", Today)).Sum(p => p.Profit);

        // Two units bought at 60.000 sold at 100.000, 50.000 left owing; 20.000 of it collected; a 30.000 + 3.000 VAT expense.
        var p = (await ServerFixture.ProductAsync(s, "Hàng " + tag, 100000, 60000, 10)).Id;
        await api.CreateSaleAsync(new
        {
            customer_id = cu, account_id = "", warehouse_id = "", method = "cash", paid_amount = 150000,
            items = new[] { new { product_id = p, quantity = 2, unit_price = 100000, discount_amount = 0, tax_rate = 0 } },
        });
        await api.CollectCustomerDebtAsync(cu, "", 20000, "cash", "");
        // The 3000 VAT counts as input tax, not as expense. Only 30000 reaches Expense, so profit
        // is 200000 − 120000 − 30000 = 50000.
        await api.CreateExpenseAsync(new { account_id = "", title = "Văn phòng phẩm " + tag, subtotal_amount = 30000, tax_amount = 3000, paid_amount = 33000, method = "cash" });

        var dash = await api.DashboardAsync("day");
        var m = dash.Metrics;
        Assert.Equal((200000.0, 120000.0, 30000.0, 50000.0, 3000.0, 1, 1),
            (m.Revenue - dash0.Revenue, m.Cogs - dash0.Cogs, m.Expense - dash0.Expense, m.Profit - dash0.Profit,
             m.InputTax - dash0.InputTax, m.SalesOrders - dash0.SalesOrders, m.Products - dash0.Products));
        // Cash rises by 150000 + 20000 − 33000 = 137000. The receivable rises by 50000 − 20000 =
        // 30000.
        Assert.Equal((137000.0, 30000.0), (m.CashBalance - dash0.CashBalance, m.ReceivableDebt - dash0.ReceivableDebt));
        Assert.Contains(dash.RecentActivities, a => a.Type == "receivable" && a.Title == "Thu nợ Khách " + tag);
        Assert.Contains(dash.RecentActivities, a => a.Type == "expense" && a.Title == "Văn phòng phẩm " + tag);

        var life = await api.LifetimeStatsAsync();
        // Ten units opened at 60000 each and two were sold, so inventory value rises by 8 × 60000
        // = 480000.
        Assert.Equal((200000.0, 50000.0, 480000.0),
            (life.TotalRevenue - life0.TotalRevenue, life.TotalProfit - life0.TotalProfit, life.InventoryValue - life0.InventoryValue));
        Assert.Equal(50000, (await api.RevenueSeriesAsync("day", Today)).Sum(x => x.Profit) - series0);
        var mix = await api.RevenueBreakdownAsync("day", Today);
        // Gross profit ignores the expense: 200000 − 120000 = 80000. The debt collected is the
        // 20000.
        Assert.Equal((200000.0, 200000.0, 80000.0, 20000.0),
            (N(mix, "retail_amount") - N(mix0, "retail_amount"), N(mix, "total_revenue") - N(mix0, "total_revenue"),
             N(mix, "gross_profit") - N(mix0, "gross_profit"), N(mix, "debt_collected") - N(mix0, "debt_collected")));
        var flow = await api.CashflowAsync("day", Today);
        // Income is 150000 + 20000 = 170000, expense is the full 33000 including VAT, and the net
        // is 137000, matching the cash balance.
        Assert.Equal((170000.0, 33000.0, 137000.0),
            (N(flow, "total_income") - N(flow0, "total_income"), N(flow, "total_expense") - N(flow0, "total_expense"),
             N(flow, "net_cashflow") - N(flow0, "net_cashflow")));
        // The debt report is read as raw JSON. The row for this customer shows the 30000 still
        // owed.
        var debtor = (await api.CustomerDebtReportAsync()).GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("name").GetString() == "Khách " + tag);
        Assert.Equal(30000, N(debtor, "balance"));
    }
}
