/*
 * Server replacement (stub): retail trade as SalesPosPage, SalesHistoryPage, PurchasePage,
 * WarehouseReturnsPage and StockCheckPage call it. Sales (stock out, money in, the unpaid part on
 * the customer's receivable, whole-sale return), goods receipts (stock in, average cost, the
 * unpaid part on the supplier's payable), returns of goods to suppliers and stock counts.
 */
using System.Globalization;
using System.Text.Json;
using WelraRex.Core.Api;
using WelraRex.Core.Models;

namespace WelraRex.Server;

/// <summary>A stored sale: what GET /sales/{id} shows plus what a return needs to undo it.</summary>
public sealed class SaleDoc
{
    public SaleDetail D { get; init; } = new();
    public string Status { get; set; } = "";
    public string? CustomerId { get; init; }
    public string WarehouseId { get; init; } = "";
    public string AccountId { get; init; } = "";
    public double Cogs { get; init; }
    public List<(string ProductId, double Quantity)> Lines { get; } = new();
}

/// <summary>A stored supplier return with the ids a cancel needs.</summary>
public sealed class ReturnDoc
{
    public PurchaseReturn R { get; init; } = new();
    public string? SupplierId { get; init; }
    public string WarehouseId { get; init; } = "";
    public List<(string ProductId, double Quantity)> Lines { get; } = new();
}

public sealed partial class BizData
{
    public List<SaleDoc> Sales { get; } = new();
    public List<PurchaseRow> Purchases { get; } = new();
    public List<ReturnDoc> PurchaseReturns { get; } = new();
    /// <summary>Stock counts with the warehouse each one counts.</summary>
    public List<(StockCheck Check, string WarehouseId)> StockChecks { get; } = new();
}

