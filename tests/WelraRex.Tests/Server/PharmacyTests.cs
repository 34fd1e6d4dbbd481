/*
 * The pharmacy endpoints of the server replacement, through the app's own ApiService in the seed
 * pharmacy business: drugs with units, batches bought and sold nearest expiry first, the shift
 * report, returns into the same batches, the expiry window, stock-take, the controlled register and
 * the national sync.
 */
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Services;

namespace WelraRex.Tests.Server;

[Collection("server")]
public sealed class PharmacyTests(ServerFixture fx)
{
    /// <summary>
    /// Formatted once, when the class is first used, in the yyyy-MM-dd form that the sales,
    /// shift-report and register queries below take as their day bounds.
    /// </summary>
    private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");
    /// <summary>
    /// Gives the date n days from today in the same form, so InDays(200) is an expiry that the
    /// server reports back as DaysToExpiry 200 in the import test.
    /// </summary>
    private static string InDays(int n) => DateTime.Today.AddDays(n).ToString("yyyy-MM-dd");

    /// <summary>A new drug sold by the tablet (1.000) or the strip of 10 (9.000), as PharmacyDrugsPage saves it.</summary>
    private static async Task<DrugListItem> DrugAsync(SessionService s, string drugClass = "otc", double opening = 0, string id = "", string? name = null)
    {
        // The default name is "Thuốc " plus the first 8 hex digits of a new GUID, so each call
        // gets its own drug in the shared seed business and the lookup by name below finds just
        // this one; a name passed in is kept as it is.
        name ??= "Thuốc " + Guid.NewGuid().ToString("N")[..8];
        // The two units make one strip worth 10 tablets, so quantities and costs given in "Vỉ" are
        // multiplied by 10 in base units; opening_stock is in tablets and, as the first test
        // checks, becomes one batch.
        await s.Service.PSaveDrugAsync(new
        {
            product_id = id, name, image_url = "", sku = Fmt.NewCode("PH"), barcode = "", category_name = "", min_stock = 0.0,
            opening_stock = opening, opening_warehouse_id = "",
            units = new[] { new { unit_name = "Viên", factor_to_base = 1.0, sale_price = 1000.0, is_base = true, sort_order = 0 },
                            new { unit_name = "Vỉ", factor_to_base = 10.0, sale_price = 9000.0, is_base = false, sort_order = 1 } },
            drug_info = new { generic_name = "Paracetamol", strength = "500mg", dosage_form = "", registration_no = "", manufacturer = "",
                drug_class = drugClass, packaging = "", storage_condition = "", item_kind = "drug" },
        });
        // Reads the list back filtered by the new name; Single throws unless exactly one drug
        // carries it, which also proves the save took effect.
        return (await s.Service.PDrugsAsync(name)).Single(d => d.Name == name);
    }

    /// <summary>
    /// Each tuple becomes one purchase line whose quantity and cost are in the named unit.
    /// Supplier, warehouse and account are left empty and nothing is paid, so only stock and
    /// inventory value move.
    /// </summary>
    private static Task ImportAsync(SessionService s, DrugListItem d, params (string No, double Qty, string Unit, double Cost, string Expiry)[] lines)
        => s.Service.PImportStockAsync(new
        {
            supplier_id = "", supplier_name = "", warehouse_id = "", account_id = "", paid_amount = 0.0, method = "cash", note = "",
            lines = lines.Select(l => new { product_id = d.Id, unit_name = l.Unit, quantity = l.Qty, unit_cost = l.Cost, batch_no = l.No, mfg_date = "", expiry_date = l.Expiry }),
        });

    /// <summary>
    /// paid_amount is qty × price before the order discount, so with a discount the body offers
    /// more than is due. The discount test (2 × 9000 paid 18000, discount 1000) expects Paid and
    /// the cash rise to stop at the total of 17000.
    /// </summary>
    private static Task SellAsync(SessionService s, DrugListItem d, double qty, string unit, double price, double discount = 0, object? prescription = null)
        => s.Service.PCreateSaleAsync(new
        {
            customer_id = "", customer_name = "", warehouse_id = "", account_id = "", paid_amount = qty * price, discount_amount = discount,
            method = "cash", note = "", redeem_points = 0.0, prescription,
            lines = new[] { new { product_id = d.Id, unit_name = unit, quantity = qty, unit_price = price, discount_amount = 0.0, tax_rate = 0.0, dosage = "2 viên/ngày", usage_note = "" } },
        });

