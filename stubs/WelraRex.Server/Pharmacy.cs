/*
 * Server replacement (stub): the pharmacy vertical as the p-* pages call it. Drugs (each mirrored
 * as a shared ProductItem so stock, reports and promotions see it) with their sale units and drug
 * info; stock held in batches (base units) per warehouse, taken nearest expiry first (FEFO) on a
 * sale and put back into the same batches on a return; purchases of batches, stock-take and
 * disposal; a movement log that gives the controlled-drug register; prescriptions kept from sales;
 * the shift report; the settings; and the queue of sales pushed to the national pharmacy database
 * (NationalDrugDb) when the link is on.
 */
using System.Globalization;
using System.Text.Json;
using WelraRex.Core.Models;
using WelraRex.Core.Services;

namespace WelraRex.Server;

/// <summary>One batch (lot) of a drug in a warehouse; quantities in base units, cost per base unit.</summary>
public sealed class PharmaBatch
{
    public string Id { get; set; } = Api.NewId();
    public string ProductId { get; set; } = "";
    public string WarehouseId { get; set; } = "";
    public string BatchNo { get; set; } = "";
    public DateTime? MfgDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public double QtyBase { get; set; }
    public double ReceivedQtyBase { get; set; }
    public double UnitCost { get; set; }

    public int? DaysToExpiry => ExpiryDate is { } e ? (e.Date - DateTime.Today).Days : null;
    /// <summary>An expiry date of today counts as passed, as the purchase page treats it.</summary>
    public bool IsExpired => DaysToExpiry <= 0;
}

/// <summary>A sale line in the unit sold, with the base quantity taken from each batch.</summary>
public sealed class PharmaLine
{
    public string ProductId { get; set; } = "";
    public string Name { get; set; } = "";
    public string UnitName { get; set; } = "";
    public double Quantity { get; set; }
    public double UnitPrice { get; set; }
    public string Dosage { get; set; } = "";
    public List<(PharmaBatch Batch, double Qty)> Taken { get; } = new();
}

public sealed class PharmaSale
{
    public PharmacySaleRow Row { get; set; } = new();
    public string? CustomerId { get; set; }
    public string AccountId { get; set; } = "";
    public string Method { get; set; } = "cash";
    public double Subtotal { get; set; }
    public double Discount { get; set; }
    /// <summary>What the customer handed over (may exceed the total: change).</summary>
    public double Received { get; set; }
    public double Cogs { get; set; }
    public string StaffName { get; set; } = "";
    public List<PharmaLine> Lines { get; } = new();
    public DateTimeOffset? ReturnedAt { get; set; }
    public string ReturnReason { get; set; } = "";
}

/// <summary>One stock movement of a batch (positive in): opening, import, sale, return, dispose, stocktake.</summary>
public sealed record PharmaLog(DateTimeOffset At, string ProductId, string BatchNo, double Delta, string Kind, string Doc, string Note);

/// <summary>A sale waiting for, or sent to, the national pharmacy database.</summary>
public sealed class PharmaSyncItem
{
    public string Id { get; set; } = Api.NewId();
    public string InvoiceNo { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public int ItemCount { get; set; }
    public double Total { get; set; }
    public string Status { get; set; } = "pending";
    public DateTimeOffset? SentAt { get; set; }
    public string AckCode { get; set; } = "";
}

public sealed partial class BizData
{
    public List<DrugListItem> PharmaDrugs { get; } = new();
    public List<PharmaBatch> PharmaBatches { get; } = new();
    public List<PharmaSale> PharmaSales { get; } = new();
    public List<PharmaLog> PharmaLogs { get; } = new();
    public List<object> PharmaPrescriptions { get; } = new();
    public List<PharmaSyncItem> PharmaSyncQueue { get; } = new();
    public PharmacySettings PharmaSettings { get; } = new() { NearExpiryDays = 90, BlockExpiredSale = true };
    public DateTimeOffset? PharmaLastSync { get; set; }

    public DrugListItem Drug(string id)
        => PharmaDrugs.FirstOrDefault(d => d.Id == id) ?? throw Api.NotFound("Không tìm thấy thuốc.");

