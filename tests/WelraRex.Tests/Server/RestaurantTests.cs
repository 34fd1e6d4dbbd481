/*
 * The restaurant vertical through ApiService against the server replacement: floor (open a table,
 * order rounds, move), areas, kitchen display, menu (sold out keeps the image, leaves the dashboard's
 * count) and bills (totals, payment, receipt), with the rules that can go wrong.
 */
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Services;

namespace WelraRex.Tests.Server;

/// <summary>
/// xUnit runs every class in the "server" collection one after another with one shared
/// ServerFixture, so these tests use the same server and seed businesses.
/// </summary>
[Collection("server")]
public sealed class RestaurantTests(ServerFixture fx)
{
    /// <summary>
    /// The name, a space and the first 8 hex digits of a GUID: "Bàn" (3 characters) becomes "Bàn "
    /// plus 8 hex digits, 12 characters in all.
    /// </summary>
    private static string U(string name) => $"{name} {Guid.NewGuid():N}"[..(name.Length + 9)];

    /// <summary>A new table and a new dish (VAT 8 %) in a new category, by unique names.</summary>
    private static async Task<(RestaurantTable Table, MenuItem Dish)> SetUpAsync(ApiService api, double price = 50_000, string image = "")
    {
        // A table for 4 people with an empty area id, so it belongs to no area.
        var tableName = U("Bàn");
        await api.RCreateTableAsync(tableName, "", 4);
        var catName = U("Món chính");
        await api.RCreateMenuCategoryAsync(catName, "book", 1);
        // The category is found by its unique name, because the create call is awaited without
        // using its result.
        var cat = (await api.RMenuCategoriesAsync()).Single(x => x.Name == catName);
        var dishName = U("Phở bò");
        await api.RCreateMenuItemAsync(new { category_id = cat.Id, name = dishName, image_url = image, description = "", price,
            unit = "tô", prep_time_minutes = 10, vat_rate = 8, is_available = true });
        // The new category holds only this dish, so Single on its items returns it.
        return ((await api.RTablesAsync()).Single(t => t.Name == tableName), (await api.RMenuItemsAsync(cat.Id)).Single());
    }

    /// <summary>
    /// One order round of a single line at the dish's own price.
    /// </summary>
    private static object Round(MenuItem m, int qty) => new { items = new[] { new { menu_item_id = m.Id, item_name = m.Name, quantity = qty, unit_price = m.Price, note = "" } } };

    /// <summary>
    /// Opens the table, then finds the session by table id; Single works because a table holds at
    /// most one session, as the refused second open below shows.
    /// </summary>
    private static async Task<DiningSession> OpenAsync(ApiService api, RestaurantTable t, int guests = 2)
    {
        await api.ROpenSessionAsync(t.Id, guests);
        return (await api.RSessionsAsync()).Single(s => s.TableId == t.Id);
    }

    [Fact]
    public async Task Table_is_opened_ordered_in_two_rounds_and_moved()
    {
        var api = (await fx.OwnerAsync("restaurant")).Service;
        var (table, dish) = await SetUpAsync(api);
        var s = await OpenAsync(api, table, 3);
        // The session starts "active" with the guest count it was opened with.
        Assert.Equal(("active", 3), (s.Status, s.GuestCount));
        Assert.Equal("occupied", (await api.RTablesAsync()).Single(t => t.Id == table.Id).Status);
        // A second session on the same occupied table is refused.
        await Assert.ThrowsAsync<ApiException>(() => api.ROpenSessionAsync(table.Id, 2));
        // An occupied table cannot be deleted.
        await Assert.ThrowsAsync<ApiException>(() => api.RDeleteTableAsync(table.Id));

        await api.RCreateOrderAsync(s.Id, Round(dish, 2));
        await api.RCreateOrderAsync(s.Id, Round(dish, 1));
        var orders = await api.RSessionOrdersAsync(s.Id);
        // Each order call is one round, numbered 1 and 2 in the order they were sent.
        Assert.Equal(new[] { 1, 2 }, orders.Select(o => o.Round));
        // (2 + 1) × 50 000 = 150 000.
        Assert.Equal(150_000, orders.Sum(o => o.LineTotal));

        // Moving onto a taken table is refused; onto a free one the orders follow.
        var (other, _) = await SetUpAsync(api);
        // Opening a session makes the second table occupied, which the first move attempt must be
        // refused for.
        var s2 = await OpenAsync(api, other);
        var e = await Assert.ThrowsAsync<ApiException>(() => api.RMoveTableAsync(s.Id, other.Id));
        Assert.Equal(ApiErrorCodes.Conflict, e.Code);
        // Closing the other session frees that table, so the same move then goes through.
        await api.RCloseSessionAsync(s2.Id);
        await api.RMoveTableAsync(s.Id, other.Id);
        var tables = await api.RTablesAsync();
        Assert.Equal(("empty", "occupied"), (tables.Single(t => t.Id == table.Id).Status, tables.Single(t => t.Id == other.Id).Status));
        // The session keeps its id across the move, and both rounds still belong to it.
        Assert.Equal(2, (await api.RSessionOrdersAsync(s.Id)).Count);
    }

