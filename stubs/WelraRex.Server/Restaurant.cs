/*
 * Server replacement (stub): the restaurant vertical as RestaurantFloorPage, RestaurantKdsPage,
 * RestaurantMenuPage and RestaurantBillsPage call it. Areas and tables (a table is taken while a
 * dining session on it is active or billing), the menu, dining sessions with their order rounds,
 * the kitchen queue (pending → preparing → ready → served, one step at a time), bills with VAT,
 * service charge and discount, their payment (money in, a sale, the table freed) and the HTML receipt.
 */
using System.Text.Json;
using WelraRex.Core.Models;
using WelraRex.Core.Services;

namespace WelraRex.Server;

/// <summary>One ordered line of a dining session; VatRate is the menu item's rate when it was ordered.</summary>
public sealed class ROrderLine
{
    public string Id { get; set; } = Api.NewId();
    public string SessionId { get; set; } = "";
    public int Round { get; set; }
    public string ItemName { get; set; } = "";
    public double Quantity { get; set; }
    public double UnitPrice { get; set; }
    public double VatRate { get; set; }
    public string Note { get; set; } = "";
    public string Status { get; set; } = "pending";
    public DateTimeOffset OrderedAt { get; set; } = DateTimeOffset.Now;
    public double LineTotal => Quantity * UnitPrice;
}

/// <summary>A bill with the session it was issued for and, once paid, how it was paid.</summary>
public sealed class RBill
{
    public RestaurantBill Bill { get; set; } = new();
    public string SessionId { get; set; } = "";
    public string Method { get; set; } = "";
    public double Received { get; set; }
}

public sealed partial class BizData
{
    public List<RestaurantArea> RAreas { get; } = new();
    public List<RestaurantTable> RTables { get; } = new();
    public List<MenuCategory> RMenuCategories { get; } = new();
    /// <summary>sort_order of each menu category (MenuCategory itself does not carry it).</summary>
    public Dictionary<string, int> RMenuCategoryOrder { get; } = new();
    public List<MenuItem> RMenuItems { get; } = new();
    /// <summary>Every session ever opened; active and billing ones hold their table.</summary>
    public List<DiningSession> RSessions { get; } = new();
    public List<ROrderLine> ROrderLines { get; } = new();
    public List<RBill> RBills { get; } = new();
}

public static class RestaurantEndpoints
{
    /// <summary>The kitchen order of a line's status; each move goes one step forward.</summary>
    private static readonly string[] Steps = { "pending", "preparing", "ready", "served" };
    private static readonly string[] Methods = { "cash", "bank_transfer", "card", "ewallet", "other" };