    /// <summary>Moves a batch's stock, the shared stock of its product and writes the movement.</summary>
    public void MoveBatch(PharmaBatch b, double delta, string kind, string doc, string note = "")
    {
        b.QtyBase += delta;
        MoveStock(b.ProductId, b.WarehouseId, delta);
        // The product's average cost follows its stocked batches, so the reports value the stock.
        var stocked = PharmaBatches.Where(x => x.ProductId == b.ProductId && x.QtyBase > 0).ToList();
        if (stocked.Count > 0) Product(b.ProductId).AverageCost = stocked.Sum(x => x.QtyBase * x.UnitCost) / stocked.Sum(x => x.QtyBase);
        PharmaLogs.Add(new PharmaLog(DateTimeOffset.Now, b.ProductId, b.BatchNo, delta, kind, doc, note));
    }
}

public static class PharmacyEndpoints
{
    private static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/pharmacy/reference", (Ctx c) => Api.Ok(new PharmacyRefWrap
        {
            Reference = new ReferenceData
            {
                Customers = c.Data.Customers, Suppliers = c.Data.Suppliers, Warehouses = c.Data.Warehouses,
                Accounts = c.Data.Accounts.Where(a => !c.Data.RetiredAccounts.Contains(a.Id)).ToList(),
                Categories = c.Data.Categories,
            },
            Drugs = Drugs(c.Data, ""),
            Settings = c.Data.PharmaSettings,
        }));

        api.MapGet("/pharmacy/dashboard", (Ctx c) =>
        {
            var d = c.Data;
            var today = d.PharmaSales.Where(s => s.Row.IssuedAt.Date == DateTime.Today).ToList();
            var stocked = d.PharmaBatches.Where(b => b.QtyBase > 0).ToList();
            return Api.Ok(new
            {
                today_revenue = today.Sum(s => s.Row.Total), today_invoices = today.Count,
                near_expiry_batches = stocked.Count(b => !b.IsExpired && b.DaysToExpiry <= d.PharmaSettings.NearExpiryDays),
                expired_batches = stocked.Count(b => b.IsExpired),
                low_stock_drugs = Drugs(d, "").Count(x => x.StockOnHand <= x.MinStock),
                pending_sync = d.PharmaSyncQueue.Count(q => q.Status == "pending"),
            });
        });

        api.MapGet("/pharmacy/drugs", (Ctx c, string? q) => Api.Ok(new DrugsWrap { Drugs = Drugs(c.Data, q ?? "") }));

        api.MapPost("/pharmacy/drugs", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var d = c.Data;
            var name = b.Str("name").Trim();
            if (name.Length == 0) throw Api.Invalid("Vui lòng nhập tên thuốc.");
            var id = b.Str("product_id");
            var sku = b.Str("sku").Trim();
            if (sku.Length > 0 && d.Products.Any(p => p.Sku == sku && p.Id != id)) throw Api.Conflict($"Mã SKU “{sku}” đã được dùng.");
            var units = b.Has("units") ? JsonSerializer.Deserialize<List<ProductUnit>>(b.GetProperty("units"), Api.Json) ?? new() : new();
            if (units.Count == 0) throw Api.Invalid("Thuốc phải có ít nhất một đơn vị bán.");
            var info = b.Has("drug_info") ? JsonSerializer.Deserialize<DrugInfo>(b.GetProperty("drug_info"), Api.Json) ?? new() : new();
            var isNew = id.Length == 0;
            var drug = isNew ? new DrugListItem { Id = Api.NewId() } : d.Drug(id);
            var baseUnit = units.FirstOrDefault(u => u.IsBase) ?? units.OrderBy(u => u.Factor).First();
            drug.Name = name; drug.Sku = sku; drug.Barcode = b.Str("barcode").Trim(); drug.ImageUrl = b.Str("image_url");
            drug.CategoryName = b.Str("category_name").Trim(); drug.MinStock = b.Num("min_stock");
            drug.Units = units; drug.DrugInfo = info; drug.SalePrice = baseUnit.SalePrice;
            drug.IsRx = info.DrugClass is "rx" or "controlled";
            var product = isNew ? new ProductItem { Id = drug.Id, Type = "goods", Status = "active" } : d.Product(drug.Id);
            product.Name = name; product.Sku = sku; product.ImageUrl = drug.ImageUrl; product.CategoryName = drug.CategoryName;
            product.UnitName = baseUnit.UnitName; product.SalePrice = drug.SalePrice; product.MinStock = drug.MinStock;
            product.IsLowStock = product.StockOnHand <= product.MinStock;
            if (isNew)
            {
                d.PharmaDrugs.Add(drug);
                d.Products.Add(product);
                // Opening stock has no batch number or expiry of its own: it becomes an undated batch, sold last.
                var opening = b.Num("opening_stock");
                if (opening > 0)
                {
                    var batch = new PharmaBatch { ProductId = drug.Id, WarehouseId = d.Warehouse(b.Str("opening_warehouse_id")).Id, BatchNo = "TONDAU", ReceivedQtyBase = opening };
                    d.PharmaBatches.Add(batch);
                    d.MoveBatch(batch, opening, "opening", "Tồn đầu kỳ");
                }
            }
            return Api.Ok(new { id = drug.Id });
        });

        api.MapDelete("/pharmacy/drugs/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            var d = c.Data;
            var drug = d.Drug(id);
            if (d.PharmaBatches.Any(b => b.ProductId == id && b.QtyBase > 0))
                throw Api.Conflict($"Thuốc “{drug.Name}” còn tồn trong các lô — huỷ hoặc bán hết trước khi xoá.");
            d.PharmaDrugs.Remove(drug);
            d.PharmaBatches.RemoveAll(b => b.ProductId == id);
            d.Products.RemoveAll(p => p.Id == id);
            foreach (var key in d.Stock.Keys.Where(k => k.Product == id).ToList()) d.Stock.Remove(key);
            return Api.Ok();
        });

        api.MapGet("/pharmacy/batches", (Ctx c, string? product_id) => Api.Ok(new BatchesWrap
        {
            Batches = c.Data.PharmaBatches.Where(b => string.IsNullOrEmpty(product_id) || b.ProductId == product_id)
                .OrderBy(b => b.ExpiryDate ?? DateTime.MaxValue).Select(b => View(c.Data, b)).ToList(),
        }));

        // Stocked batches whose expiry falls within near_expiry_days of today, the expired ones included.
        api.MapGet("/pharmacy/batches/expiring", (Ctx c) => Api.Ok(new BatchesWrap
        {
            Batches = c.Data.PharmaBatches.Where(b => b.QtyBase > 0 && b.DaysToExpiry <= c.Data.PharmaSettings.NearExpiryDays)
                .OrderBy(b => b.ExpiryDate).Select(b => View(c.Data, b)).ToList(),
        }));

        api.MapPost("/pharmacy/batches/{id}/stocktake", (Ctx c, string id, JsonElement b) =>
        {
            c.RequireManager();
            var batch = Batch(c.Data, id);
            var actual = b.Num("actual_qty");
            if (actual < 0) throw Api.Invalid("Tồn đếm thực tế không được âm.");
            c.Data.MoveBatch(batch, actual - batch.QtyBase, "stocktake", "Kiểm kê", b.Str("note").Trim());
            return Api.Ok();
        });

        api.MapPost("/pharmacy/batches/{id}/dispose", (Ctx c, string id, JsonElement b) =>
        {
            c.RequireManager();
            var batch = Batch(c.Data, id);
            var qty = b.Num("quantity");
            if (qty <= 0) throw Api.Invalid("Số lượng huỷ phải lớn hơn 0.");
            if (qty > batch.QtyBase) throw Api.Invalid("Số lượng huỷ vượt quá tồn của lô.");
            c.Data.MoveBatch(batch, -qty, "dispose", "Huỷ lô", b.Str("reason").Trim());
            return Api.Ok();
        });

        api.MapPost("/pharmacy/import", (Ctx c, JsonElement b) =>
        {
            var d = c.Data;
            var wh = d.Warehouse(b.Str("warehouse_id"));
            var supplier = d.Supplier(b.StrOrNull("supplier_id"));
            var lines = b.Arr("lines").ToList();
            if (lines.Count == 0) throw Api.Invalid("Phiếu nhập phải có ít nhất một dòng.");
            var docNo = d.NextNumber("PN");
            var total = 0.0;
            foreach (var l in lines)
            {
                var drug = d.Drug(l.Str("product_id"));
                var qty = l.Num("quantity") * Factor(drug, l.Str("unit_name"));
                var batchNo = l.Str("batch_no").Trim();
                if (qty <= 0 || batchNo.Length == 0) throw Api.Invalid($"Dòng “{drug.Name}” thiếu số lượng hoặc số lô.");
                var expiry = Date(l.Str("expiry_date")) ?? throw Api.Invalid($"Dòng “{drug.Name}” có hạn dùng không hợp lệ (yyyy-mm-dd).");
                if (expiry <= DateTime.Today) throw Api.Invalid($"Dòng “{drug.Name}” có hạn dùng đã qua — không nhập được.");
                var cost = l.Num("unit_cost") * l.Num("quantity") / qty;
                total += l.Num("quantity") * l.Num("unit_cost");
                // The same batch number of the same drug in the same warehouse is the same lot: its
                // quantity grows, its cost is averaged and its first expiry is kept.
                var batch = d.PharmaBatches.FirstOrDefault(x => x.ProductId == drug.Id && x.WarehouseId == wh.Id && x.BatchNo == batchNo);
                if (batch is null)
                    d.PharmaBatches.Add(batch = new PharmaBatch { ProductId = drug.Id, WarehouseId = wh.Id, BatchNo = batchNo, ExpiryDate = expiry, MfgDate = Date(l.Str("mfg_date")) });
                batch.UnitCost = batch.QtyBase > 0 ? (batch.QtyBase * batch.UnitCost + qty * cost) / (batch.QtyBase + qty) : cost;
                batch.ReceivedQtyBase += qty;
                d.MoveBatch(batch, qty, "import", docNo);
                drug.PurchasePrice = cost;
                d.Product(drug.Id).PurchasePrice = cost;
            }
            var paid = Math.Min(Math.Max(0, b.Num("paid_amount")), total);
            if (paid > 0) d.MoveMoney(b.Str("account_id"), -paid, "purchase", $"Nhập thuốc {docNo}", b.Str("method", "cash"));
            if (supplier is not null) supplier.PayableBalance += total - paid;
            d.Activity("purchase", $"Nhập thuốc {docNo}" + (supplier is null ? "" : " — " + supplier.Name), total,
                paid >= total ? "paid" : paid > 0 ? "partial" : "unpaid");
            return Api.Ok(new { id = docNo });
        });

        api.MapPost("/pharmacy/sales", (Ctx c, JsonElement b) => Api.Ok(new { id = Sell(c, b).Row.Id }));

        api.MapGet("/pharmacy/sales", (Ctx c, string? from, string? to) => Api.Ok(new PharmacySalesWrap
        {
            Sales = c.Data.PharmaSales.Where(s => InRange(s.Row.IssuedAt, from, to))
                .OrderByDescending(s => s.Row.IssuedAt).Select(s => s.Row).ToList(),
        }));

        api.MapPost("/pharmacy/sales/{id}/return", (Ctx c, string id, JsonElement b) =>
        {
            c.RequireManager();
            var d = c.Data;
            var sale = Sale(d, id);
            if (sale.Row.Status == "returned") throw Api.Conflict("Hoá đơn này đã được hoàn trả.");
            var no = sale.Row.InvoiceNo;
            foreach (var (batch, qty) in sale.Lines.SelectMany(l => l.Taken)) d.MoveBatch(batch, qty, "return", no, b.Str("reason").Trim());
            var collected = sale.Row.Paid;
            if (collected > 0) d.MoveMoney(sale.AccountId, -collected, "sale_return", $"Hoàn trả hoá đơn {no}", sale.Method);
            if (d.Customer(sale.CustomerId) is { } cust) cust.ReceivableBalance -= sale.Row.Debt;
            d.Sold(c, "pharmacy", no, -sale.Row.Total, -sale.Cogs, 0, sale.CustomerId, $"Trả hàng {no}", "returned");
            sale.Row.Status = "returned";
            sale.ReturnedAt = DateTimeOffset.Now;
            sale.ReturnReason = b.Str("reason").Trim();
            return Api.Ok();
        });

        api.MapGet("/pharmacy/sales/{id}/receipt", (Ctx c, string id) =>
        {
            var s = Sale(c.Data, id);
            var biz = c.Business;
            var html = BillHtml.Build(new BillData
            {
                Title = "HOÁ ĐƠN BÁN THUỐC", ShopName = biz.Name, ShopAddress = biz.Address, ShopPhone = biz.Phone,
                ShopTaxCode = biz.TaxCode, InvoiceNo = s.Row.InvoiceNo, IssuedAt = s.Row.IssuedAt,
                CustomerName = s.Row.CustomerName.Length > 0 ? s.Row.CustomerName : "Khách lẻ",
                CustomerPhone = c.Data.Customers.FirstOrDefault(x => x.Id == s.CustomerId)?.Phone,
                CashierName = s.StaffName,
                Lines = s.Lines.Select(l => new BillLine
                {
                    Name = l.Name, Unit = l.UnitName, Quantity = l.Quantity, UnitPrice = l.UnitPrice,
                    LineTotal = l.Quantity * l.UnitPrice, Note = l.Dosage.Length > 0 ? l.Dosage : null,
                }).ToList(),
                Subtotal = s.Subtotal, Discount = s.Discount, Total = s.Row.Total, Paid = s.Received, Debt = s.Row.Debt,
                Method = s.Method, Note = s.ReturnedAt is null ? null : "Đã hoàn trả: " + s.ReturnReason,
            });
            return Results.Content(html, "text/html; charset=utf-8");
        });

        api.MapGet("/pharmacy/shift-report", (Ctx c, string? date) =>
        {
            var d = c.Data;
            var day = Date(date ?? "") ?? throw Api.Invalid("Ngày không hợp lệ (yyyy-mm-dd).");
            var end = new DateTimeOffset(day.AddDays(1));
            var sales = d.PharmaSales.Where(s => s.Row.IssuedAt.Date == day).ToList();
            var returns = d.PharmaSales.Where(s => s.ReturnedAt?.Date == day).ToList();
            var cashIds = d.Accounts.Where(a => a.Type == "cash").Select(a => a.Id).ToHashSet();
            var cashMoves = d.Moves.Where(m => cashIds.Contains(m.AccountId) && m.At.Date == day).ToList();
            if (sales.Count == 0 && returns.Count == 0 && cashMoves.Count == 0) return Api.Ok(new { });
            return Api.Ok(new
            {
                date = day.ToString("yyyy-MM-dd"),
                invoice_count = sales.Count,
                revenue = sales.Sum(s => s.Row.Total),
                collected_cash = sales.Where(s => s.Method == "cash").Sum(s => s.Row.Paid),
                collected_bank_transfer = sales.Where(s => s.Method != "cash").Sum(s => s.Row.Paid),
                debt = sales.Sum(s => s.Row.Debt),
                return_count = returns.Count,
                return_amount = returns.Sum(s => s.Row.Total),
                net_revenue = sales.Sum(s => s.Row.Total) - returns.Sum(s => s.Row.Total),
                cash_in = cashMoves.Where(m => m.Amount > 0).Sum(m => m.Amount),
                cash_out = cashMoves.Where(m => m.Amount < 0).Sum(m => -m.Amount),
                // The cash accounts' balance at the end of that day: today's balance less what moved after it.
                closing_cash = d.Accounts.Where(a => cashIds.Contains(a.Id)).Sum(a => a.CurrentBalance)
                    - d.Moves.Where(m => cashIds.Contains(m.AccountId) && m.At >= end).Sum(m => m.Amount),
            });
        });

        api.MapGet("/pharmacy/prescriptions", (Ctx c) => Api.Ok(new { prescriptions = c.Data.PharmaPrescriptions.AsEnumerable().Reverse() }));

        // "Nhập – xuất – tồn" of the drugs classed controlled, from the movement log.
        api.MapGet("/pharmacy/controlled-register", (Ctx c, string? from, string? to) =>
        {
            var d = c.Data;
            var drugs = d.PharmaDrugs.Where(x => x.DrugInfo.DrugClass == "controlled").ToDictionary(x => x.Id);
            var logs = d.PharmaLogs.Where(l => drugs.ContainsKey(l.ProductId)).ToList();
            var inRange = logs.Where(l => InRange(l.At, from, to)).ToList();
            if (inRange.Count == 0) return Api.Ok(new { });
            var start = Date(from ?? "");
            return Api.Ok(new
            {
                movements = inRange.Select(l => new
                {
                    at = l.At, drug = drugs[l.ProductId].Name, batch_no = l.BatchNo, kind = KindLabel(l.Kind),
                    qty_in = Math.Max(0, l.Delta), qty_out = Math.Max(0, -l.Delta), document = l.Doc, note = l.Note,
                }),
                drugs = drugs.Values.Select(x =>
                {
                    var opening = logs.Where(l => l.ProductId == x.Id && start is { } s && l.At < new DateTimeOffset(s)).Sum(l => l.Delta);
                    var mine = inRange.Where(l => l.ProductId == x.Id).ToList();
                    var qin = mine.Where(l => l.Delta > 0).Sum(l => l.Delta);
                    var qout = mine.Where(l => l.Delta < 0).Sum(l => -l.Delta);
                    return new
                    {
                        drug = x.Name, unit = x.Units.FirstOrDefault(u => u.IsBase)?.UnitName ?? "", opening,
                        qty_in = qin, qty_out = qout, closing = opening + qin - qout,
                    };
                }).Where(x => x.opening != 0 || x.qty_in != 0 || x.qty_out != 0),
            });
        });

        // An empty reply is the page's "link not enabled"; once enabled the stats are never empty.
        api.MapGet("/pharmacy/sync", (Ctx c) =>
        {
            var d = c.Data;
            if (!d.PharmaSettings.ConnectNationalDb) return Api.Ok(new { });
            return Api.Ok(new
            {
                stats = new
                {
                    enabled = true, gpp_code = d.PharmaSettings.GppCode, total = d.PharmaSyncQueue.Count,
                    pending = d.PharmaSyncQueue.Count(q => q.Status == "pending"),
                    sent = d.PharmaSyncQueue.Count(q => q.Status == "sent"), last_sync_at = d.PharmaLastSync,
                },
                queue = d.PharmaSyncQueue.AsEnumerable().Reverse().Select(q => new
                {
                    invoice_no = q.InvoiceNo, created_at = q.CreatedAt, item_count = q.ItemCount, total = q.Total,
                    status = q.Status, sent_at = q.SentAt, ack_code = q.AckCode,
                }),
            });
        });

        api.MapPost("/pharmacy/sync/run", (Ctx c) =>
        {
            c.RequireManager();
            var d = c.Data;
            if (!d.PharmaSettings.ConnectNationalDb) throw Api.Invalid("Chưa bật liên thông Dược Quốc gia trong Thiết lập.");
            var pending = d.PharmaSyncQueue.Where(q => q.Status == "pending").ToList();
            var acks = NationalDrugDb.Send(d.PharmaSettings.GppCode, pending);
            for (var i = 0; i < pending.Count; i++)
            {
                pending[i].Status = "sent"; pending[i].SentAt = DateTimeOffset.Now; pending[i].AckCode = acks[i];
            }
            d.PharmaLastSync = DateTimeOffset.Now;
            return Api.Ok();
        });

        api.MapGet("/pharmacy/settings", (Ctx c) => Api.Ok(c.Data.PharmaSettings));

        api.MapPut("/pharmacy/settings", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var s = c.Data.PharmaSettings;
            s.NearExpiryDays = b.Int("near_expiry_days", s.NearExpiryDays);
            s.BlockExpiredSale = b.Bool("block_expired_sale", s.BlockExpiredSale);
            s.RequirePrescriptionInfo = b.Bool("require_prescription_info", s.RequirePrescriptionInfo);
            s.GppCode = b.Str("gpp_code", s.GppCode).Trim();
            s.LoyaltyEnabled = b.Bool("loyalty_enabled", s.LoyaltyEnabled);
            s.ConnectNationalDb = b.Bool("connect_national_db", s.ConnectNationalDb);
            return Api.Ok();
        });
    }

    /// <summary>POST /pharmacy/sales: batches nearest expiry first, money and debt as in retail.</summary>
    private static PharmaSale Sell(Ctx c, JsonElement b)
    {
        var d = c.Data;
        var wh = d.Warehouse(b.Str("warehouse_id"));
        var customer = d.Customer(b.StrOrNull("customer_id"));
        var sale = new PharmaSale { CustomerId = customer?.Id, Method = b.Str("method", "cash"), StaffName = c.User.FullName };
        // Allocate every line first against what is left, so a refusal leaves no batch touched.
        var left = new Dictionary<PharmaBatch, double>();
        foreach (var l in b.Arr("lines"))
        {
            var drug = d.Drug(l.Str("product_id"));
            var line = new PharmaLine
            {
                ProductId = drug.Id, Name = drug.Name, UnitName = l.Str("unit_name"), Quantity = l.Num("quantity"),
                UnitPrice = l.Num("unit_price"), Dosage = l.Str("dosage").Trim(),
            };
            if (line.Quantity <= 0) throw Api.Invalid($"Số lượng “{drug.Name}” phải lớn hơn 0.");
            var need = line.Quantity * Factor(drug, line.UnitName);
            var batches = d.PharmaBatches
                .Where(x => x.ProductId == drug.Id && x.WarehouseId == wh.Id && !(d.PharmaSettings.BlockExpiredSale && x.IsExpired))
                .OrderBy(x => x.ExpiryDate ?? DateTime.MaxValue);
            foreach (var batch in batches)
            {
                var take = Math.Min(need, left.GetValueOrDefault(batch, batch.QtyBase));
                if (take <= 0) continue;
                left[batch] = left.GetValueOrDefault(batch, batch.QtyBase) - take;
                line.Taken.Add((batch, take));
                need -= take;
                if (need <= 0) break;
            }
            if (need > 1e-9)
                throw new ApiError(409, WelraRex.Core.Api.ApiErrorCodes.InsufficientStock,
                    $"Không đủ tồn kho còn hạn cho “{drug.Name}” ở {wh.Name} (thiếu {need:0.##} {drug.Units.FirstOrDefault(u => u.IsBase)?.UnitName}).");
            sale.Lines.Add(line);
        }
        if (sale.Lines.Count == 0) throw Api.Invalid("Đơn thuốc đang trống.");

        sale.Subtotal = sale.Lines.Sum(l => l.Quantity * l.UnitPrice);
        sale.Discount = Math.Max(0, b.Num("discount_amount"));
        var total = Math.Max(0, sale.Subtotal - sale.Discount);
        sale.Received = Math.Max(0, b.Num("paid_amount"));
        var collected = Math.Min(sale.Received, total);
        var debt = total - collected;
        if (debt > 0.5 && customer is null) throw Api.Invalid("Khách lẻ phải thanh toán đủ. Chọn khách có hồ sơ nếu muốn ghi nợ.");

        var no = d.NextNumber("HD");
        foreach (var (batch, qty) in sale.Lines.SelectMany(l => l.Taken)) d.MoveBatch(batch, -qty, "sale", no);
        sale.Cogs = sale.Lines.SelectMany(l => l.Taken).Sum(t => t.Qty * t.Batch.UnitCost);
        var status = debt <= 0.5 ? "paid" : collected > 0 ? "partial" : "unpaid";
        if (collected > 0) sale.AccountId = d.MoveMoney(b.Str("account_id"), collected, "sale", $"Bán thuốc {no}", sale.Method).Id;
        else sale.AccountId = d.Account(b.Str("account_id")).Id;
        if (customer is not null) customer.ReceivableBalance += debt;
        sale.Row = new PharmacySaleRow
        {
            Id = Api.NewId(), InvoiceNo = no, IssuedAt = DateTimeOffset.Now, CustomerName = customer?.Name ?? "",
            ItemCount = sale.Lines.Count, Total = total, Paid = collected, Debt = debt, Status = status,
        };
        d.PharmaSales.Add(sale);
        d.Sold(c, "pharmacy", no, total, sale.Cogs, 0, customer?.Id, $"Bán thuốc {no}", status);

        if (b.Has("prescription"))
        {
            var p = b.GetProperty("prescription");
            d.PharmaPrescriptions.Add(new
            {
                prescription_no = p.Str("prescription_no"), issued_at = sale.Row.IssuedAt, patient_name = p.Str("patient_name"),
                patient_phone = p.Str("patient_phone"), diagnosis = p.Str("diagnosis"), doctor_name = p.Str("doctor_name"),
                clinic_name = p.Str("clinic_name"), invoice_no = no,
                drugs = string.Join("; ", sale.Lines.Select(l => $"{l.Name} × {l.Quantity:0.##} {l.UnitName}" + (l.Dosage.Length > 0 ? $" ({l.Dosage})" : ""))),
            });
        }
        if (d.PharmaSettings.ConnectNationalDb)
            d.PharmaSyncQueue.Add(new PharmaSyncItem { InvoiceNo = no, ItemCount = sale.Lines.Count, Total = total });
        return sale;
    }

    /// <summary>The drug list with its stock figures worked out from the batches.</summary>
    private static List<DrugListItem> Drugs(BizData d, string q)
    {
        var list = d.PharmaDrugs.Where(x => q.Length == 0 || new[] { x.Name, x.DrugInfo.GenericName, x.DrugInfo.RegistrationNo, x.Barcode, x.Sku }
            .Any(f => f.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
        foreach (var x in list)
        {
            var stocked = d.PharmaBatches.Where(b => b.ProductId == x.Id && b.QtyBase > 0).ToList();
            x.StockOnHand = stocked.Sum(b => b.QtyBase);
            x.BatchCount = stocked.Count;
            x.NearestExpiry = stocked.Where(b => b.ExpiryDate.HasValue).Select(b => (DateTimeOffset?)new DateTimeOffset(b.ExpiryDate!.Value)).Min();
            x.AverageCost = x.StockOnHand > 0 ? stocked.Sum(b => b.QtyBase * b.UnitCost) / x.StockOnHand : x.PurchasePrice;
        }
        return list;
    }

    private static DrugBatch View(BizData d, PharmaBatch b) => new()
    {
        Id = b.Id, ProductName = d.PharmaDrugs.FirstOrDefault(x => x.Id == b.ProductId)?.Name ?? "", BatchNo = b.BatchNo,
        MfgDate = b.MfgDate is { } m ? new DateTimeOffset(m) : null, ExpiryDate = b.ExpiryDate is { } e ? new DateTimeOffset(e) : null,
        DaysToExpiry = b.DaysToExpiry, IsExpired = b.IsExpired, QtyBase = b.QtyBase, ReceivedQtyBase = b.ReceivedQtyBase, UnitCost = b.UnitCost,
    };

    private static PharmaBatch Batch(BizData d, string id)
        => d.PharmaBatches.FirstOrDefault(b => b.Id == id) ?? throw Api.NotFound("Không tìm thấy lô thuốc.");

    private static PharmaSale Sale(BizData d, string id)
        => d.PharmaSales.FirstOrDefault(s => s.Row.Id == id) ?? throw Api.NotFound("Không tìm thấy hoá đơn.");

    /// <summary>Base units in one of the unit; an empty or unknown unit counts as the base (factor 1), as the POS does.</summary>
    private static double Factor(DrugListItem drug, string unitName)
        => drug.Units.FirstOrDefault(u => u.UnitName == unitName) is { Factor: > 0 } u ? u.Factor : 1;

    /// <summary>A typed date: yyyy-MM-dd, else as a Vietnamese user writes it (dd/MM/yyyy).</summary>
    private static DateTime? Date(string s)
    {
        s = s.Trim();
        if (DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        return s.Length > 0 && DateTime.TryParse(s, Vi, DateTimeStyles.None, out d) ? d.Date : null;
    }

    /// <summary>from/to are calendar days; to includes its whole day; an empty bound is open.</summary>
    private static bool InRange(DateTimeOffset at, string? from, string? to)
        => (Date(from ?? "") is not { } f || at >= new DateTimeOffset(f)) && (Date(to ?? "") is not { } t || at < new DateTimeOffset(t.AddDays(1)));

    private static string KindLabel(string kind) => kind switch
    {
        "opening" => "Tồn đầu kỳ", "import" => "Nhập kho", "sale" => "Xuất bán", "return" => "Khách trả",
        "dispose" => "Huỷ", _ => "Kiểm kê",
    };
}