    /// <summary>
    /// Maps batch number to remaining base quantity. ToDictionary throws on a repeated batch
    /// number, so the expected maps also check that a batch number bought twice stays a single
    /// batch and that emptied batches are still listed with 0.
    /// </summary>
    private static async Task<Dictionary<string, double>> BatchesAsync(SessionService s, DrugListItem d)
        => (await s.Service.PBatchesAsync(d.Id)).ToDictionary(b => b.BatchNo, b => b.QtyBase);

    /// <summary>
    /// The whole settings body is sent on every call. The defaults (90-day window, national sync
    /// off) are what the tests that change a setting send again afterwards, so later tests in the
    /// shared business see the usual state.
    /// </summary>
    private static Task SettingsAsync(SessionService s, int nearDays = 90, bool connect = false)
        => s.Service.PUpdateSettingsAsync(new { near_expiry_days = nearDays, block_expired_sale = true, require_prescription_info = false,
            gpp_code = "GPP-01", loyalty_enabled = false, connect_national_db = connect });

    [Fact]
    public async Task Drug_keeps_its_units_and_is_deleted_only_without_stock()
    {
        // An owner session in the seed pharmacy business, which every test shares; hence the
        // unique names and the before/after differences used throughout.
        var s = await fx.OwnerAsync("pharmacy");
        var d = await DrugAsync(s, "rx", opening: 50);
        // drug_class "rx" shows up as IsRx, SalePrice is the base unit's 1000, and the opening 50
        // tablets form one batch.
        Assert.Equal((true, 1000.0, 50.0, 1), (d.IsRx, d.SalePrice, d.StockOnHand, d.BatchCount));
        // Factors 1.0 and 10.0 format as "1" and "10", so the units come back in sort_order with
        // their factors unchanged.
        Assert.Equal(["Viên:1", "Vỉ:10"], d.Units.Select(u => $"{u.UnitName}:{u.Factor}"));

        // Deleting is refused with Conflict while the drug still has stock on hand.
        var refused = await Assert.ThrowsAsync<ApiException>(() => s.Service.PDeleteDrugAsync(d.Id));
        Assert.Equal(ApiErrorCodes.Conflict, refused.Code);

        var batch = (await s.Service.PBatchesAsync(d.Id)).Single();
        // Disposing all 50 tablets of the only batch empties the stock, which is what lets the
        // delete below go through.
        await s.Service.PDisposeBatchAsync(batch.Id, 50, "Hỏng");
        await s.Service.PDeleteDrugAsync(d.Id);
        Assert.DoesNotContain(await s.Service.PDrugsAsync(), x => x.Id == d.Id);
    }

    [Fact]
    public async Task Import_raises_batches_in_base_units_and_pays_from_the_account()
    {
        var s = await fx.OwnerAsync("pharmacy");
        var d = await DrugAsync(s);
        // Read first because other tests add stock to the same business; the check below compares
        // only the increase.
        var stockValue = (await s.Service.LifetimeStatsAsync()).InventoryValue;
        await ImportAsync(s, d, ("A1", 3, "Vỉ", 9000, InDays(200)), ("B1", 20, "Viên", 1000, InDays(400)));
        // Same batch number and expiry as before: A1 becomes 3 + 1 = 4 strips = 40 tablets, and
        // 9000 per strip gives a unit cost of 900 per tablet.
        await ImportAsync(s, d, ("A1", 1, "Vỉ", 9000, InDays(200)));
        var batches = await s.Service.PBatchesAsync(d.Id);
        var a1 = batches.Single(b => b.BatchNo == "A1");
        Assert.Equal((40.0, 40.0, 900.0, 200), (a1.QtyBase, a1.ReceivedQtyBase, a1.UnitCost, a1.DaysToExpiry));
        Assert.Equal(20, batches.Single(b => b.BatchNo == "B1").QtyBase);
        // The increase is 40 × 900 + 20 × 1000 = 56 000, compared to 3 decimal places.
        Assert.Equal(stockValue + 40 * 900 + 20 * 1000, (await s.Service.LifetimeStatsAsync()).InventoryValue, 3);

        var cash = (await s.Service.PReferenceAsync()).Accounts.Single(a => a.IsDefault).CurrentBalance;
        await s.Service.PImportStockAsync(new
        {
            supplier_id = "", supplier_name = "", warehouse_id = "", account_id = "", paid_amount = 5000.0, method = "cash", note = "",
            lines = new[] { new { product_id = d.Id, unit_name = "Viên", quantity = 10.0, unit_cost = 1000.0, batch_no = "C1", mfg_date = "", expiry_date = InDays(300) } },
        });
        // Only the 5000 actually paid leaves the default account, although the line is worth 10 ×
        // 1000 = 10 000.
        Assert.Equal(cash - 5000, (await s.Service.PReferenceAsync()).Accounts.Single(a => a.IsDefault).CurrentBalance);
    }