public static class TradeEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        // ===== Sales =====
        api.MapPost("/sales", (Ctx c, JsonElement b) =>
        {
            var d = c.Data;
            var wh = d.Warehouse(b.StrOrNull("warehouse_id"));
            var customer = d.Customer(b.StrOrNull("customer_id"));
            var lines = b.Arr("items").Select(i => (P: d.Product(i.Str("product_id")), Qty: i.Num("quantity"),
                Price: i.Num("unit_price"), Disc: i.Num("discount_amount"), Rate: i.Num("tax_rate"))).ToList();
            if (lines.Count == 0) throw Api.Invalid("Giỏ hàng đang trống.");
            if (lines.Any(l => l.Qty <= 0)) throw Api.Invalid("Số lượng phải lớn hơn 0.");
            // The same product may come twice (a paid line and its gift line): stock is checked on the sum.
            foreach (var g in lines.GroupBy(l => l.P))
                if (d.StockIn(g.Key.Id, wh.Id) < g.Sum(l => l.Qty))
                    throw new ApiError(409, ApiErrorCodes.InsufficientStock,
                        $"Không đủ tồn kho: {g.Key.Name} trong {wh.Name} chỉ còn {d.StockIn(g.Key.Id, wh.Id):0.##}.");

            // Line maths as CartLine: sub = qty × price − discount, tax on sub.
            var items = lines.Select(l =>
            {
                var sub = l.Qty * l.Price - l.Disc;
                var tax = sub * l.Rate / 100;
                return new SaleItem { ProductName = l.P.Name, UnitName = l.P.UnitName ?? "", Quantity = l.Qty,
                    UnitPrice = l.Price, TaxAmount = tax, LineTotal = sub + tax };
            }).ToList();
            var total = items.Sum(i => i.LineTotal);
            // Paying more than the total is change handed back, not an error.
            var paid = Math.Max(0, Math.Min(b.Num("paid_amount"), total));
            var debt = Math.Max(0, Math.Round(total - paid, 2));
            if (debt > 0 && customer is null)
                throw Api.Invalid("Khách lẻ phải thanh toán đủ. Chọn khách hàng có hồ sơ nếu muốn ghi nợ.");
            // A credit limit of 0 means no limit.
            if (debt > 0 && customer!.CreditLimit > 0 && customer.ReceivableBalance + debt > customer.CreditLimit)
                throw new ApiError(409, ApiErrorCodes.CreditLimitExceeded, "Khách hàng đã vượt hạn mức công nợ cho phép.");

            var acc = d.Account(b.StrOrNull("account_id"));
            var no = d.NextNumber("HD");
            var sale = new SaleDoc
            {
                D = new SaleDetail
                {
                    Id = Api.NewId(), InvoiceNo = no, IssuedAt = DateTimeOffset.Now,
                    CustomerName = customer?.Name ?? b.StrOrNull("customer_name") ?? "Khách lẻ",
                    Method = b.Str("method", "cash"), Note = b.StrOrNull("note"), Items = items,
                    Subtotal = lines.Sum(l => l.Qty * l.Price), Discount = lines.Sum(l => l.Disc),
                    TaxAmount = items.Sum(i => i.TaxAmount), Total = total, Paid = paid, Debt = debt,
                },
                Status = debt == 0 ? "paid" : paid > 0 ? "partial" : "debt",
                CustomerId = customer?.Id, WarehouseId = wh.Id, AccountId = acc.Id,
                Cogs = lines.Sum(l => l.Qty * l.P.AverageCost),
            };
            foreach (var l in lines)
            {
                d.MoveStock(l.P.Id, wh.Id, -l.Qty);
                sale.Lines.Add((l.P.Id, l.Qty));
            }
            if (paid > 0) d.MoveMoney(acc.Id, paid, "sale", "Thu tiền hoá đơn " + no, sale.D.Method);
            if (customer is not null) customer.ReceivableBalance += debt;
            d.Sales.Add(sale);
            d.Sold(c, "retail", no, total, sale.Cogs, sale.D.TaxAmount, customer?.Id, "Hoá đơn " + no, sale.Status);
            return Api.Ok(new { id = sale.D.Id, invoice_no = no });
        });

        api.MapGet("/sales", (Ctx c, string? from, string? to, string? search) =>
        {
            var q = c.Data.Sales.AsEnumerable();
            if (Day(from) is { } f) q = q.Where(s => s.D.IssuedAt.Date >= f);
            if (Day(to) is { } t) q = q.Where(s => s.D.IssuedAt.Date <= t);
            if (!string.IsNullOrWhiteSpace(search))
                q = q.Where(s => s.D.InvoiceNo.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
                    || s.D.CustomerName.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase));
            return Api.Ok(new SalesWrap
            {
                Sales = q.OrderByDescending(s => s.D.IssuedAt).Select(s => new SaleRow
                {
                    Id = s.D.Id, InvoiceNo = s.D.InvoiceNo, IssuedAt = s.D.IssuedAt, CustomerName = s.D.CustomerName,
                    Total = s.D.Total, Paid = s.D.Paid, Debt = s.D.Debt, Method = s.D.Method, Status = s.Status,
                }).ToList(),
            });
        });

        api.MapGet("/sales/{id}", (Ctx c, string id) =>
        {
            var s = SaleOf(c, id);
            var days = c.Data.Tax.ReturnWindowDays;
            // 0 days turns returns off (the settings page: "0 = tắt").
            s.D.ReturnDeadline = days > 0 ? s.D.IssuedAt.AddDays(days) : null;
            s.D.CanReturn = CanReturn(c, s);
            return Api.Ok(new SaleWrap { Sale = s.D });
        });

        api.MapPost("/sales/{id}/return", (Ctx c, string id) =>
        {
            c.RequireManager();
            var d = c.Data;
            var s = SaleOf(c, id);
            if (s.Status == "returned") throw Api.Conflict("Hoá đơn này đã được hoàn trả.");
            if (!CanReturn(c, s)) throw Api.Conflict("Hoá đơn đã quá thời hạn hoàn trả theo thiết lập của cơ sở.");
            // A product deleted since the sale has no stock left to put back.
            foreach (var (pid, qty) in s.Lines.Where(l => d.Products.Any(p => p.Id == l.ProductId))) d.MoveStock(pid, s.WarehouseId, qty);
            if (s.D.Paid > 0) d.MoveMoney(s.AccountId, -s.D.Paid, "sale_return", "Hoàn tiền hoá đơn " + s.D.InvoiceNo, s.D.Method);
            if (d.Customers.FirstOrDefault(x => x.Id == s.CustomerId) is { } cu) cu.ReceivableBalance -= s.D.Debt;
            s.Status = "returned";
            d.Sold(c, "retail", s.D.InvoiceNo, -s.D.Total, -s.Cogs, -s.D.TaxAmount, s.CustomerId,
                "Hoàn trả hoá đơn " + s.D.InvoiceNo, "returned");
            return Api.Ok();
        });

        // ===== Purchases =====
        api.MapGet("/purchases", (Ctx c, int? limit) =>
            Api.Ok(new PurchasesWrap { Purchases = c.Data.Purchases.AsEnumerable().Reverse().Take(limit ?? 100).ToList() }));

        api.MapPost("/purchases/import-stock", (Ctx c, JsonElement b) =>
        {
            var d = c.Data;
            var wh = d.Warehouse(b.StrOrNull("warehouse_id"));
            var supplier = d.Supplier(b.StrOrNull("supplier_id"));
            var lines = b.Arr("items").Select(i => (P: d.Product(i.Str("product_id")), Qty: i.Num("quantity"),
                Cost: i.Num("unit_cost"), Disc: i.Num("discount_amount"), Rate: i.Num("tax_rate"))).ToList();
            if (lines.Count == 0 || lines.Any(l => l.Qty <= 0))
                throw Api.Invalid("Phiếu nhập phải có ít nhất một dòng hàng với số lượng lớn hơn 0.");
            var total = lines.Sum(l => (l.Qty * l.Cost - l.Disc) * (1 + l.Rate / 100));
            var paid = Math.Max(0, b.Num("paid_amount"));
            if (Math.Round(paid - total, 2) > 0)
                throw new ApiError(400, ApiErrorCodes.PaymentExceedsTotal, "Số tiền đã trả không được lớn hơn tổng giá trị phiếu.");
            var debt = Math.Max(0, Math.Round(total - paid, 2));
            if (debt > 0 && supplier is null) throw Api.Invalid("Muốn ghi nợ thì phải chọn nhà cung cấp.");

            foreach (var l in lines)
            {
                // Weighted average over what is on hand (nothing counts when stock is not positive); cost before VAT.
                var cost = (l.Qty * l.Cost - l.Disc) / l.Qty;
                var onHand = Math.Max(0, l.P.StockOnHand);
                l.P.AverageCost = (onHand * l.P.AverageCost + l.Qty * cost) / (onHand + l.Qty);
                l.P.PurchasePrice = l.Cost;
                d.MoveStock(l.P.Id, wh.Id, l.Qty);
            }
            var no = d.NextNumber("PN");
            if (paid > 0) d.MoveMoney(b.StrOrNull("account_id"), -paid, "purchase", "Trả tiền phiếu nhập " + no, b.Str("method", "cash"));
            if (supplier is not null) supplier.PayableBalance += debt;
            var status = debt == 0 ? "paid" : paid > 0 ? "partial" : "unpaid";
            d.Purchases.Add(new PurchaseRow
            {
                BillNo = no, BillDate = DateTimeOffset.Now, SupplierName = supplier?.Name ?? "", WarehouseName = wh.Name,
                ItemCount = lines.Count, Total = total, Paid = paid, Debt = debt, Status = status,
            });
            d.Activity("purchase", "Phiếu nhập " + no + (supplier is null ? "" : " · " + supplier.Name), total, status);
            return Api.Ok(new { bill_no = no });
        });

        // ===== Returns to suppliers =====
        api.MapGet("/warehouse/returns", (Ctx c) =>
            Api.Ok(new ReturnsWrap { Returns = c.Data.PurchaseReturns.Select(r => r.R).Reverse().ToList() }));
        api.MapGet("/warehouse/returns/{id}", (Ctx c, string id) => Api.Ok(new ReturnWrap { Return = ReturnOf(c, id).R }));

        api.MapPost("/warehouse/returns", (Ctx c, JsonElement b) =>
        {
            var d = c.Data;
            var wh = d.Warehouse(b.StrOrNull("warehouse_id"));
            var supplier = d.Supplier(b.StrOrNull("supplier_id"));
            var lines = b.Arr("items").Select(i => (P: d.Product(i.Str("product_id")), Qty: i.Num("quantity"),
                Cost: i.Num("unit_cost"), Rate: i.Num("tax_rate"))).ToList();
            if (lines.Count == 0 || lines.Any(l => l.Qty <= 0)) throw Api.Invalid("Phiếu trả phải có ít nhất một dòng hàng.");
            foreach (var g in lines.GroupBy(l => l.P))
                if (d.StockIn(g.Key.Id, wh.Id) < g.Sum(l => l.Qty))
                    throw new ApiError(409, ApiErrorCodes.InsufficientStock,
                        $"Không đủ tồn kho: {g.Key.Name} trong {wh.Name} chỉ còn {d.StockIn(g.Key.Id, wh.Id):0.##}.");
            var doc = new ReturnDoc
            {
                R = new PurchaseReturn
                {
                    Id = Api.NewId(), ReturnNumber = d.NextNumber("TH"), CreatedAt = DateTimeOffset.Now,
                    SupplierName = supplier?.Name, WarehouseName = wh.Name, Status = "completed",
                    Items = lines.Select(l => new PurchaseReturnItem
                    {
                        ProductName = l.P.Name, Quantity = l.Qty, UnitCost = l.Cost, TaxRate = l.Rate,
                        LineTotal = l.Qty * l.Cost * (1 + l.Rate / 100),
                    }).ToList(),
                },
                SupplierId = supplier?.Id, WarehouseId = wh.Id,
            };
            doc.R.Total = doc.R.Items.Sum(i => i.LineTotal);
            foreach (var l in lines)
            {
                d.MoveStock(l.P.Id, wh.Id, -l.Qty);
                doc.Lines.Add((l.P.Id, l.Qty));
            }
            if (supplier is not null) supplier.PayableBalance -= doc.R.Total;
            d.PurchaseReturns.Add(doc);
            return Api.Ok(new ReturnWrap { Return = doc.R });
        });

        api.MapDelete("/warehouse/returns/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            var doc = ReturnOf(c, id);
            if (doc.R.Status == "cancelled") throw Api.Conflict("Phiếu trả này đã được huỷ.");
            foreach (var (pid, qty) in doc.Lines.Where(l => c.Data.Products.Any(p => p.Id == l.ProductId))) c.Data.MoveStock(pid, doc.WarehouseId, qty);
            if (c.Data.Suppliers.FirstOrDefault(s => s.Id == doc.SupplierId) is { } sup) sup.PayableBalance += doc.R.Total;
            doc.R.Status = "cancelled";
            return Api.Ok();
        });

        // ===== Stock counts =====
        api.MapGet("/warehouse/stock-checks", (Ctx c) =>
            Api.Ok(new StockChecksWrap { StockChecks = c.Data.StockChecks.Select(x => x.Check).Reverse().ToList() }));
        api.MapGet("/warehouse/stock-checks/{id}", (Ctx c, string id) => Api.Ok(new StockCheckWrap { StockCheck = CheckOf(c, id).Check }));

        api.MapPost("/warehouse/stock-checks", (Ctx c, JsonElement b) =>
        {
            var d = c.Data;
            var wh = d.Warehouse(b.StrOrNull("warehouse_id"));
            // Every active item with its stock on record now; the counted quantity starts equal to it.
            var check = new StockCheck
            {
                Id = Api.NewId(), CheckNumber = d.NextNumber("KK"), CheckedDate = DateTimeOffset.Now,
                WarehouseName = wh.Name, Status = "draft", Notes = b.Str("notes").Trim(),
                Items = d.Products.Where(p => p.Status != "inactive").Select(p => new StockCheckItem
                {
                    ProductId = p.Id, ProductName = p.Name, SystemQty = d.StockIn(p.Id, wh.Id), ActualQty = d.StockIn(p.Id, wh.Id),
                }).ToList(),
            };
            d.StockChecks.Add((check, wh.Id));
            return Api.Ok(new StockCheckWrap { StockCheck = check });
        });

        api.MapPut("/warehouse/stock-checks/{id}/items/{productId}", (Ctx c, string id, string productId, JsonElement b) =>
        {
            var check = Draft(c, id).Check;
            var item = check.Items.FirstOrDefault(i => i.ProductId == productId) ?? throw Api.NotFound("Mặt hàng không có trong phiếu kiểm kho.");
            var qty = b.Num("actual_qty");
            if (qty < 0) throw Api.Invalid("Số lượng thực tế không được âm.");
            item.ActualQty = qty;
            return Api.Ok();
        });

        api.MapPost("/warehouse/stock-checks/{id}/confirm", (Ctx c, string id) =>
        {
            var (check, wid) = Draft(c, id);
            // Stock becomes the counted quantity, whatever moved since the count began.
            foreach (var i in check.Items.Where(i => c.Data.Products.Any(p => p.Id == i.ProductId)))
                c.Data.MoveStock(i.ProductId, wid, (i.ActualQty ?? i.SystemQty) - c.Data.StockIn(i.ProductId, wid));
            check.Status = "confirmed";
            return Api.Ok();
        });
    }

    /// <summary>A query date yyyy-MM-dd, or null when absent or unreadable.</summary>
    private static DateTime? Day(string? s)
        => DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    private static SaleDoc SaleOf(Ctx c, string id)
        => c.Data.Sales.FirstOrDefault(s => s.D.Id == id) ?? throw Api.NotFound("Không tìm thấy hoá đơn.");

    /// <summary>Not returned yet and within the return window of the tax settings.</summary>
    private static bool CanReturn(Ctx c, SaleDoc s)
        => s.Status != "returned" && c.Data.Tax.ReturnWindowDays > 0
            && DateTimeOffset.Now <= s.D.IssuedAt.AddDays(c.Data.Tax.ReturnWindowDays);

    private static ReturnDoc ReturnOf(Ctx c, string id)
        => c.Data.PurchaseReturns.FirstOrDefault(r => r.R.Id == id) ?? throw Api.NotFound("Không tìm thấy phiếu trả hàng.");

    private static (StockCheck Check, string WarehouseId) CheckOf(Ctx c, string id)
    {
        var x = c.Data.StockChecks.FirstOrDefault(s => s.Check.Id == id);
        return x.Check is null ? throw Api.NotFound("Không tìm thấy phiếu kiểm kho.") : x;
    }

    /// <summary>A count that may still change: entering quantities and confirming happen only while draft.</summary>
    private static (StockCheck Check, string WarehouseId) Draft(Ctx c, string id)
    {
        var x = CheckOf(c, id);
        return x.Check.Status != "draft" ? throw Api.Conflict("Phiếu kiểm kho đã được xác nhận.") : x;
    }
}
