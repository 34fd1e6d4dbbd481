/*
 * The billiards vertical through ApiService against the server replacement: a session from open to
 * paid receipt, table and price-slot setup, quick retail sale, history and the activity log, the
 * revenue breakdown they feed, and the rules that can go wrong (the rate of the opening moment,
 * transfer, debt, an occupied table).
 */
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Services;

namespace WelraRex.Tests.Server;

/// <summary>
/// Shares the "server" collection, so it runs serially with the other server tests and gets the
/// same fixture.
/// </summary>
[Collection("server")]
public sealed class BidaTests(ServerFixture fx)
{
    /// <summary>
    /// Fixed +7 offset. Start times and slot minutes below are built in it, so they match the
    /// "HH:mm" strings the server receives.
    /// </summary>
    private static readonly TimeSpan Vn = TimeSpan.FromHours(7);

    /// <summary>"HH:mm" in Vietnam time, the given minutes ago, as the open dialog sends a back-dated start.</summary>
    private static string Ago(int minutes) => DateTimeOffset.UtcNow.ToOffset(Vn).AddMinutes(-minutes).ToString("HH:mm");

    /// <summary>
    /// The product name gets a unique tag. The purchase price is half the sale price, so 15000 buys
    /// at 7500.
    /// </summary>
    private static Task<ProductItem> ProductAsync(SessionService s, double price, double stock)
        => ServerFixture.ProductAsync(s, "Nước " + ServerFixture.Tag(), price, price / 2, stock);

    private static async Task<BidaFloorItem> TableAsync(SessionService s, double rate)
    {
        // Six hex digits of a Guid keep table names apart across runs. The table is then found by
        // that name on the floor, because the create call's result is not used.
        var name = "Bàn " + Guid.NewGuid().ToString("N")[..6];
        await s.Service.BidaCreateTableAsync(name, "pool", rate, 1);
        return (await s.Service.BidaFloorAsync()).Single(t => t.Name == name);
    }

    /// <summary>
    /// Re-reads the whole floor on each call so every assertion sees the server's current state.
    /// Single throws if the table is missing.
    /// </summary>
    private static async Task<BidaFloorItem> FloorAsync(SessionService s, string tableId)
        => (await s.Service.BidaFloorAsync()).Single(t => t.Id == tableId);

    [Fact]
    public async Task Session_is_opened_given_items_and_paid_with_debt()
    {
        var s = await fx.OwnerAsync("bida");
        var cola = await ProductAsync(s, 15000, 10);
        var custName = "Khách " + Guid.NewGuid().ToString("N")[..6];
        await s.Service.CreateCustomerAsync(new { name = custName, opening_balance = 0 });
        var cust = (await s.Service.ReferenceAsync()).Customers.Single(c => c.Name == custName);
        var table = await TableAsync(s, 60000);

        await s.Service.BidaOpenSessionAsync(table.Id, cust.Id, Ago(30));
        // A second open on a table that already has a session is refused with
        // ApiErrorCodes.Conflict.
        var busy = await Assert.ThrowsAsync<ApiException>(() => s.Service.BidaOpenSessionAsync(table.Id));
        Assert.Equal(ApiErrorCodes.Conflict, busy.Code);
        var session = (await FloorAsync(s, table.Id)).ActiveSession!;
        await s.Service.BidaAddOrderAsync(session.Id, cola.Id, cola.Name, 2, 15000);
        await s.Service.BidaAddOrderAsync(session.Id, cola.Id, cola.Name, 1, 15000);
        var wrap = (await s.Service.BidaSessionAsync(session.Id))!;
        // Orders[1] is taken to be the later one-unit order. ExtraAmount of 30000 (2 × 15000) and
        // stock of 8 (10 − 2) then show that the delete put its unit back into stock.
        await s.Service.BidaDeleteOrderAsync(wrap.Orders[1].Id);

        var floor = await FloorAsync(s, table.Id);
        Assert.True(floor.IsOccupied);
        Assert.Equal(1, floor.ActiveSession!.OrderCount);
        Assert.Equal(30000, floor.ActiveSession.ExtraAmount);
        Assert.Equal(cust.Name, floor.ActiveSession.CustomerName);
        Assert.Equal(8, (await s.Service.ReferenceAsync()).Products.Single(p => p.Id == cola.Id).StockOnHand);

        // At 60000 an hour the time costs 1000 a minute. For 30 minutes: time 30000, plus items
        // 30000, minus the 5000 here, gives a total of 55000. With 10000 paid, debt is 45000.
        await s.Service.BidaPaySessionAsync(session.Id, 5000, 10000, true, "cash", cust.Id, "");
        var paid = (await s.Service.BidaSessionsAsync("completed")).Single(x => x.Id == session.Id);
        // The range allows for the minute turning over between the back-dated open and the
        // payment.
        Assert.InRange(paid.DurationMinutes!.Value, 30, 31);
        Assert.Equal(paid.DurationMinutes.Value * 1000, paid.TimeAmount);
        Assert.Equal(paid.TimeAmount + 30000 - 5000, paid.TotalAmount);
        Assert.Equal(paid.TotalAmount - 10000, paid.DebtAmount);
        // The unpaid part appears both as the customer's receivable balance and in the debt list.
        Assert.Equal(paid.DebtAmount, (await s.Service.ReferenceAsync()).Customers.Single(c => c.Id == cust.Id).ReceivableBalance);
        Assert.Equal(paid.DebtAmount, (await s.Service.BidaCustomerDebtsAsync())!.Debts.Single(d => d.CustomerId == cust.Id).DebtAmount);
        Assert.False((await FloorAsync(s, table.Id)).IsOccupied);
        // The receipt is HTML that names the session number and is complete up to its closing
        // tags.
        var html = await s.Service.BidaReceiptAsync(session.Id);
        Assert.Contains(paid.SessionNumber, html);
        Assert.EndsWith("</body></html>", html);
    }

