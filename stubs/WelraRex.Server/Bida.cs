/*
 * Server replacement (stub): the billiards ("bida") vertical as ApiService and the b-floor, b-setup,
 * b-sale, b-history, b-activity and b-guide pages call it. Tables and their hourly price slots,
 * play sessions (open, items out of the default warehouse, transfer, pay in cash / transfer / debt,
 * cancel, HTML receipt), quick retail sales at the counter, customer debts, the staff activity log
 * and the business guide. Times of day (slots, a back-dated start) are Vietnam time (UTC+7).
 * The time charge is every whole minute played at one rate, as the app's setup tip and guide say:
 * the table's slot whose window and weekday hold the moment the session was opened (a window past
 * midnight belongs to the day it starts), else the table's fixed rate; a table at 0 đ/giờ is an
 * order table and charges no time.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using WelraRex.Core.Models;
using WelraRex.Core.Services;

namespace WelraRex.Server;

/// <summary>An hourly price slot: minutes after midnight (start &gt; end runs past midnight), weekday mask bit0 = Monday.</summary>
public sealed record BidaSlot(string Id, string TableId, string Name, int StartMin, int EndMin, double Rate, int DayMask);

/// <summary>An item in a session: the wire line plus where its stock came from and its unit cost.</summary>
public sealed record BidaLine(BidaOrder Order, string ProductId, string WarehouseId, double UnitCost);

/// <summary>A play session: the wire model plus what it leaves out.</summary>
public sealed class BidaPlay
{
    public BidaSession S { get; init; } = new();
    public string TableId { get; set; } = "";
    public string? CustomerId { get; set; }
    public string OpenedBy { get; init; } = "";
    /// <summary>When play began; S.StartedAt restarts on each transfer and gets this back when the session ends.</summary>
    public DateTimeOffset FirstStart { get; init; }
    /// <summary>Minutes played on earlier tables, already charged into S.CarryAmount.</summary>
    public int CarryMinutes { get; set; }
    public List<BidaLine> Lines { get; } = new();
    public string Method { get; set; } = "";
    public double Paid { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
}

/// <summary>A quick retail sale with its lines (name, quantity, price) for the receipt.</summary>
public sealed record BidaRetail(BidaRetailSale Sale, List<(string Name, double Qty, double Price)> Lines);

/// <summary>An activity event with the id of the staff member who did it (the staff_id filter).</summary>
public sealed record BidaEvent(BidaActivityEvent E, string StaffId);

public sealed partial class BizData
{
    public List<BidaTable> BidaTables { get; } = new();
    public List<BidaSlot> BidaSlots { get; } = new();
    public List<BidaPlay> BidaPlays { get; } = new();
    public List<BidaRetail> BidaRetails { get; } = new();
    public List<BidaEvent> BidaEvents { get; } = new();
}

public static class BidaEndpoints
{
    /// <summary>The shop's clock: Vietnam time, no daylight saving.</summary>
    public static readonly TimeSpan Vn = TimeSpan.FromHours(7);

    public static void Map(RouteGroupBuilder api)
    {
        // ---------------- floor and tables
        api.MapGet("/bida/floor", (Ctx c) => Api.Ok(new FloorWrap { Floor = c.Data.BidaTables.Select(t => FloorItem(c.Data, t)).ToList() }));
        api.MapGet("/bida/tables", (Ctx c) =>
        {
            foreach (var t in c.Data.BidaTables)
            {
                t.CurrentRate = RateAt(Slots(c.Data, t.Id), t.HourlyRate, DateTimeOffset.Now);
                if (t.Status != "maintenance") t.Status = Active(c.Data, t.Id) is null ? "available" : "occupied";
            }
            return Api.Ok(new BidaTablesWrap { Tables = c.Data.BidaTables });
        });
        api.MapPost("/bida/tables", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var t = new BidaTable { Id = Api.NewId(), Status = "available" };
            c.Data.BidaTables.Add(Fill(t, b));
            return Api.Ok(new { id = t.Id });
        });
        api.MapPut("/bida/tables/{id}", (Ctx c, string id, JsonElement b) =>
        {
            c.RequireManager();
            var t = Fill(Table(c.Data, id), b);
            if (Active(c.Data, id) is { } p) p.S.TableName = t.Name;
            return Api.Ok();
        });
        api.MapDelete("/bida/tables/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            var t = Table(c.Data, id);
            if (Active(c.Data, id) is not null) throw Api.Conflict($"“{t.Name}” đang có khách chơi, không xoá được.");
            // Finished sessions keep the table's name as text, so history stays.
            c.Data.BidaTables.Remove(t);
            c.Data.BidaSlots.RemoveAll(s => s.TableId == id);
            return Api.Ok();
        });

        // ---------------- price slots
        api.MapGet("/bida/tables/{id}/price-slots", (Ctx c, string id) =>
        {
            Table(c.Data, id);
            return Api.Ok(new BidaSlotsWrap
            {
                Slots = Slots(c.Data, id).Select(s => new BidaPriceSlot
                { Id = s.Id, SlotName = s.Name, TimeRange = $"{Hm(s.StartMin)} → {Hm(s.EndMin)}", DayMask = s.DayMask, Rate = s.Rate }).ToList(),
            });
        });
        api.MapPost("/bida/tables/{id}/price-slots", (Ctx c, string id, JsonElement b) =>
        {
            Table(c.Data, id);
            int start = b.Int("start_min"), end = b.Int("end_min"), mask = b.Int("day_mask", 127);
            if (b.Str("slot_name").Trim().Length == 0) throw Api.Invalid("Nhập tên khung giá.");
            if (start is < 0 or >= 1440 || end is < 0 or >= 1440) throw Api.Invalid("Giờ phải trong khoảng 00:00 – 23:59.");
            if (start == end) throw Api.Invalid("Giờ bắt đầu và giờ kết thúc phải khác nhau.");
            if (b.Num("rate") <= 0) throw Api.Invalid("Giá mỗi giờ phải lớn hơn 0.");
            if (mask is <= 0 or > 127) throw Api.Invalid("Chọn ít nhất một ngày trong tuần.");
            var slot = new BidaSlot(Api.NewId(), id, b.Str("slot_name").Trim(), start, end, b.Num("rate"), mask);
            c.Data.BidaSlots.Add(slot);
            return Api.Ok(new { id = slot.Id });
        });
        api.MapDelete("/bida/price-slots/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            if (c.Data.BidaSlots.RemoveAll(s => s.Id == id) == 0) throw Api.NotFound("Không tìm thấy khung giá.");
            return Api.Ok();
        });

        // ---------------- sessions
        api.MapPost("/bida/sessions", (Ctx c, JsonElement b) =>
        {
            var d = c.Data;
            var t = Table(d, b.Str("table_id"));
            if (t.Status == "maintenance") throw Api.Conflict($"“{t.Name}” đang bảo trì.");
            if (Active(d, t.Id) is not null) throw Api.Conflict($"“{t.Name}” đang có khách chơi.");
            var cust = d.Customer(b.StrOrNull("customer_id"));
            var now = DateTimeOffset.Now;
            var start = now;
            var hhmm = b.Str("started_at").Trim();
            if (hhmm.Length > 0)
            {
                if (!Regex.IsMatch(hhmm, @"^\d{1,2}:\d{2}$") || !TimeSpan.TryParse(hhmm, out var tod) || tod.TotalHours >= 24)
                    throw Api.Invalid("Giờ bắt đầu không hợp lệ, nhập theo dạng HH:mm.");
                // That time today in Vietnam; a time later than now is yesterday evening.
                start = new DateTimeOffset(now.ToOffset(Vn).Date + tod, Vn);
                if (start > now) start = start.AddDays(-1);
            }
            var p = new BidaPlay
            {
                TableId = t.Id, CustomerId = cust?.Id, OpenedBy = c.User.Id, FirstStart = start,
                S = new BidaSession
                {
                    Id = Api.NewId(), SessionNumber = d.NextNumber("PC"), TableName = t.Name, Status = "active",
                    StartedAt = start, CustomerName = cust?.Name, OpenedByName = c.User.FullName,
                },
            };
            d.BidaPlays.Add(p);
            Log(c, t.Name, "open_session", 0, p.S.SessionNumber + (cust is null ? "" : " · khách " + cust.Name)
                + (hhmm.Length > 0 ? " · tính giờ từ " + hhmm : ""));
            return Api.Ok(new { id = p.S.Id });
        });
        api.MapGet("/bida/sessions", (Ctx c, string? status, string? opened_by, int? limit) => Api.Ok(new BidaSessionsWrap
        {
            Sessions = Enumerable.Reverse(c.Data.BidaPlays)
                .Where(p => string.IsNullOrEmpty(status) || p.S.Status == status)
                .Where(p => string.IsNullOrEmpty(opened_by) || p.OpenedBy == opened_by)
                .Take(limit is > 0 ? limit.Value : 100).Select(p => p.S).ToList(),
        }));
        api.MapGet("/bida/sessions/{id}", (Ctx c, string id) =>
        {
            var p = Play(c.Data, id);
            return Api.Ok(new BidaSessionWrap { Session = p.S, Orders = p.Lines.Select(l => l.Order).ToList() });
        });
        api.MapPost("/bida/sessions/{id}/orders", (Ctx c, string id, JsonElement b) =>
        {
            var d = c.Data;
            var p = ActivePlay(d, id);
            var prod = d.Product(b.Str("product_id"));
            var q = b.Num("quantity");
            if (q <= 0) throw Api.Invalid("Số lượng phải lớn hơn 0.");
            var o = new BidaOrder
            {
                Id = Api.NewId(), ProductName = b.StrOrNull("product_name") ?? prod.Name, Quantity = q,
                UnitPrice = b.Num("unit_price"), TotalAmount = q * b.Num("unit_price"),
            };
            var wid = d.Warehouse(null).Id;
            d.MoveStock(prod.Id, wid, -q);
            p.Lines.Add(new BidaLine(o, prod.Id, wid, prod.AverageCost));
            Recount(p);
            Log(c, p.S.TableName, "add_order", o.TotalAmount, $"{o.ProductName} × {Fmt.Qty(q)}" + (b.StrOrNull("note") is { } n ? " · " + n : ""));
            return Api.Ok(new { id = o.Id });
        });
        api.MapDelete("/bida/orders/{id}", (Ctx c, string id) =>
        {
            var d = c.Data;
            var p = d.BidaPlays.FirstOrDefault(x => x.Lines.Any(l => l.Order.Id == id)) ?? throw Api.NotFound("Không tìm thấy món đã gọi.");
            if (p.S.Status != "active") throw Api.Conflict("Phiên chơi đã kết thúc, không xoá được món.");
            var line = p.Lines.First(l => l.Order.Id == id);
            d.MoveStock(line.ProductId, line.WarehouseId, line.Order.Quantity);
            p.Lines.Remove(line);
            Recount(p);
            Log(c, p.S.TableName, "delete_order", line.Order.TotalAmount, $"{line.Order.ProductName} × {Fmt.Qty(line.Order.Quantity)}");
            return Api.Ok();
        });
        api.MapPost("/bida/sessions/{id}/transfer", (Ctx c, string id, JsonElement b) =>
        {
            var d = c.Data;
            var p = ActivePlay(d, id);
            var target = Table(d, b.Str("target_table_id"));
            if (target.Id == p.TableId) throw Api.Invalid("Bàn đích trùng với bàn đang chơi.");
            if (target.Status == "maintenance") throw Api.Conflict($"“{target.Name}” đang bảo trì.");
            if (Active(d, target.Id) is not null) throw Api.Conflict($"“{target.Name}” đang có khách chơi.");
            // The time played so far is charged at the old table's rate into carry_amount, and the
            // clock restarts on the new table from the last whole minute charged.
            var old = Table(d, p.TableId);
            var now = DateTimeOffset.Now;
            var mins = Minutes(p.S.StartedAt, now);
            var charge = TimeCharge(SessionRate(d, old, p), p.S.StartedAt, now);
            p.S.CarryAmount += charge;
            p.CarryMinutes += mins;
            p.S.StartedAt = p.S.StartedAt.AddMinutes(mins);
            p.TableId = target.Id;
            p.S.TableName = target.Name;
            Log(c, old.Name, "transfer_session", charge, $"Sang {target.Name} · mang theo {Fmt.Duration(mins)} tiền giờ {Fmt.Money(charge)}");
            return Api.Ok();
        });
        api.MapPost("/bida/sessions/{id}/pay", (Ctx c, string id, JsonElement b) =>
        {
            // The floor keeps "Thu tiền" to these roles (BidaFloorPage.CanPay).
            if (c.Role is not ("owner" or "manager" or "cashier")) throw Api.Forbidden("Chỉ chủ cơ sở, quản lý và thu ngân mới được thu tiền.");
            var d = c.Data;
            var p = ActivePlay(d, id);
            var now = DateTimeOffset.Now;
            var (time, minutes) = TimeSoFar(d, p, now);
            var discount = b.Num("discount_amount");
            if (discount < 0) throw Api.Invalid("Giảm giá không được âm.");
            var gross = time + p.S.ExtraAmount;
            var total = Math.Max(0, gross - discount);
            var paid = b.Num("paid_amount");
            var cust = d.Customer(b.StrOrNull("customer_id") ?? p.CustomerId);
            var debt = 0.0;
            if (paid < total - 0.5)
            {
                if (!b.Bool("ghi_no")) throw Api.Invalid($"Số tiền khách trả chưa đủ (phải thu {Fmt.Money(total)}). Tick “ghi nợ” nếu muốn cho nợ phần còn thiếu.");
                if (cust is null) throw Api.Invalid("Muốn ghi nợ thì phải chọn khách hàng có hồ sơ.");
                debt = total - Math.Max(0, paid);
                cust.ReceivableBalance += debt;
            }
            // What is paid above the total is change, not revenue.
            var received = total - debt;
            var method = b.Str("payment_method", "cash");
            if (received > 0) d.MoveMoney(AccountFor(d, method), received, "sale", $"Thu tiền {p.S.TableName} — {p.S.SessionNumber}", method);
            var s = p.S;
            s.Status = "completed";
            s.StartedAt = p.FirstStart;
            s.TimeAmount = time;
            s.DurationMinutes = minutes;
            s.DiscountAmount = Math.Min(discount, gross);
            s.TotalAmount = total;
            s.DebtAmount = debt;
            s.CustomerName = cust?.Name;
            s.ClosedByName = c.User.FullName;
            p.CustomerId = cust?.Id;
            p.Method = method;
            p.Paid = paid;
            p.ClosedAt = now;
            // Time and items are two revenue lines (the reports split them), one activity.
            var items = Math.Min(s.ExtraAmount, total);
            d.Revenues.Add(new Revenue(now, "bida_table", s.SessionNumber, total - items, 0, 0, cust?.Id, c.User.Id));
            d.Revenues.Add(new Revenue(now, "bida_order", s.SessionNumber, items, p.Lines.Sum(l => l.UnitCost * l.Order.Quantity), 0, cust?.Id, c.User.Id));
            d.Activity("sale", $"{s.TableName} — {s.SessionNumber}", total, debt > 0 ? "partial" : "paid");
            Log(c, s.TableName, "pay_session", total, $"{s.SessionNumber} · {Fmt.Duration(minutes)} · {Fmt.MethodLabel(method)}"
                + (discount > 0 ? " · giảm giá " + Fmt.Money(discount) : "") + (debt > 0 ? $" · ghi nợ {Fmt.Money(debt)} cho {cust!.Name}" : "")
                + (b.StrOrNull("note") is { } n ? " · " + n : ""));
            return Api.Ok();
        });
        api.MapPost("/bida/sessions/{id}/cancel", (Ctx c, string id) =>
        {
            c.RequireManager();
            var d = c.Data;
            var p = ActivePlay(d, id);
            var now = DateTimeOffset.Now;
            var (time, minutes) = TimeSoFar(d, p, now);
            // Items go back to stock; the lines stay on the cancelled session for the record.
            foreach (var l in p.Lines) d.MoveStock(l.ProductId, l.WarehouseId, l.Order.Quantity);
            p.S.Status = "cancelled";
            p.S.StartedAt = p.FirstStart;
            p.S.DurationMinutes = minutes;
            p.S.ClosedByName = c.User.FullName;
            p.ClosedAt = now;
            Log(c, p.S.TableName, "cancel_session", time + p.S.ExtraAmount,
                $"{p.S.SessionNumber} · bỏ {Fmt.Duration(minutes)} chơi và {p.S.OrderCount} món");
            return Api.Ok();
        });
        api.MapGet("/bida/sessions/{id}/receipt", (Ctx c, string id) => SessionReceipt(c, Play(c.Data, id)));

        // ---------------- quick retail sale, debts, activity, guide
        api.MapPost("/bida/quick-sale/confirm-cash", (Ctx c, JsonElement b) =>
        {
            var d = c.Data;
            var lines = b.Arr("items").Select(i => (P: d.Product(i.Str("product_id")), Q: i.Num("quantity"), Price: i.Num("unit_price"), Disc: i.Num("discount_amount"))).ToList();
            if (lines.Count == 0) throw Api.Invalid("Giỏ hàng đang trống.");
            if (lines.Any(l => l.Q <= 0)) throw Api.Invalid("Số lượng phải lớn hơn 0.");
            var cust = d.Customer(b.StrOrNull("customer_id"));
            var acc = d.Account(b.StrOrNull("account_id"));
            var total = Math.Max(0, lines.Sum(l => l.Q * l.Price - l.Disc) - b.Num("discount_amount"));
            var wid = d.Warehouse(null).Id;
            foreach (var l in lines) d.MoveStock(l.P.Id, wid, -l.Q);
            var sale = new BidaRetailSale
            {
                Id = Api.NewId(), InvoiceNo = d.NextNumber("HD"), CreatedAt = DateTimeOffset.Now, CustomerName = cust?.Name ?? "Khách lẻ",
                TotalAmount = total, PaymentMethod = "cash", Status = "paid",
            };
            sale.RefNumber = sale.InvoiceNo;
            d.BidaRetails.Add(new BidaRetail(sale, lines.Select(l => (l.P.Name, l.Q, l.Price)).ToList()));
            d.MoveMoney(acc.Id, total, "sale", "Bán lẻ " + sale.InvoiceNo);
            d.Sold(c, "retail", sale.InvoiceNo, total, lines.Sum(l => l.P.AverageCost * l.Q), 0, cust?.Id, "Bán lẻ " + sale.InvoiceNo, "paid");
            Log(c, "", "Bán lẻ", total, $"{sale.InvoiceNo} · {lines.Count} mặt hàng");
            return Api.Ok(new { id = sale.Id });
        });
        api.MapGet("/bida/retail-sales", (Ctx c) => Api.Ok(new BidaRetailSalesWrap
        { Sales = Enumerable.Reverse(c.Data.BidaRetails).Select(r => r.Sale).ToList() }));
        api.MapGet("/bida/retail-sales/{id}/receipt", (Ctx c, string id) =>
        {
            var r = c.Data.BidaRetails.FirstOrDefault(x => x.Sale.Id == id) ?? throw Api.NotFound("Không tìm thấy đơn bán lẻ.");
            var sub = r.Lines.Sum(l => l.Qty * l.Price);
            return Receipt(c, new BillData
            {
                Title = "HOÁ ĐƠN BÁN LẺ", InvoiceNo = r.Sale.InvoiceNo, IssuedAt = r.Sale.CreatedAt, CustomerName = r.Sale.CustomerName,
                Lines = r.Lines.Select(l => new BillLine { Name = l.Name, Quantity = l.Qty, UnitPrice = l.Price, LineTotal = l.Qty * l.Price }).ToList(),
                Subtotal = sub, Discount = sub - r.Sale.TotalAmount, Total = r.Sale.TotalAmount, Paid = r.Sale.TotalAmount, Method = r.Sale.PaymentMethod ?? "cash",
            });
        });
        api.MapGet("/bida/customer-debts", (Ctx c) => Api.Ok(new BidaDebtsWrap
        {
            // Debt from bida sessions per customer, no more than what the customer still owes.
            Debts = c.Data.BidaPlays.Where(p => p.S.DebtAmount > 0 && p.CustomerId is not null).GroupBy(p => p.CustomerId!)
                .Select(g => (Cust: c.Data.Customers.FirstOrDefault(x => x.Id == g.Key), Debt: g.Sum(p => p.S.DebtAmount)))
                .Where(x => x.Cust is not null && x.Cust.ReceivableBalance > 0)
                .Select(x => new BidaCustomerDebt { CustomerId = x.Cust!.Id, CustomerName = x.Cust.Name, DebtAmount = Math.Min(x.Debt, x.Cust.ReceivableBalance) })
                .ToList(),
        }));
        api.MapGet("/bida/activity", (Ctx c, string? staff_id) => Api.Ok(new BidaEventsWrap
        {
            Events = Enumerable.Reverse(c.Data.BidaEvents).Where(e => string.IsNullOrEmpty(staff_id) || e.StaffId == staff_id).Select(e => e.E).ToList(),
        }));
        api.MapGet("/bida/guide", () => Api.Ok(new { html = Guide }));
    }

    /// <summary>The rate in force at a moment: the first slot holding that minute and weekday, else the fixed rate.</summary>
    public static double RateAt(IReadOnlyList<BidaSlot> slots, double hourly, DateTimeOffset at)
    {
        if (hourly <= 0) return 0;
        var t = at.ToOffset(Vn);
        var min = t.Hour * 60 + t.Minute;
        bool On(BidaSlot s, DateTimeOffset day) => ((s.DayMask >> (((int)day.DayOfWeek + 6) % 7)) & 1) == 1;
        var slot = slots.FirstOrDefault(s => s.StartMin < s.EndMin
            ? On(s, t) && min >= s.StartMin && min < s.EndMin
            : (min >= s.StartMin && On(s, t)) || (min < s.EndMin && On(s, t.AddDays(-1))));
        return slot?.Rate ?? hourly;
    }

    /// <summary>Whole minutes played between two moments.</summary>
    public static int Minutes(DateTimeOffset from, DateTimeOffset to) => Math.Max(0, (int)(to - from).TotalMinutes);

    /// <summary>Time charge from..to: each whole minute at the given hourly rate, rounded to the đồng.</summary>
    public static double TimeCharge(double rate, DateTimeOffset from, DateTimeOffset to)
        => Math.Round(Minutes(from, to) * rate / 60, MidpointRounding.AwayFromZero);

    /// <summary>The rate of a session on a table: the table's rate in force when the session was opened.</summary>
    private static double SessionRate(BizData d, BidaTable t, BidaPlay p) => RateAt(Slots(d, t.Id), t.HourlyRate, p.FirstStart);

    /// <summary>All time played (carried from earlier tables plus this one) and its charge until now.</summary>
    private static (double Amount, int Minutes) TimeSoFar(BizData d, BidaPlay p, DateTimeOffset now)
    {
        var t = Table(d, p.TableId);
        return (p.S.CarryAmount + TimeCharge(SessionRate(d, t, p), p.S.StartedAt, now), p.CarryMinutes + Minutes(p.S.StartedAt, now));
    }

    private static BidaFloorItem FloorItem(BizData d, BidaTable t)
    {
        var slots = Slots(d, t.Id);
        var now = DateTimeOffset.Now;
        var p = Active(d, t.Id);
        var current = RateAt(slots, t.HourlyRate, now);
        return new BidaFloorItem
        {
            Id = t.Id, Name = t.Name, SortOrder = t.SortOrder, TableTypeLabel = TypeLabel(t.TableType), IsOrderTable = t.HourlyRate <= 0,
            IsOccupied = p is not null, IsMaintenance = t.Status == "maintenance", HourlyRate = t.HourlyRate, CurrentRate = current,
            // While in play: the rate the session is charged at, so the client's minutes × rate estimate equals the charge.
            EffectiveRate = p is null ? current : SessionRate(d, t, p),
            HasSlotRate = slots.Count > 0, ActiveSession = p?.S,
        };
    }

    private static string TypeLabel(string type) => type switch { "carom" => "Carom (phăng)", "snooker" => "Snooker", _ => "Pool (lỗ)" };

    private static BidaTable Fill(BidaTable t, JsonElement b)
    {
        var name = b.Str("name").Trim();
        if (name.Length == 0) throw Api.Invalid("Vui lòng nhập tên bàn.");
        if (b.Num("hourly_rate") < 0) throw Api.Invalid("Giá mỗi giờ không được âm.");
        t.Name = name;
        t.TableType = b.Str("table_type") is "carom" or "snooker" ? b.Str("table_type") : "pool";
        t.HourlyRate = b.Num("hourly_rate");
        t.SortOrder = b.Int("sort_order");
        return t;
    }

    private static BidaTable Table(BizData d, string id)
        => d.BidaTables.FirstOrDefault(t => t.Id == id) ?? throw Api.NotFound("Không tìm thấy bàn.");

    private static List<BidaSlot> Slots(BizData d, string tableId) => d.BidaSlots.Where(s => s.TableId == tableId).ToList();

    private static BidaPlay? Active(BizData d, string tableId) => d.BidaPlays.FirstOrDefault(p => p.TableId == tableId && p.S.Status == "active");

    private static BidaPlay Play(BizData d, string id)
        => d.BidaPlays.FirstOrDefault(p => p.S.Id == id) ?? throw Api.NotFound("Không tìm thấy phiên chơi.");

    private static BidaPlay ActivePlay(BizData d, string id)
    {
        var p = Play(d, id);
        return p.S.Status == "active" ? p : throw Api.Conflict("Phiên chơi đã kết thúc.");
    }

    private static void Recount(BidaPlay p)
    {
        p.S.OrderCount = p.Lines.Count;
        p.S.ExtraAmount = p.Lines.Sum(l => l.Order.TotalAmount);
    }

    /// <summary>The account a payment goes to: a bank account for a transfer when there is one, else the default.</summary>
    private static string? AccountFor(BizData d, string method)
        => method == "cash" ? null : d.Accounts.FirstOrDefault(a => a.Type == "bank" && !d.RetiredAccounts.Contains(a.Id))?.Id;

    private static void Log(Ctx c, string table, string action, double amount, string detail)
        => c.Data.BidaEvents.Add(new BidaEvent(new BidaActivityEvent
        {
            CreatedAt = DateTimeOffset.Now, StaffName = c.User.FullName, TableName = table, Action = action, Amount = amount, Detail = detail,
        }, c.User.Id));

    private static string Hm(int min) => $"{min / 60:D2}:{min % 60:D2}";

    // ---------------- receipts (raw HTML built by Core's BillHtml, not the envelope)
    private static IResult Receipt(Ctx c, BillData bill)
    {
        (bill.ShopName, bill.ShopAddress, bill.ShopPhone, bill.ShopTaxCode) = (c.Business.Name, c.Business.Address, c.Business.Phone, c.Business.TaxCode);
        return Results.Content(BillHtml.Build(bill), "text/html; charset=utf-8");
    }

    /// <summary>A session's receipt: the time charge as its first line (table, start and end in its note), then the items.</summary>
    private static IResult SessionReceipt(Ctx c, BidaPlay p)
    {
        var s = p.S;
        var (time, minutes) = s.Status == "active" ? TimeSoFar(c.Data, p, DateTimeOffset.Now) : (s.TimeAmount, s.DurationMinutes ?? 0);
        var lines = p.Lines.Select(l => new BillLine { Name = l.Order.ProductName, Quantity = l.Order.Quantity, UnitPrice = l.Order.UnitPrice, LineTotal = l.Order.TotalAmount }).ToList();
        lines.Insert(0, new BillLine
        {
            Name = $"Tiền giờ ({Fmt.Duration(minutes)})", Quantity = 1, UnitPrice = time, LineTotal = time,
            Note = $"{s.TableName} · {Fmt.DateTime(s.StartedAt)}" + (p.ClosedAt is { } end ? " → " + Fmt.DateTime(end) : "")
                + (s.CarryAmount > 0 ? " · gồm " + Fmt.Money(s.CarryAmount) + " bàn trước" : ""),
        });
        return Receipt(c, new BillData
        {
            Title = s.Status switch { "cancelled" => "PHIẾU TÍNH TIỀN · ĐÃ HUỶ", "active" => "PHIẾU TẠM TÍNH", _ => "PHIẾU TÍNH TIỀN" },
            InvoiceNo = s.SessionNumber, IssuedAt = p.ClosedAt ?? DateTimeOffset.Now, CustomerName = s.CustomerName ?? "Khách lẻ",
            CashierName = s.ClosedByName ?? s.OpenedByName, Lines = lines, Subtotal = time + s.ExtraAmount, Discount = s.DiscountAmount,
            Total = s.Status == "active" ? time + s.ExtraAmount : s.TotalAmount, Paid = p.Paid, Debt = s.DebtAmount, Method = p.Method,
        });
    }

    private const string Guide = """
        <h2>Nguyên tắc tính toán của phần mềm</h2>
        <ul>
        <li>Doanh thu bida = tiền giờ + tiền đồ ăn, thức uống bán kèm − giảm giá.</li>
        <li>Tiền giờ = số phút chơi × giá giờ / 60. Giá giờ của cả phiên là giá của khung giá theo giờ khớp thời điểm mở bàn (giờ và ngày trong tuần); không khớp khung nào thì dùng giá cố định của bàn; khung qua đêm (ví dụ 22:00 → 02:00) thuộc ngày bắt đầu khung.</li>
        <li>Bàn đặt giá 0 đ/giờ là bàn order: không tính tiền giờ, chỉ tính đồ ăn, thức uống.</li>
        <li>Chuyển bàn: tiền giờ đã chơi ở bàn cũ được chốt theo giá bàn cũ (dòng “Từ bàn trước chuyển sang”), bàn mới tính giờ tiếp từ lúc chuyển theo giá của bàn mới khớp thời điểm mở bàn; các món đã gọi đi theo phiên.</li>
        <li>Giá vốn: chỉ hàng hoá bán kèm mới có giá vốn (giá vốn bình quân khi nhập); tồn kho trừ khi gọi món và trả lại khi xoá món hoặc huỷ phiên. Tiền giờ không có giá vốn.</li>
        <li>Lợi nhuận = doanh thu − giá vốn hàng bán − chi phí vận hành. Tiền nhập hàng không bị trừ trực tiếp vì đó là tồn kho.</li>
        <li>Công nợ: khi khách trả thiếu và bạn tick “ghi nợ” (phải chọn khách có hồ sơ), phần thiếu được cộng vào công nợ khách và thu lại ở mục Thu chi / Công nợ. Khách trả dư là tiền thối, không tính vào doanh thu.</li>
        <li>Nhật ký nhân viên: mở bàn, gọi và xoá món, chuyển bàn, thanh toán (kèm giảm giá, ghi nợ), huỷ phiên và bán lẻ đều được ghi lại kèm tên nhân viên.</li>
        </ul>
        """;
}