    [Fact]
    public async Task Sale_takes_the_nearest_expiry_first_and_records_its_totals()
    {
        var s = await fx.OwnerAsync("pharmacy");
        var d = await DrugAsync(s);
        // GAN (10 tablets, 200 days) expires before XA (30 tablets, 400 days), so GAN should be
        // drawn first.
        await ImportAsync(s, d, ("XA", 30, "Viên", 800, InDays(400)), ("GAN", 10, "Viên", 900, InDays(200)));
        var cash = (await s.Service.PReferenceAsync()).Accounts.Single(a => a.IsDefault).CurrentBalance;

        // 2 strips = 20 tablets: all 10 from GAN, then 10 from XA, leaving XA 20 and GAN 0. Total
        // = 2 × 9000 − 1000 = 17 000.
        await SellAsync(s, d, 2, "Vỉ", 9000, discount: 1000);

        Assert.Equal(new Dictionary<string, double> { ["XA"] = 20, ["GAN"] = 0 }, await BatchesAsync(s, d));
        // The test relies on the newest of today's sales coming first in the list.
        var sale = (await s.Service.PSalesAsync(Today, Today))[0];
        Assert.Equal((17000.0, 17000.0, 0.0, "paid", 1), (sale.Total, sale.Paid, sale.Debt, sale.Status, sale.ItemCount));
        Assert.Equal(cash + 17000, (await s.Service.PReferenceAsync()).Accounts.Single(a => a.IsDefault).CurrentBalance);
        var drug = (await s.Service.PDrugsAsync(d.Name)).Single();
        // The list at 108 still shows GAN with 0, yet BatchCount is 1, so the count covers only
        // batches that still hold stock.
        Assert.Equal((20.0, 1), (drug.StockOnHand, drug.BatchCount));
        // The receipt is HTML: it must carry the invoice number and be closed with a body end tag.
        var html = await s.Service.PReceiptAsync(sale.Id);
        Assert.Contains(sale.InvoiceNo, html);
        Assert.Contains("</body>", html);
    }

    [Fact]
    public async Task Shift_report_adds_a_cash_sale_to_the_day()
    {
        var s = await fx.OwnerAsync("pharmacy");
        var d = await DrugAsync(s, opening: 10);
        // Reads four figures of the day's report; a property that is absent counts as 0, so the
        // first reading works on a day with no sales yet.
        async Task<double[]> ReportAsync()
        {
            var r = await s.Service.PShiftReportAsync(Today);
            return new[] { "invoice_count", "revenue", "collected_cash", "closing_cash" }.Select(k => r.TryGetProperty(k, out var v) ? v.GetDouble() : 0).ToArray();
        }
        var before = await ReportAsync();
        await SellAsync(s, d, 2, "Viên", 1000);
        // Differences, because other tests also sell today: one invoice, 2 × 1000 = 2000 revenue,
        // all of it collected in cash and added to the closing cash.
        Assert.Equal(new[] { 1d, 2000, 2000, 2000 }, (await ReportAsync()).Zip(before, (a, b) => a - b));
    }