    [Fact]
    public async Task Tables_and_price_slots_are_set_up()
    {
        var s = await fx.OwnerAsync("bida");
        var table = await TableAsync(s, 50000);
        await s.Service.BidaUpdateTableAsync(table.Id, table.Name + " VIP", "carom", 70000, 2);
        // Minutes since midnight: 22 × 60 = 1320 to 2 × 60 = 120. A slot crossing midnight is
        // accepted and shown as "22:00 → 02:00".
        await s.Service.BidaCreatePriceSlotAsync(table.Id, "Đêm cuối tuần", 22 * 60, 2 * 60, 90000, 96);
        var slot = Assert.Single(await s.Service.BidaPriceSlotsAsync(table.Id));
        Assert.Equal(("22:00 → 02:00", 96, 90000d), (slot.TimeRange, slot.DayMask, slot.Rate));
        // A slot whose start equals its end (600 to 600) fails validation.
        var bad = await Assert.ThrowsAsync<ApiException>(() => s.Service.BidaCreatePriceSlotAsync(table.Id, "Sai", 600, 600, 1000, 127));
        Assert.Equal(ApiErrorCodes.ValidationError, bad.Code);

        var floor = await FloorAsync(s, table.Id);
        // The edit changed name, type and rate. The floor shows the type by its label and flags
        // that a slot rate exists.
        Assert.Equal((table.Name + " VIP", "Carom (phăng)", 70000d, true), (floor.Name, floor.TableTypeLabel, floor.HourlyRate, floor.HasSlotRate));
        await s.Service.BidaDeletePriceSlotAsync(slot.Id);
        Assert.Empty(await s.Service.BidaPriceSlotsAsync(table.Id));

        await s.Service.BidaOpenSessionAsync(table.Id);
        Assert.Equal("occupied", (await s.Service.BidaTablesAsync()).Single(t => t.Id == table.Id).Status);
        // A table with an open session cannot be deleted. Cancelling that session first lets the
        // delete succeed.
        await Assert.ThrowsAsync<ApiException>(() => s.Service.BidaDeleteTableAsync(table.Id));
        await s.Service.BidaCancelSessionAsync((await FloorAsync(s, table.Id)).ActiveSession!.Id);
        await s.Service.BidaDeleteTableAsync(table.Id);
        Assert.DoesNotContain(await s.Service.BidaTablesAsync(), t => t.Id == table.Id);
    }

    [Fact]
    public async Task The_slot_holding_the_opening_moment_prices_the_whole_session()
    {
        var s = await fx.OwnerAsync("bida");
        var table = await TableAsync(s, 60000);
        var start = DateTimeOffset.UtcNow.ToOffset(Vn).AddMinutes(-30);
        // Minutes since midnight of the start, in Vietnam time. For example, 14:05 gives 845.
        var min = start.Hour * 60 + start.Minute;
        // A slot from the opening minute that ended 20 minutes ago: its rate for the session, the fixed rate now.
        await s.Service.BidaCreatePriceSlotAsync(table.Id, "Giờ vàng", min, (min + 10) % 1440, 120000, 127);
        await s.Service.BidaOpenSessionAsync(table.Id, null, start.ToString("HH:mm"));
        var floor = await FloorAsync(s, table.Id);
        // EffectiveRate keeps the slot rate that held at opening, while CurrentRate has fallen
        // back to the table's own 60000.
        Assert.Equal((120000d, 60000d), (floor.EffectiveRate, floor.CurrentRate));

        await s.Service.BidaPaySessionAsync(floor.ActiveSession!.Id, 0, 100000, false, "cash", null, "");
        var paid = (await s.Service.BidaSessionsAsync("completed")).Single(x => x.Id == floor.ActiveSession.Id);
        // 120000 an hour is 2000 a minute, charged for every minute, including the 20 after the
        // slot ended.
        Assert.Equal(paid.DurationMinutes!.Value * 2000d, paid.TimeAmount);
    }