    [Fact]
    public async Task Area_names_its_tables_and_its_delete_leaves_them_without_one()
    {
        var api = (await fx.OwnerAsync("restaurant")).Service;
        var name = U("Sân vườn");
        await api.RCreateAreaAsync(name, "Ngoài trời", 1);
        var area = (await api.RAreasAsync()).Single(a => a.Name == name);
        // Renames the area and changes its description and order; the table created next must show
        // the new name.
        await api.RUpdateAreaAsync(area.Id, name + " B", "", 2);
        var tableName = U("Bàn");
        await api.RCreateTableAsync(tableName, area.Id, 4);
        Assert.Equal(name + " B", (await api.RTablesAsync()).Single(t => t.Name == tableName).AreaName);

        await api.RDeleteAreaAsync(area.Id);
        Assert.DoesNotContain(await api.RAreasAsync(), a => a.Id == area.Id);
        // Deleting the area keeps the table and clears its area id to null.
        Assert.Null((await api.RTablesAsync()).Single(t => t.Name == tableName).AreaId);
    }

    [Fact]
    public async Task Kitchen_moves_an_item_forward_only_until_served()
    {
        var api = (await fx.OwnerAsync("restaurant")).Service;
        var (table, dish) = await SetUpAsync(api);
        var s = await OpenAsync(api, table);
        await api.RCreateOrderAsync(s.Id, Round(dish, 1));
        // The kitchen display lists every open item of the business, so the item is found by this
        // test's table name.
        var item = (await api.RKdsAsync()).Single(k => k.TableName == table.Name);
        Assert.Equal(("pending", 1), (item.Status, item.Round));

        // Skipping from pending straight to ready is refused: preparing must come first.
        await Assert.ThrowsAsync<ApiException>(() => api.RUpdateOrderItemStatusAsync(item.ItemId, "ready"));
        await api.RUpdateOrderItemStatusAsync(item.ItemId, "preparing");
        await api.RUpdateOrderItemStatusAsync(item.ItemId, "ready");
        // Going back from ready to preparing is refused, because an item only moves forward.
        await Assert.ThrowsAsync<ApiException>(() => api.RUpdateOrderItemStatusAsync(item.ItemId, "preparing"));
        await api.RUpdateOrderItemStatusAsync(item.ItemId, "served");

        // A served item leaves the kitchen display but keeps its served status on the session's
        // order.
        Assert.DoesNotContain(await api.RKdsAsync(), k => k.ItemId == item.ItemId);
        Assert.Equal("served", (await api.RSessionOrdersAsync(s.Id)).Single().Status);
    }