    [Fact]
    public async Task Return_puts_stock_back_into_the_same_batches_once()
    {
        var s = await fx.OwnerAsync("pharmacy");
        var d = await DrugAsync(s);
        // The sale of 12 takes R1's 5 and then 7 of R2's 20, leaving R1 0, R2 13 and R3 20.
        await ImportAsync(s, d, ("R1", 5, "Viên", 800, InDays(100)), ("R2", 20, "Viên", 800, InDays(150)), ("R3", 20, "Viên", 800, InDays(500)));
        await SellAsync(s, d, 12, "Viên", 1000);
        // R0 (50 days) is bought after the sale and is now the nearest expiry. A return that
        // refilled by expiry order would go into R0; going back into the sold batches leaves R0 at
        // 10.
        await ImportAsync(s, d, ("R0", 10, "Viên", 800, InDays(50)));
        var sale = (await s.Service.PSalesAsync(Today, Today))[0];

        await s.Service.PReturnSaleAsync(sale.Id, new { reason = "Khách đổi ý" });

        // R1 back to 5 and R2 back to 20 shows the 12 tablets went to the batches they came from.
        Assert.Equal(new Dictionary<string, double> { ["R0"] = 10, ["R1"] = 5, ["R2"] = 20, ["R3"] = 20 }, await BatchesAsync(s, d));
        Assert.Equal("returned", (await s.Service.PSalesAsync(Today, Today)).Single(x => x.Id == sale.Id).Status);
        // A sale already marked returned refuses a second return with Conflict.
        var again = await Assert.ThrowsAsync<ApiException>(() => s.Service.PReturnSaleAsync(sale.Id, new { reason = "Lần hai" }));
        Assert.Equal(ApiErrorCodes.Conflict, again.Code);
    }

    [Fact]
    public async Task Insufficient_stock_is_refused_and_leaves_the_batches_alone()
    {
        var s = await fx.OwnerAsync("pharmacy");
        var d = await DrugAsync(s);
        // T1 15 tablets + T2 1 strip (10 tablets) = 25 on hand, so 26 is one too many.
        await ImportAsync(s, d, ("T1", 15, "Viên", 800, InDays(100)), ("T2", 1, "Vỉ", 8000, InDays(300)));
        var error = await Assert.ThrowsAsync<ApiException>(() => SellAsync(s, d, 26, "Viên", 1000));
        Assert.Equal(ApiErrorCodes.InsufficientStock, error.Code);
        // Both batches keep their full quantities, so the refusal does not take T1's 15 before
        // failing.
        Assert.Equal(new Dictionary<string, double> { ["T1"] = 15, ["T2"] = 10 }, await BatchesAsync(s, d));
    }

    [Fact]
    public async Task Expiring_list_holds_the_batches_within_the_near_expiry_window()
    {
        var s = await fx.OwnerAsync("pharmacy");
        // A 30-day window: E30 sits on the boundary, E31 one day past it.
        await SettingsAsync(s, nearDays: 30);
        var d = await DrugAsync(s);
        await ImportAsync(s, d, ("E30", 5, "Viên", 800, InDays(30)), ("E31", 5, "Viên", 800, InDays(31)));
        // The expiry list covers every drug of the business, so only this drug's batches are kept.
        var mine = (await s.Service.PExpiringBatchesAsync()).Where(b => b.ProductName == d.Name).ToList();
        // Restored before the assertions, so a failing check still leaves the 90-day default for
        // later tests.
        await SettingsAsync(s);
        var near = Assert.Single(mine);
        // Only E30 is listed, so a batch exactly on the window's edge counts as near expiry and
        // the next day does not.
        Assert.Equal(("E30", 30, false), (near.BatchNo, near.DaysToExpiry, near.IsExpired));
    }