    public static void Map(RouteGroupBuilder api)
    {
        var r = api.MapGroup("/restaurant");

        // ---- Areas ----
        r.MapGet("/areas", (Ctx c) => Api.Ok(new AreasWrap { Areas = c.Data.RAreas.OrderBy(a => a.SortOrder).ThenBy(a => a.Name).ToList() }));
        r.MapPost("/areas", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var a = new RestaurantArea { Id = Api.NewId() };
            c.Data.RAreas.Add(FillArea(a, b));
            return Api.Ok(new { id = a.Id });
        });
        r.MapPut("/areas/{id}", (Ctx c, string id, JsonElement b) =>
        {
            c.RequireManager();
            FillArea(Area(c, id), b);
            return Api.Ok();
        });
        r.MapDelete("/areas/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            var a = Area(c, id);
            // Its tables stay, without an area (the page's confirm text says so).
            foreach (var t in c.Data.RTables.Where(t => t.AreaId == a.Id)) t.AreaId = null;
            c.Data.RAreas.Remove(a);
            return Api.Ok();
        });

        // ---- Tables ----
        r.MapGet("/tables", (Ctx c) => Api.Ok(new RTablesWrap
        {
            Tables = c.Data.RTables.Select(t => Shown(c, t))
                .OrderBy(t => c.Data.RAreas.FirstOrDefault(a => a.Id == t.AreaId)?.SortOrder ?? int.MaxValue)
                .ThenBy(t => t.Name).ToList(),
        }));
        r.MapPost("/tables", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var t = new RestaurantTable { Id = Api.NewId() };
            c.Data.RTables.Add(FillTable(c, t, b));
            return Api.Ok(new { id = t.Id });
        });
        r.MapPut("/tables/{id}", (Ctx c, string id, JsonElement b) =>
        {
            c.RequireManager();
            FillTable(c, Table(c, id), b);
            return Api.Ok();
        });
        r.MapDelete("/tables/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            var t = Table(c, id);
            if (OpenOn(c, t.Id) is not null) throw Api.Conflict("Bàn đang có khách — kết thúc phiên trước khi xoá.");
            c.Data.RTables.Remove(t);
            return Api.Ok();
        });

        // ---- Menu ----
        r.MapGet("/menu/categories", (Ctx c) => Api.Ok(new MenuCategoriesWrap
        {
            Categories = c.Data.RMenuCategories.OrderBy(x => c.Data.RMenuCategoryOrder.GetValueOrDefault(x.Id))
                .Select(x => new MenuCategory { Id = x.Id, Name = x.Name, Icon = x.Icon, ItemCount = c.Data.RMenuItems.Count(i => i.CategoryId == x.Id) })
                .ToList(),
        }));
        r.MapPost("/menu/categories", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var name = b.Str("name").Trim();
            if (name.Length == 0) throw Api.Invalid("Nhập tên danh mục.");
            var cat = new MenuCategory { Id = Api.NewId(), Name = name, Icon = b.Str("icon").Trim() };
            c.Data.RMenuCategories.Add(cat);
            c.Data.RMenuCategoryOrder[cat.Id] = b.Int("sort_order");
            return Api.Ok(new { id = cat.Id });
        });
        r.MapDelete("/menu/categories/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            var cat = c.Data.RMenuCategories.FirstOrDefault(x => x.Id == id) ?? throw Api.NotFound();
            var used = c.Data.RMenuItems.Count(i => i.CategoryId == id);
            if (used > 0) throw Api.Conflict($"Danh mục “{cat.Name}” còn {used} món — xoá hoặc chuyển các món sang danh mục khác trước.");
            c.Data.RMenuCategories.Remove(cat);
            return Api.Ok();
        });
        r.MapGet("/menu/items", (Ctx c, string? category_id) => Api.Ok(new MenuItemsWrap
        {
            Items = c.Data.RMenuItems.Where(i => string.IsNullOrEmpty(category_id) || i.CategoryId == category_id)
                .Select(i => { i.CategoryName = c.Data.RMenuCategories.FirstOrDefault(x => x.Id == i.CategoryId)?.Name ?? ""; return i; })
                .OrderBy(i => i.Name).ToList(),
        }));
        r.MapPost("/menu/items", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var item = FillItem(c, new MenuItem { Id = Api.NewId(), IsAvailable = true }, b);
            c.Data.RMenuItems.Add(item);
            return Api.Ok(new { id = item.Id });
        });
        r.MapPut("/menu/items/{id}", (Ctx c, string id, JsonElement b) =>
        {
            c.RequireManager();
            FillItem(c, MenuItemOf(c, id), b);
            return Api.Ok();
        });
        r.MapDelete("/menu/items/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            c.Data.RMenuItems.Remove(MenuItemOf(c, id));
            return Api.Ok();
        });

        // ---- Dining sessions ----
        r.MapGet("/sessions", (Ctx c) => Api.Ok(new DiningSessionsWrap
        {
            Sessions = c.Data.RSessions.Where(IsOpen).Select(s => Shown(c, s)).OrderBy(s => s.OpenedAt).ToList(),
        }));
        r.MapPost("/sessions", (Ctx c, JsonElement b) =>
        {
            var t = Table(c, b.Str("table_id"));
            if (b.Int("guest_count") <= 0) throw Api.Invalid("Số khách phải lớn hơn 0.");
            if (OpenOn(c, t.Id) is not null) throw Api.Conflict($"“{t.Name}” đang có khách.");
            var s = new DiningSession
            {
                Id = Api.NewId(), TableId = t.Id, Status = "active", GuestCount = b.Int("guest_count"),
                OpenedAt = DateTimeOffset.Now, Note = b.Str("note").Trim(),
            };
            c.Data.RSessions.Add(s);
            return Api.Ok(new { id = s.Id });
        });
        r.MapGet("/sessions/{id}/orders", (Ctx c, string id) => Api.Ok(new OrdersWrap
        {
            Orders = c.Data.ROrderLines.Where(l => l.SessionId == Session(c, id).Id).OrderBy(l => l.Round).Select(l => new TableOrderItem
            {
                Round = l.Round, ItemName = l.ItemName, Quantity = l.Quantity, UnitPrice = l.UnitPrice, Note = l.Note,
                Status = l.Status, LineTotal = l.LineTotal,
            }).ToList(),
        }));
        r.MapPost("/sessions/{id}/orders", (Ctx c, string id, JsonElement b) =>
        {
            var s = Session(c, id);
            // After "Xuất bill" the bill is what gets paid; more dishes would not be on it.
            if (s.Status != "active") throw Api.Conflict("Bàn đã xuất hoá đơn — thu tiền ở mục Hoá đơn, không gọi thêm món được.");
            var lines = new List<ROrderLine>();
            var round = c.Data.ROrderLines.Where(l => l.SessionId == s.Id).Select(l => l.Round).DefaultIfEmpty(0).Max() + 1;
            foreach (var e in b.Arr("items"))
            {
                var m = MenuItemOf(c, e.Str("menu_item_id"));
                if (!m.IsAvailable) throw Api.Conflict($"Món “{m.Name}” đang tạm hết.");
                if (e.Num("quantity") <= 0) throw Api.Invalid("Số lượng phải lớn hơn 0.");
                lines.Add(new ROrderLine
                {
                    SessionId = s.Id, Round = round, ItemName = e.StrOrNull("item_name") ?? m.Name, Quantity = e.Num("quantity"),
                    UnitPrice = e.Num("unit_price", m.Price), VatRate = m.VatRate, Note = e.Str("note").Trim(),
                });
            }
            if (lines.Count == 0) throw Api.Invalid("Chưa chọn món nào.");
            c.Data.ROrderLines.AddRange(lines);
            return Api.Ok();
        });
        r.MapPost("/sessions/{id}/move-table", (Ctx c, string id, JsonElement b) =>
        {
            var s = Session(c, id);
            if (!IsOpen(s)) throw Api.Conflict("Phiên này đã kết thúc.");
            var t = Table(c, b.Str("target_table_id"));
            if (OpenOn(c, t.Id) is not null) throw Api.Conflict($"“{t.Name}” đang có khách, chọn bàn trống khác.");
            s.TableId = t.Id;
            // An unpaid bill follows the guests to the new table.
            foreach (var bill in c.Data.RBills.Where(x => x.SessionId == s.Id && x.Bill.PaymentStatus != "paid")) bill.Bill.TableName = t.Name;
            return Api.Ok();
        });
        r.MapPost("/sessions/{id}/bill", (Ctx c, string id, JsonElement b) =>
        {
            var s = Session(c, id);
            if (!IsOpen(s)) throw Api.Conflict("Phiên này đã kết thúc.");
            var lines = c.Data.ROrderLines.Where(l => l.SessionId == s.Id).ToList();
            if (lines.Count == 0) throw Api.Invalid("Bàn chưa gọi món nào.");
            var percent = b.Num("service_charge_percent");
            if (percent < 0 || percent > 100) throw Api.Invalid("Phí phục vụ phải từ 0 đến 100%.");
            var subtotal = lines.Sum(l => l.LineTotal);
            var vat = b.Bool("include_vat") ? Vnd(lines.Sum(l => l.LineTotal * l.VatRate / 100)) : 0;
            var service = Vnd(subtotal * percent / 100);
            var discount = b.Num("discount_amount");
            if (discount < 0 || discount > subtotal + vat + service) throw Api.Invalid("Giảm giá phải từ 0 đến tổng tiền hoá đơn.");
            // Issuing the bill again (still unpaid) recomputes the same bill.
            var rb = c.Data.RBills.FirstOrDefault(x => x.SessionId == s.Id && x.Bill.PaymentStatus != "paid");
            if (rb is null)
            {
                rb = new RBill { SessionId = s.Id, Bill = new RestaurantBill { Id = Api.NewId(), BillNumber = c.Data.NextNumber("BL"), PaymentStatus = "unpaid" } };
                c.Data.RBills.Add(rb);
            }
            var bill = rb.Bill;
            bill.TableName = Table(c, s.TableId).Name;
            bill.CreatedAt = DateTimeOffset.Now;
            bill.Subtotal = subtotal; bill.VatAmount = vat; bill.ServiceCharge = service; bill.Discount = discount;
            bill.Total = subtotal + vat + service - discount;
            s.Status = "billing";
            return Api.Ok(new { id = bill.Id });
        });
        // The page's "Huỷ bàn": the ordered dishes and any unpaid bill are dropped, the table is free.
        r.MapPost("/sessions/{id}/close", (Ctx c, string id) =>
        {
            c.RequireManager();
            var s = Session(c, id);
            if (!IsOpen(s)) throw Api.Conflict("Phiên này đã kết thúc.");
            c.Data.ROrderLines.RemoveAll(l => l.SessionId == s.Id);
            c.Data.RBills.RemoveAll(x => x.SessionId == s.Id && x.Bill.PaymentStatus != "paid");
            s.Status = "cancelled";
            return Api.Ok();
        });

        // ---- Kitchen ----
        r.MapGet("/kds", (Ctx c) => Api.Ok(new KdsWrap
        {
            Items = c.Data.ROrderLines.Where(l => l.Status != "served")
                .Join(c.Data.RSessions.Where(IsOpen), l => l.SessionId, s => s.Id, (l, s) => new KdsItem
                {
                    ItemId = l.Id, TableName = c.Data.RTables.FirstOrDefault(t => t.Id == s.TableId)?.Name ?? "", Round = l.Round,
                    ItemName = l.ItemName, Quantity = l.Quantity, Note = l.Note, Status = l.Status, OrderedAt = l.OrderedAt,
                    WaitMinutes = Minutes(l.OrderedAt),
                }).ToList(),
        }));
        r.MapPut("/order-items/{id}/status", (Ctx c, string id, JsonElement b) =>
        {
            var l = c.Data.ROrderLines.FirstOrDefault(x => x.Id == id) ?? throw Api.NotFound();
            var to = b.Str("status");
            if (Array.IndexOf(Steps, to) != Array.IndexOf(Steps, l.Status) + 1)
                throw Api.Conflict($"Món “{l.ItemName}” đang ở bước “{Fmt.StatusLabel(l.Status)}”, không chuyển sang “{Fmt.StatusLabel(to)}” được.");
            l.Status = to;
            return Api.Ok();
        });

        // ---- Bills ----
        r.MapGet("/bills", (Ctx c) => Api.Ok(new BillsWrap { Bills = c.Data.RBills.Select(x => x.Bill).OrderByDescending(x => x.CreatedAt).ToList() }));
        r.MapGet("/bills/{id}", (Ctx c, string id) => Api.Ok(new BillWrap { Bill = Bill(c, id).Bill }));
        r.MapPost("/bills/{id}/pay", (Ctx c, string id, JsonElement b) =>
        {
            var rb = Bill(c, id);
            var bill = rb.Bill;
            if (bill.PaymentStatus == "paid") throw Api.Conflict($"Hoá đơn {bill.BillNumber} đã được thu tiền.");
            var method = b.Str("payment_method", "cash");
            if (!Methods.Contains(method)) throw Api.Invalid("Hình thức thanh toán không hợp lệ.");
            var received = b.Num("received_amount");
            if (received < bill.Total) throw Api.Invalid("Số tiền khách đưa chưa đủ.");
            bill.PaymentStatus = "paid";
            rb.Method = method;
            rb.Received = received;
            c.Data.RSessions.First(s => s.Id == rb.SessionId).Status = "closed";
            var title = $"Hoá đơn {bill.BillNumber} — {bill.TableName}";
            c.Data.MoveMoney(AccountFor(c, method), bill.Total, "sale", "Thu tiền " + title, method);
            c.Data.Sold(c, "restaurant", bill.BillNumber, bill.Total, 0, bill.VatAmount, null, title, "paid");
            return Api.Ok();
        });
        r.MapGet("/bills/{id}/receipt", (Ctx c, string id) => Results.Content(Receipt(c, Bill(c, id)), "text/html; charset=utf-8"));
    }

    private static bool IsOpen(DiningSession s) => s.Status is "active" or "billing";

    private static DiningSession? OpenOn(Ctx c, string tableId) => c.Data.RSessions.FirstOrDefault(s => s.TableId == tableId && IsOpen(s));

    private static int Minutes(DateTimeOffset since) => (int)Math.Max(0, (DateTimeOffset.Now - since).TotalMinutes);

    /// <summary>Rounded to whole đồng.</summary>
    private static double Vnd(double x) => Math.Round(x, MidpointRounding.AwayFromZero);

    private static RestaurantArea Area(Ctx c, string id) => c.Data.RAreas.FirstOrDefault(a => a.Id == id) ?? throw Api.NotFound();
    private static RestaurantTable Table(Ctx c, string id) => c.Data.RTables.FirstOrDefault(t => t.Id == id) ?? throw Api.NotFound("Không tìm thấy bàn.");
    private static MenuItem MenuItemOf(Ctx c, string id) => c.Data.RMenuItems.FirstOrDefault(i => i.Id == id) ?? throw Api.NotFound("Không tìm thấy món.");
    private static DiningSession Session(Ctx c, string id) => c.Data.RSessions.FirstOrDefault(s => s.Id == id) ?? throw Api.NotFound();
    private static RBill Bill(Ctx c, string id) => c.Data.RBills.FirstOrDefault(x => x.Bill.Id == id) ?? throw Api.NotFound();

    private static RestaurantArea FillArea(RestaurantArea a, JsonElement b)
    {
        var name = b.Str("name").Trim();
        if (name.Length == 0) throw Api.Invalid("Vui lòng nhập tên khu vực.");
        a.Name = name;
        a.Description = b.Str("description").Trim();
        a.SortOrder = b.Int("sort_order");
        return a;
    }

    /// <summary>A left-out area_id means no area (the client leaves out the null of "— Không phân khu —").</summary>
    private static RestaurantTable FillTable(Ctx c, RestaurantTable t, JsonElement b)
    {
        var name = b.Str("name").Trim();
        if (name.Length == 0) throw Api.Invalid("Vui lòng nhập tên bàn.");
        if (b.Int("capacity") <= 0) throw Api.Invalid("Sức chứa phải lớn hơn 0.");
        if (c.Data.RTables.Any(x => x.Id != t.Id && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw Api.Conflict($"Đã có bàn tên “{name}”.");
        var areaId = b.StrOrNull("area_id");
        if (areaId is not null) Area(c, areaId);
        t.Name = name;
        t.AreaId = areaId;
        t.Capacity = b.Int("capacity");
        t.Note = b.Str("note").Trim();
        return t;
    }

    /// <summary>Fields left out of the body keep their value (the sold-out toggle sends no image_url).</summary>
    private static MenuItem FillItem(Ctx c, MenuItem m, JsonElement b)
    {
        if (b.Has("category_id") || m.CategoryId.Length == 0)
        {
            m.CategoryId = b.Str("category_id");
            if (!c.Data.RMenuCategories.Any(x => x.Id == m.CategoryId)) throw Api.Invalid("Chọn danh mục.");
        }
        if (b.Has("name")) m.Name = b.Str("name").Trim();
        if (b.Has("price")) m.Price = b.Num("price");
        if (m.Name.Length == 0) throw Api.Invalid("Nhập tên món.");
        if (m.Price <= 0) throw Api.Invalid("Giá bán phải lớn hơn 0.");
        if (b.Has("image_url")) m.ImageUrl = b.Str("image_url");
        if (b.Has("description")) m.Description = b.Str("description").Trim();
        if (b.Has("unit")) m.Unit = b.Str("unit").Trim();
        if (b.Has("prep_time_minutes")) m.PrepTime = b.Int("prep_time_minutes");
        if (b.Has("vat_rate")) m.VatRate = b.Num("vat_rate");
        if (b.Has("is_available")) m.IsAvailable = b.Bool("is_available");
        return m;
    }

    /// <summary>The table as the pages read it: its area's name and whether a session holds it.</summary>
    private static RestaurantTable Shown(Ctx c, RestaurantTable t)
    {
        t.AreaName = c.Data.RAreas.FirstOrDefault(a => a.Id == t.AreaId)?.Name;
        t.Status = OpenOn(c, t.Id)?.Status switch { "active" => "occupied", "billing" => "billing", _ => "empty" };
        return t;
    }

    private static DiningSession Shown(Ctx c, DiningSession s)
    {
        s.TableName = c.Data.RTables.FirstOrDefault(t => t.Id == s.TableId)?.Name ?? "";
        s.ElapsedMinutes = Minutes(s.OpenedAt);
        return s;
    }

    /// <summary>Cash goes to the default account; other methods to the first bank account, if there is one.</summary>
    private static string? AccountFor(Ctx c, string method)
        => method == "cash" ? null
            : c.Data.Accounts.FirstOrDefault(a => a.Type == "bank" && !c.Data.RetiredAccounts.Contains(a.Id))?.Id;

    /// <summary>The receipt as Core's BillHtml builds it, the service charge a line of its own.</summary>
    private static string Receipt(Ctx c, RBill rb)
    {
        var b = rb.Bill;
        var lines = c.Data.ROrderLines.Where(l => l.SessionId == rb.SessionId).OrderBy(l => l.Round)
            .Select(l => new BillLine { Name = l.ItemName, Quantity = l.Quantity, UnitPrice = l.UnitPrice, LineTotal = l.LineTotal, Note = l.Note }).ToList();
        if (b.ServiceCharge > 0) lines.Add(new BillLine { Name = "Phí phục vụ", Quantity = 1, UnitPrice = b.ServiceCharge, LineTotal = b.ServiceCharge });
        return BillHtml.Build(new BillData
        {
            Title = "PHIẾU TÍNH TIỀN", ShopName = c.Business.Name, ShopAddress = c.Business.Address, ShopPhone = c.Business.Phone,
            ShopTaxCode = c.Business.TaxCode, InvoiceNo = b.BillNumber, IssuedAt = b.CreatedAt, Lines = lines,
            Subtotal = b.Subtotal + b.ServiceCharge, Discount = b.Discount, Tax = b.VatAmount, Total = b.Total, Paid = rb.Received,
            Method = rb.Method, Note = b.TableName + (b.PaymentStatus == "paid" ? "" : " · chưa thanh toán"),
        });
    }
}