    [Fact]
    public async Task Sold_out_keeps_the_image_and_refuses_orders()
    {
        var api = (await fx.OwnerAsync("restaurant")).Service;
        var (table, dish) = await SetUpAsync(api, image: "/uploads/pho.jpg");
        // The number of products on sale, read before the dish is marked sold out.
        var onSale = (await api.DashboardAsync("day")).Metrics.Products;
        // The page's "Báo hết" body: every field but image_url.
        await api.RUpdateMenuItemAsync(dish.Id, new { category_id = dish.CategoryId, name = dish.Name, description = "", price = dish.Price,
            unit = dish.Unit, prep_time_minutes = dish.PrepTime, vat_rate = dish.VatRate, is_available = false });
        // The update body has no image_url, yet the image and the unit are kept.
        var m = (await api.RMenuItemsAsync(dish.CategoryId)).Single();
        Assert.Equal((false, "/uploads/pho.jpg", "tô"), (m.IsAvailable, m.ImageUrl, m.Unit));
        // The category still counts the sold-out dish.
        Assert.Equal(1, (await api.RMenuCategoriesAsync()).Single(c => c.Id == dish.CategoryId).ItemCount);
        // The dashboard's on-sale count drops by exactly this one dish.
        Assert.Equal(onSale - 1, (await api.DashboardAsync("day")).Metrics.Products);

        var s = await OpenAsync(api, table);
        // Ordering a sold-out dish is refused with a message containing "tạm hết".
        var e = await Assert.ThrowsAsync<ApiException>(() => api.RCreateOrderAsync(s.Id, Round(dish, 1)));
        Assert.Contains("tạm hết", e.Message);
    }

    [Fact]
    public async Task Bill_with_vat_service_and_discount_is_paid_and_frees_the_table()
    {
        var api = (await fx.OwnerAsync("restaurant")).Service;
        var (table, dish) = await SetUpAsync(api, price: 100_000);
        var s = await OpenAsync(api, table);
        await api.RCreateOrderAsync(s.Id, Round(dish, 2));
        // The bill is generated with VAT included, a 5 % service charge and a discount of 10 000.
        await api.RGenerateBillAsync(s.Id, new { include_vat = true, service_charge_percent = 5, discount_amount = 10_000 });
        // Generating the bill moves the session from active to billing.
        Assert.Equal("billing", (await api.RSessionsAsync()).Single(x => x.Id == s.Id).Status);

        var bill = (await api.RBillsAsync()).Single(b => b.TableName == table.Name);
        // 200 000 + 8 % VAT 16 000 + 5 % service 10 000 − 10 000.
        Assert.Equal((200_000d, 16_000d, 10_000d, 10_000d, 216_000d, "unpaid"),
            (bill.Subtotal, bill.VatAmount, bill.ServiceCharge, bill.Discount, bill.Total, bill.PaymentStatus));

        // 200 000 is less than the 216 000 due, so the payment is refused.
        await Assert.ThrowsAsync<ApiException>(() => api.RPayBillAsync(bill.Id, "cash", 200_000));
        var dash = (await api.DashboardAsync("day")).Metrics;
        var cash = (await api.ReferenceAsync()).Accounts.Single(a => a.IsDefault).CurrentBalance;
        // Paying 250 000 against 216 000: the check below expects the account to rise only by the
        // total.
        await api.RPayBillAsync(bill.Id, "cash", 250_000);
        Assert.Equal("paid", (await api.RBillAsync(bill.Id))!.Bill.PaymentStatus);
        // Payment closes the session and frees the table.
        Assert.DoesNotContain(await api.RSessionsAsync(), x => x.Id == s.Id);
        Assert.Equal("empty", (await api.RTablesAsync()).Single(t => t.Id == table.Id).Status);
        var m = (await api.DashboardAsync("day")).Metrics;
        // Revenue grows by the 200 000 subtotal and output tax by the 16 000 VAT. Here the service
        // charge and the discount cancel out, so this check cannot tell whether either one is part
        // of revenue.
        Assert.Equal((200_000d, 16_000d), (m.Revenue - dash.Revenue, m.OutputTax - dash.OutputTax));
        Assert.Equal(cash + 216_000, (await api.ReferenceAsync()).Accounts.Single(a => a.IsDefault).CurrentBalance);

        var html = await api.RReceiptAsync(bill.Id);
        Assert.Contains(bill.BillNumber, html);
        // The total is printed with a dot as thousands separator and "đ", as 216.000đ.
        Assert.Contains("216.000đ", html);
        // The receipt is a complete HTML page ending in a closing body and html tag.
        Assert.EndsWith("</body></html>", html);
    }
}