    [Fact]
    public async Task Stock_take_sets_the_counted_quantity_and_dispose_lowers_it()
    {
        var s = await fx.OwnerAsync("pharmacy");
        var d = await DrugAsync(s);
        await ImportAsync(s, d, ("K1", 10, "Viên", 800, InDays(100)));
        var batch = (await s.Service.PBatchesAsync(d.Id)).Single();
        // The count sets the batch to 7 rather than subtracting 7; the dispose then takes 2,
        // giving 5.
        await s.Service.PStockTakeAsync(batch.Id, 7, "Đếm thiếu 3 viên");
        await s.Service.PDisposeBatchAsync(batch.Id, 2, "Vỡ vỉ");
        Assert.Equal(5, (await s.Service.PDrugsAsync(d.Name)).Single().StockOnHand);
        // 6 is more than the 5 left, so the dispose is refused.
        await Assert.ThrowsAsync<ApiException>(() => s.Service.PDisposeBatchAsync(batch.Id, 6, "Quá tồn"));
    }

    [Fact]
    public async Task Controlled_register_and_prescriptions_follow_the_sales()
    {
        var s = await fx.OwnerAsync("pharmacy");
        // The "controlled" class is what puts the drug into the controlled register read below.
        var d = await DrugAsync(s, "controlled");
        await ImportAsync(s, d, ("S1", 30, "Viên", 800, InDays(100)));
        // "DT-" plus 6 hex digits of a GUID, so the prescription can be found by its number among
        // those of other tests.
        var rxNo = "DT-" + Guid.NewGuid().ToString("N")[..6];
        await SellAsync(s, d, 5, "Viên", 1000, prescription: new { prescription_no = rxNo, patient_name = "Nguyễn Văn A", patient_phone = "",
            diagnosis = "Đau", doctor_name = "BS B", clinic_name = "PK C" });

        var register = await s.Service.PControlledRegisterAsync(Today, Today);
        var row = register.GetProperty("drugs").EnumerateArray().Single(x => x.GetProperty("drug").GetString() == d.Name);
        // A new drug opens the day at 0; the import brings in 30 and the sale takes out 5, so
        // closing = 0 + 30 − 5 = 25.
        Assert.Equal((0.0, 30.0, 5.0, 25.0), (row.GetProperty("opening").GetDouble(), row.GetProperty("qty_in").GetDouble(),
            row.GetProperty("qty_out").GetDouble(), row.GetProperty("closing").GetDouble()));
        // The prescription sent with the sale is stored and listed with its patient.
        var rx = (await s.Service.PPrescriptionsAsync()).GetProperty("prescriptions").EnumerateArray()
            .Single(x => x.GetProperty("prescription_no").GetString() == rxNo);
        Assert.Equal("Nguyễn Văn A", rx.GetProperty("patient_name").GetString());
    }

    [Fact]
    public async Task Sales_join_the_national_queue_and_run_sends_them()
    {
        var s = await fx.OwnerAsync("pharmacy");
        await SettingsAsync(s, connect: false);
        // With the national connection off, the queue response is an empty JSON object with no
        // properties at all.
        Assert.False((await s.Service.PSyncQueueAsync()).EnumerateObject().Any());
        await SettingsAsync(s, connect: true);
        var d = await DrugAsync(s);
        await ImportAsync(s, d, ("Q1", 10, "Viên", 800, InDays(100)));
        await SellAsync(s, d, 1, "Viên", 1000);
        var no = (await s.Service.PSalesAsync(Today, Today))[0].InvoiceNo;

        var queue = await s.Service.PSyncQueueAsync();
        // At least one entry is pending, since sales from other tests may also be queued.
        Assert.True(queue.GetProperty("stats").GetProperty("pending").GetInt32() >= 1);
        // Picks this test's invoice out of the queue by its number.
        string Status(System.Text.Json.JsonElement q) => q.GetProperty("queue").EnumerateArray()
            .Single(x => x.GetProperty("invoice_no").GetString() == no).GetProperty("status").GetString()!;
        Assert.Equal("pending", Status(queue));
        await s.Service.PSyncNowAsync();
        queue = await s.Service.PSyncQueueAsync();
        // Settings go back to the default (sync off) before the checks, so a failed assertion does
        // not leave the connection on.
        await SettingsAsync(s);
        // After the run the invoice is sent and nothing is left pending.
        Assert.Equal(("sent", 0), (Status(queue), queue.GetProperty("stats").GetProperty("pending").GetInt32()));
    }
}