    [Fact]
    public async Task Time_items_and_a_quick_sale_each_show_under_their_own_revenue_figure()
    {
        var s = await fx.OwnerAsync("bida");
        // Reads four revenue figures for today in a fixed order, so the two snapshots can be
        // subtracted position by position.
        async Task<double[]> MixAsync()
        {
            var m = await s.Service.RevenueBreakdownAsync("day", DateTime.Today.ToString("yyyy-MM-dd"));
            return new[] { "bida_table_amount", "bida_order_amount", "retail_amount", "other_sales_amount" }.Select(k => m.GetProperty(k).GetDouble()).ToArray();
        }
        var cola = await ProductAsync(s, 15000, 10);
        var table = await TableAsync(s, 60000);
        await s.Service.BidaOpenSessionAsync(table.Id, null, Ago(30));
        var id = (await FloorAsync(s, table.Id)).ActiveSession!.Id;
        await s.Service.BidaAddOrderAsync(id, cola.Id, cola.Name, 2, 15000);
        // The baseline is taken after the order is added but before payment. The 30000 of items
        // appears in the difference, so items count as revenue when the session is paid.
        var before = await MixAsync();

        await s.Service.BidaPaySessionAsync(id, 0, 100000, false, "cash", null, "");
        await s.Service.BidaConfirmCashRetailAsync(new
        {
            items = new[] { new { product_id = cola.Id, quantity = 1.0, unit_price = 15000.0, discount_amount = 0.0, tax_rate = 0.0 } },
            total_amount = 15000.0, discount_amount = 0.0, account_id = "", customer_id = "",
        });
        var time = (await s.Service.BidaSessionsAsync("completed")).Single(x => x.Id == id).TimeAmount;
        // Zip subtracts the baseline from the new figure at each index. Expected: time under table
        // revenue, 2 × 15000 under orders, 15000 for the quick sale, and nothing under other
        // sales.
        Assert.Equal(new[] { time, 30000, 15000, 0 }, (await MixAsync()).Zip(before, (a, b) => a - b));
    }

    [Fact]
    public async Task Transfer_carries_the_time_played_once()
    {
        var s = await fx.OwnerAsync("bida");
        var from = await TableAsync(s, 60000);
        var to = await TableAsync(s, 120000);
        await s.Service.BidaOpenSessionAsync(from.Id, null, Ago(20));
        var id = (await FloorAsync(s, from.Id)).ActiveSession!.Id;

        await s.Service.BidaTransferSessionAsync(id, to.Id);
        Assert.False((await FloorAsync(s, from.Id)).IsOccupied);
        var moved = (await FloorAsync(s, to.Id)).ActiveSession!;
        // About 20 minutes at 1000 a minute, carried as a fixed amount. The range allows for the
        // minute turning over, and the new table's clock starts from zero.
        Assert.InRange(moved.CarryAmount, 20000, 21000);
        Assert.Equal(0, moved.ElapsedMinutes);

        // Paying the carry plus 2000 covers up to one minute on the 120000 table (2000 a minute).
        // That is why debt can stay off and the debt amount ends at 0.
        await s.Service.BidaPaySessionAsync(id, 0, moved.CarryAmount + 2000, false, "cash", null, "");
        var paid = (await s.Service.BidaSessionsAsync("completed")).Single(x => x.Id == id);
        Assert.Equal(moved.CarryAmount, paid.CarryAmount);
        // Time on the second table adds at most 2000 on top of the carried amount, with no items,
        // so the total equals the time.
        Assert.InRange(paid.TimeAmount - paid.CarryAmount, 0, 2000);
        Assert.Equal(paid.TimeAmount, paid.TotalAmount);
        Assert.Equal(0, paid.DebtAmount);
        // History shows when play began, not when the session reached the last table.
        Assert.True(paid.StartedAt < moved.StartedAt.AddMinutes(-15));
    }

    [Fact]
    public async Task Short_payment_needs_debt_and_a_customer()
    {
        var s = await fx.OwnerAsync("bida");
        var table = await TableAsync(s, 60000);
        // Ten minutes at 60000 an hour leaves about 10000 owed, so a payment of 0 is short.
        await s.Service.BidaOpenSessionAsync(table.Id, null, Ago(10));
        var id = (await FloorAsync(s, table.Id)).ActiveSession!.Id;

        var shortPay = await Assert.ThrowsAsync<ApiException>(() => s.Service.BidaPaySessionAsync(id, 0, 0, false, "cash", null, ""));
        Assert.Contains("chưa đủ", shortPay.Message);
        // Debt is allowed only with a customer; passing null gets the exact refusal message.
        var noCustomer = await Assert.ThrowsAsync<ApiException>(() => s.Service.BidaPaySessionAsync(id, 0, 0, true, "cash", null, ""));
        Assert.Equal("Muốn ghi nợ thì phải chọn khách hàng có hồ sơ.", noCustomer.Message);
        // Neither refused payment closes the session; the table is still occupied.
        Assert.True((await FloorAsync(s, table.Id)).IsOccupied);
    }

    [Fact]
    public async Task Quick_sale_takes_stock_and_cash_and_lists_with_receipt()
    {
        var s = await fx.OwnerAsync("bida");
        var snack = await ProductAsync(s, 12000, 5);
        // The default account is used so its balance can be compared before and after the sale.
        var account = (await s.Service.ReferenceAsync()).Accounts.First(a => a.IsDefault);
        await s.Service.BidaConfirmCashRetailAsync(new
        {
            items = new[] { new { product_id = snack.Id, quantity = 2.0, unit_price = 12000.0, discount_amount = 0.0, tax_rate = 0.0 } },
            total_amount = 24000.0, discount_amount = 0.0, account_id = account.Id, customer_id = "",
        });

        // The first listed sale is taken to be the one just made. Its customer name is the label
        // the server uses when no customer is given.
        var sale = (await s.Service.BidaRetailSalesAsync())[0];
        Assert.Equal((24000d, "cash", "Khách lẻ"), (sale.TotalAmount, sale.PaymentMethod, sale.CustomerName));
        var refData = await s.Service.ReferenceAsync();
        // Two units leave 5 − 2 = 3 in stock, and the account gains 2 × 12000 = 24000.
        Assert.Equal(3, refData.Products.Single(p => p.Id == snack.Id).StockOnHand);
        Assert.Equal(account.CurrentBalance + 24000, refData.Accounts.Single(a => a.Id == account.Id).CurrentBalance);
        // The receipt is fetched through the raw client by its path, as HTML text.
        var html = await s.Service.Client.GetRawAsync($"/api/v1/bida/retail-sales/{sale.Id}/receipt");
        Assert.Contains(sale.InvoiceNo, html);
        Assert.Contains(snack.Name, html);
    }

    [Fact]
    public async Task Cancelled_session_shows_in_history_and_the_activity_log()
    {
        var s = await fx.OwnerAsync("bida");
        var cola = await ProductAsync(s, 15000, 4);
        var table = await TableAsync(s, 60000);
        await s.Service.BidaOpenSessionAsync(table.Id);
        var id = (await FloorAsync(s, table.Id)).ActiveSession!.Id;
        await s.Service.BidaAddOrderAsync(id, cola.Id, cola.Name, 3, 15000);
        Assert.Contains(await s.Service.BidaSessionsAsync("active"), x => x.Id == id);

        await s.Service.BidaCancelSessionAsync(id);
        // The three units ordered are returned when the session is cancelled: 4 − 3 + 3 = 4.
        Assert.Equal(4, (await s.Service.ReferenceAsync()).Products.Single(p => p.Id == cola.Id).StockOnHand);
        Assert.Contains(await s.Service.BidaSessionsAsync("cancelled"), x => x.Id == id);
        Assert.DoesNotContain(await s.Service.BidaSessionsAsync("active"), x => x.Id == id);
        // The log is shared by all tests, so it is narrowed to this table's events.
        var events = (await s.Service.BidaActivityAsync()).Where(e => e.TableName == table.Name).ToList();
        // Newest first. The middle event carries the order amount, 3 × 15000 = 45000, and every
        // event names the signed-in user as staff.
        Assert.Equal(["cancel_session", "add_order", "open_session"], events.Select(e => e.Action));
        Assert.All(events, e => Assert.Equal(s.User!.FullName, e.StaffName));
        Assert.Equal(45000, events[1].Amount);
    }
}
