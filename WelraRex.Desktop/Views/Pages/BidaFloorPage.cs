/*
 * Renders the live floor map of billiard and order tables and runs the staff dialogs that act on
 * their sessions. FetchAsync loads the table list into _floor and reference data into _ref. Build
 * splits the tables by tab, draws one card per table, records every occupied card in _live and
 * starts a one-second clock that rewrites the time and amount figures on those cards in place.
 * Each card button opens an async dialog: open, add items, transfer, pay or cancel. These dialogs
 * call the API, then request a forced refresh so the floor is reloaded from the server rather than
 * patched locally.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>
/// SƠ ĐỒ BÀN — mở bàn, theo dõi giờ chơi, thêm món, chuyển bàn, thanh toán, và quản lý bàn.
/// Số tiền thu thực tế do máy chủ tính; app chỉ điều khiển và hiển thị.
/// </summary>
public sealed class BidaFloorPage : PageBase
{
    // Bảo trì dùng xám, không phải vàng: vàng dễ nhầm với "đang dùng".
    static readonly IBrush BidaFree = new SolidColorBrush(Color.Parse("#059669")); // xanh lá: bàn bida trống
    /// <summary>
    /// Each state has a strong brush for text, icons, badges and busy borders, and a soft brush for
    /// badge and panel backgrounds; TableCard always picks them as a matching pair.
    /// </summary>
    static readonly IBrush BidaFreeSoft = new SolidColorBrush(Color.Parse("#ECFDF5"));
    static readonly IBrush BidaBusy = new SolidColorBrush(Color.Parse("#EA580C")); // cam: bàn bida đang chơi
    static readonly IBrush BidaBusySoft = new SolidColorBrush(Color.Parse("#FFF7ED"));
    static readonly IBrush OrderFree = UI.Brand; // xanh biển: bàn order trống
    static readonly IBrush OrderFreeSoft = UI.BrandSoft;
    static readonly IBrush OrderBusy = new SolidColorBrush(Color.Parse("#7C3AED")); // tím: bàn order đang ngồi
    static readonly IBrush OrderBusySoft = new SolidColorBrush(Color.Parse("#F5F3FF"));
    static readonly IBrush MaintGrey = UI.InkFaint;

    /// <summary>
    /// Changed only through SwitchTab; Build, PageSubtitle and the stat tiles all branch on it, so
    /// one flag decides which half of _floor is drawn.
    /// </summary>
    bool _orderTab; // false = bàn bida, true = bàn order (quán cà phê/trà đá)
    /// <summary>
    /// Null when no clock has been created; StartClock replaces it on each build and Leave stops it
    /// and nulls it, so ticks do not continue after navigating away.
    /// </summary>
    DispatcherTimer? _clock;
    /// <summary>
    /// Replaced wholesale by FetchAsync and never edited locally; Build, TransferAsync and the
    /// counts read from it.
    /// </summary>
    List<BidaFloorItem> _floor = [];
    /// <summary>
    /// Starts as an empty ReferenceData so the dialogs still work if the reference call has never
    /// succeeded; AddOrderAsync then reports that there are no products.
    /// </summary>
    ReferenceData _ref = new();
    /// <summary>
    /// One entry per occupied, non-maintenance card built in the current Build; the clock tick
    /// walks this list, so it must be cleared before cards are rebuilt.
    /// </summary>
    readonly List<LiveCard> _live = [];

    public BidaFloorPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Sơ đồ bàn";
    protected override string PageSubtitle => _orderTab
        ? "Bàn order không tính tiền giờ — chỉ tính đồ ăn, thức uống"
        : "Bấm bàn trống để mở phiên tính giờ; bàn đang chơi thì thêm đồ hoặc thu tiền";
    /// <summary>
    /// The refresh interval comes from user settings, not a constant, so the floor reload rate is
    /// configurable per installation.
    /// </summary>
    protected override int AutoRefreshSeconds => Session.Settings.FloorRefreshSeconds;

    /// <summary>
    /// Only these three role strings see the pay button; cancelling a session instead requires
    /// Session.CanManage.
    /// </summary>
    bool CanPay => Session.Role is "owner" or "manager" or "cashier";

    protected override Control[] HeaderActions()
    {
        // Refresh is always present; the management buttons are added only for users who can
        // manage.
        var list = new List<Control> { RefreshButton() };
        if (Session.CanManage)
        {
            // Hai nút quản trị hiện cạnh nút Làm mới.
            list.Insert(0, UI.GhostButton("Lịch sử", () => Navigate?.Invoke("b-history")));
            // Both calls insert at index 0, so this second insert lands first: the final order is
            // table management, history, then refresh.
            list.Insert(0, UI.GhostButton("Quản lý bàn", () => Navigate?.Invoke("b-setup")));
        }
        return list.ToArray();
    }

    /// <summary>
    /// If the floor call throws, the exception leaves FetchAsync and no new data is set.
    /// </summary>
    protected override async Task FetchAsync(CancellationToken ct)
    {
        // Chỉ sơ đồ là bắt buộc — danh mục tham chiếu fail im lặng vì nó chỉ dùng để gợi ý món khi gọi thêm đồ.
        _floor = await Api.BidaFloorAsync(ct);
        // A failed reference load keeps the previous _ref, which is either the last good copy or
        // the empty initial one.
        try { _ref = await Api.ReferenceAsync(ct); } catch { /* ignore */ }
    }

    /// <summary>
    /// The clock is stopped before the base Leave runs so no tick fires against cards that are
    /// being discarded.
    /// </summary>
    public override void Leave() { _clock?.Stop(); _clock = null; base.Leave(); }

    protected override Control Build()
    {
        // Cleared first because TableCard appends to _live; without this, cards from the previous
        // build would keep being updated by the new clock.
        _live.Clear();
        // With no tables at all, managers get a create button under the empty message; other roles
        // see only the message.
        if (_floor.Count == 0)
        {
            var empty = UI.Empty("Chưa có bàn nào", "Vào mục “Quản lý bàn” để thêm bàn bida đầu tiên. Bàn đặt giá 0 đ/giờ sẽ thành bàn order.", "billiard");
            if (!Session.CanManage) return empty;
            var create = UI.PrimaryButton("+ Thêm bàn ngay", () => Navigate?.Invoke("b-setup"));
            create.HorizontalAlignment = HorizontalAlignment.Center;
            return UI.Scroll(UI.Col(14, empty, create));
        }
        // Order tables are the ones the server flags as IsOrderTable; the empty-state text ties
        // this to a rate of 0 per hour.
        var billiard = _floor.Where(t => !t.IsOrderTable).ToList();
        var order = _floor.Where(t => t.IsOrderTable).ToList();
        var current = _orderTab ? order : billiard;
        var freeBrush = _orderTab ? OrderFree : BidaFree;
        var busyBrush = _orderTab ? OrderBusy : BidaBusy;
        // The free count excludes maintenance tables and the busy count uses IsOccupied, both on
        // the current tab only, while the total tile counts all tables. Example: 5 billiard tables
        // with 2 playing and 1 in maintenance plus 3 order tables show 2 free, 2 playing, 8 total
        // with the split "5 · 3".
        var counts = UI.Row(20,
            UI.StatTile("Bàn trống", Fmt.Number(current.Count(t => !t.IsOccupied && !t.IsMaintenance)), _orderTab ? "Sẵn sàng nhận khách" : "Sẵn sàng mở bàn", freeBrush),
            UI.StatTile(_orderTab ? "Đang order" : "Đang chơi", Fmt.Number(current.Count(t => t.IsOccupied)), null, busyBrush),
            UI.StatTile("Tổng bàn", Fmt.Number(_floor.Count), $"{billiard.Count} bàn bida · {order.Count} bàn order")
        );
        // Hai tab phẳng trên nền xám nhạt, tab đang chọn có nền trắng và chữ màu chính.
        var tabs = UI.Row(0,
            TabButton("billiard", "Bàn Bida", billiard.Count, active: !_orderTab, accent: BidaFree, onClick: () => SwitchTab(false)),
            TabButton("coffee", "Bàn Order", order.Count, active: _orderTab, accent: OrderFree, onClick: () => SwitchTab(true))
        );
        // The grey shell and the white active tab give the segmented look described above.
        var tabsShell = new Border { Child = tabs, Background = UI.LineSoft, CornerRadius = new CornerRadius(12), Padding = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Left };
        Control body;
        // A tab can be empty even when the other tab has tables, so this branch gives its own hint
        // for each table kind.
        if (current.Count == 0)
        {
            body = _orderTab
                ? UI.Empty("Chưa có bàn order nào", "Tạo bàn với giá 0 đ/giờ trong mục “Quản lý bàn” để dùng làm bàn ngồi ăn uống.", "coffee")
                : UI.Empty("Chưa có bàn bida nào", "Tạo bàn có giá theo giờ trong mục “Quản lý bàn”.", "billiard");
        }
        else
        {
            var cards = UI.CardGrid(14);
            // Cards are ordered by SortOrder, with the name as the tie-breaker for equal SortOrder
            // values.
            foreach (var item in current.OrderBy(t => t.SortOrder).ThenBy(t => t.Name)) cards.Children.Add(TableCard(item));
            body = cards;
        }
        // Started only after all cards exist, because StartClock returns immediately when _live is
        // empty.
        StartClock();
        return UI.Scroll(UI.Col(16, counts, tabsShell, body));
    }

    void SwitchTab(bool order)
    {
        // Clicking the tab that is already active does nothing, avoiding a needless forced
        // refresh.
        if (_orderTab == order) return;
        _orderTab = order;
        // The refresh task is discarded rather than awaited, so the click handler returns at once.
        _ = RefreshAsync(true);
    }

    static Control TabButton(string iconKey, string label, int count, bool active, IBrush accent, Action onClick)
    {
        // The count is appended only when positive: 3 tables gives "Bàn Bida (3)", none gives "Bàn
        // Bida".
        var row = UI.Row(7,
            Icons.Get(iconKey, 16, active ? accent : UI.InkMuted),
            new TextBlock
            {
                Text = count > 0 ? $"{label} ({count})" : label,
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                Foreground = active ? accent : UI.InkMuted,
                VerticalAlignment = VerticalAlignment.Center
            }
        );
        // The active tab gets the surface background and accent colour; inactive tabs are
        // transparent with muted text.
        var button = new Button
        {
            Content = row,
            Background = active ? UI.Surface : Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(18, 8),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    void StartClock()
    {
        // The previous timer is stopped before any return so a rebuild with no running sessions
        // leaves no clock ticking.
        _clock?.Stop();
        // When _live is empty the old, stopped timer object stays in _clock; the next StartClock
        // or Leave stops it again.
        if (_live.Count == 0) return; // Không có bàn nào đang chạy thì không cần đồng hồ.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Each tick recomputes from the session model and current EffectiveRate rather than
        // counting seconds locally, so the display follows the clock that ElapsedMinutes is based
        // on.
        _clock.Tick += (_, _) =>
        {
            foreach (var c in _live)
            {
                // Cards hold a table snapshot from the last fetch; a session missing from that
                // snapshot is skipped instead of throwing.
                var s = c.Table.ActiveSession;
                if (s == null) continue;
                var rate = c.Table.EffectiveRate;
                // Elapsed and TimeCost are null for order tables, so only the total is updated
                // there.
                if (c.Elapsed != null) c.Elapsed.Text = Fmt.Duration(s.ElapsedMinutes);
                if (c.TimeCost != null) c.TimeCost.Text = Fmt.Money(s.EstimateTimeAmount(rate));
                c.Total.Text = Fmt.Money(s.EstimateTotal(rate));
            }
        };
        _clock.Start();
    }

    Control TableCard(BidaFloorItem t)
    {
        // The three flags drive every choice below; maintenance wins over the others.
        var isOrder = t.IsOrderTable;
        var occupied = t.IsOccupied;
        var maint = t.IsMaintenance;
        // Maintenance always gives grey; otherwise the tab kind and occupancy pick one of four
        // brushes, e.g. an occupied billiard table gets BidaBusy with BidaBusySoft and the label
        // "Đang chơi".
        var c = maint ? MaintGrey : (isOrder ? (occupied ? OrderBusy : OrderFree) : (occupied ? BidaBusy : BidaFree));
        var soft = maint ? UI.LineSoft : (isOrder ? (occupied ? OrderBusySoft : OrderFreeSoft) : (occupied ? BidaBusySoft : BidaFreeSoft));
        var stateLabel = maint ? "Bảo trì" : (isOrder ? (occupied ? "Đang order" : "Trống") : (occupied ? "Đang chơi" : "Trống"));
        // Bàn order không tính giờ — thẻ bàn chỉ nhắc đúng điều đó, không hiện đơn giá 0 đ/giờ vô nghĩa.
        var rateRow = isOrder
            ? (Control)UI.Text("Không tính tiền giờ", 11.5, FontWeight.SemiBold, UI.InkMuted)
            : UI.Row(5,
                t.HasSlotRate ? Icons.Get("clock", 13, c) : new Panel { Width = 0 }, // Đồng hồ nhỏ cạnh giá báo giá có thể thay đổi theo khung giờ.
                UI.Text(Fmt.Money(t.EffectiveRate) + " / giờ", 13, FontWeight.Bold, c)
            );
        // Order tables show a fixed caption in place of the table type label, which is upper-cased
        // with the invariant culture.
        var headSection = UI.Col(4,
            UI.Row(8,
                UI.Text(isOrder ? "BÀN NGỒI · ORDER" : t.TableTypeLabel.ToUpperInvariant(), 10, FontWeight.Bold, UI.InkFaint),
                UI.Spacer(),
                UI.Badge(stateLabel, soft, c)
            ),
            UI.Text(t.Name, 19, FontWeight.Black), // 900 đậm nhất cho tên bàn — cái nổi bật tuyệt đối trên thẻ, phải scan được từ xa.
            rateRow
        );
        // Everything below the divider depends on the state branch chosen next.
        var section = UI.Col(8, headSection, UI.Divider());

        // Maintenance cards get no buttons at all, so no session can be opened from them.
        if (maint)
        {
            // Bàn bảo trì không mở phiên — đánh dấu mờ để không tưởng là đang chạy và nhấn nhầm.
            section.Children.Add(CenterNote("wrench", "Bàn đang bảo trì", MaintGrey));
            section.Children.Add(new Border
            {
                Background = UI.LineSoft,
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10),
                Child = UI.Text("Không thao tác được", 12, FontWeight.SemiBold, UI.InkMuted)
            });
        }
        else if (occupied && t.ActiveSession is { } s)
        {
            // The same rate is passed to both estimates here and on each clock tick, keeping the
            // card figures consistent.
            var rate = t.EffectiveRate;

            // Created before the branches because both table kinds show a total and the clock
            // updates it.
            var totalText = UI.Text(Fmt.Money(s.EstimateTotal(rate)), 18, FontWeight.Black, UI.Ink);
            TextBlock? elapsed = null, timeCost = null;

            // Bàn order không có thời gian lẫn tiền giờ — elapsed/timeCost để null, vòng lặp giây trong StartClock bỏ qua chúng.
            if (isOrder)
            {
                section.Children.Add(new Border
                {
                    Background = soft,
                    CornerRadius = new CornerRadius(11),
                    Padding = new Thickness(12, 9),
                    Child = UI.Col(2,
                        UI.Text("ĐANG ORDER", 10.5, FontWeight.Bold, c),
                        UI.Text("Không tính tiền giờ", 11, FontWeight.Regular, UI.InkMuted)
                    )
                });
            }
            else
            {
                // These two text blocks are the ones stored in LiveCard and rewritten each second.
                elapsed = UI.Text(Fmt.Duration(s.ElapsedMinutes), 20, FontWeight.Black, c);
                timeCost = UI.Text(Fmt.Money(s.EstimateTimeAmount(rate)), 15, FontWeight.Black, c);
                var timeCol = UI.Col(2, UI.Text("THỜI GIAN", 9.5, FontWeight.Bold, UI.InkFaint), elapsed);
                var costCol = UI.Col(2, UI.Text("TIỀN BÀN", 9.5, FontWeight.Bold, UI.InkFaint), timeCost);
                costCol.HorizontalAlignment = HorizontalAlignment.Right;
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                Grid.SetColumn(timeCol, 0); Grid.SetColumn(costCol, 1);
                grid.Children.Add(timeCol); grid.Children.Add(costCol);
                section.Children.Add(new Border { Background = soft, CornerRadius = new CornerRadius(11), Padding = new Thickness(12, 10), Child = grid });
            }

            // The items row shows when there is either a count or an amount, so a session with
            // items worth 0 still lists them.
            if (s.OrderCount > 0 || s.ExtraAmount > 0) section.Children.Add(SalesHistoryPage.Row($"Đồ ăn / uống ({s.OrderCount} món)", "+" + Fmt.Money(s.ExtraAmount)));
            // Carry is the amount brought over from a transferred session and is highlighted in
            // the busy-order colour.
            if (s.CarryAmount > 0) section.Children.Add(SalesHistoryPage.Row("Từ bàn trước chuyển sang", "+" + Fmt.Money(s.CarryAmount), OrderBusy));
            var totalRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var leftCol = UI.Text(isOrder ? "Tổng đồ ăn uống" : "Dự tính tổng", 12, FontWeight.Bold, UI.InkMuted);
            totalText.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(leftCol, 0); Grid.SetColumn(totalText, 1);
            totalRow.Children.Add(leftCol); totalRow.Children.Add(totalText);
            section.Children.Add(totalRow);
            // Registered here, after the text blocks exist, so StartClock finds this card when
            // Build finishes.
            _live.Add(new LiveCard(t, elapsed, timeCost, totalText));

            if (!string.IsNullOrEmpty(s.CustomerName)) section.Children.Add(UI.Faint($"Khách: {s.CustomerName}"));
            if (!string.IsNullOrEmpty(s.OpenedByName)) section.Children.Add(UI.Faint($"Mở bởi: {s.OpenedByName}"));
            if (!string.IsNullOrEmpty(s.SessionNumber)) section.Children.Add(UI.Faint(s.SessionNumber));

            section.Children.Add(new Border { Height = 2 }); // cho phần nút bấm tách khỏi thông tin phiên
            // Every occupied card can add items; the pay button is added only for roles allowed by
            // CanPay.
            var row = UI.Row(6, UI.Button("+ Thêm đồ", () => _ = AddOrderAsync(s), "ghost", true));
            if (CanPay) row.Children.Add(UI.SuccessButton(isOrder ? "Thanh toán" : "Thu tiền", () => _ = PayAsync(t, s)));
            section.Children.Add(row);
            // ButtonIf receives the CanManage flag, so cancelling is tied to management rights
            // while transfer is open to all.
            section.Children.Add(UI.Row(6,
                UI.Button("Chuyển bàn", () => _ = TransferAsync(s), "ghost", true),
                UI.ButtonIf(Session.CanManage, "Huỷ phiên", () => _ = CancelAsync(s), "danger"))
            );
        }
        else
        {
            // Free cards use the card's state brush as the open button's background so the button
            // matches the table colour.
            section.Children.Add(CenterNote(isOrder ? "coffee" : "billiard", isOrder ? "Sẵn sàng nhận khách" : "Sẵn sàng mở bàn", c));
            var open = UI.Button(isOrder ? "Vào bàn" : "Mở bàn", () => _ = OpenSessionAsync(t), "primary", true);
            open.HorizontalAlignment = HorizontalAlignment.Stretch;
            open.Background = c;
            open.Foreground = Brushes.White;
            open.MinHeight = 42;
            open.FontSize = 14;
            section.Children.Add(open);
        }

        // Bàn đang dùng có viền dày theo màu trạng thái.
        return new Border
        {
            Child = section,
            Width = 268,
            Padding = new Thickness(15, 14),
            Background = UI.Surface,
            BorderBrush = occupied ? c : UI.Line,
            BorderThickness = new Thickness(occupied ? 2 : 1),
            CornerRadius = new CornerRadius(14)
        };
    }

    /// <summary>
    /// Draws a round icon badge above a centred caption; used for the maintenance and free states.
    /// </summary>
    static Control CenterNote(string iconKey, string text, IBrush color)
    {
        var box = new Border { Width = 52, Height = 52, CornerRadius = new CornerRadius(999), Background = UI.LineSoft, Child = Icons.Get(iconKey, 26, color), HorizontalAlignment = HorizontalAlignment.Center };
        var label = UI.Text(text, 12.5, FontWeight.SemiBold, UI.InkMuted);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        var col = UI.Col(8, box, label);
        return new Border { Child = col, Padding = new Thickness(0, 18) };
    }

    async Task OpenSessionAsync(BidaFloorItem table)
    {
        // The picker starts with no selection, which the placeholder treats as a walk-in customer;
        // selecting a customer is what allows debt at payment.
        var customerCombo = UI.SearchPicker(_ref.Customers, null, c => c.Name,
            c => [c.Name, c.Phone, c.Email, c.Code], _ => { },
            "Khách vãng lai — gõ tên, SĐT hoặc email để tìm");
        // Both radio buttons share the group "start", so exactly one is checked and the default is
        // to start now.
        var normalStart = new RadioButton { Content = "Bắt đầu tính giờ từ bây giờ", GroupName = "start", IsChecked = true };
        var backStart = new RadioButton { Content = "Khách đã vào từ trước — nhập giờ bắt đầu", GroupName = "start" };
        // The box is prefilled with the local time in HH:mm and enabled only while the back-dated
        // option is checked.
        var timeBox = UI.Input("HH:mm", DateTime.Now.ToString("HH:mm"), 120);
        timeBox.IsEnabled = false;
        backStart.IsCheckedChanged += (_, _) => timeBox.IsEnabled = backStart.IsChecked == true;
        // The shown rate falls back to HourlyRate when CurrentRate is 0, e.g. CurrentRate 0 and
        // HourlyRate 60000 displays 60000.
        if (!await Dialog.FormAsync(Owner, "Mở bàn " + table.Name, UI.Col(12,
                SalesHistoryPage.Row("Giá giờ hiện tại", Fmt.Money(table.CurrentRate > 0 ? table.CurrentRate : table.HourlyRate)),
                UI.Divider(),
                UI.Field("Khách hàng", customerCombo),
                normalStart, backStart,
                UI.Field("Giờ bắt đầu (giờ Việt Nam)", timeBox),
                UI.Faint("Chọn khách có hồ sơ nếu muốn ghi nợ khi thanh toán.")),
            "Mở bàn", 520, async () =>
            {
                var cust = customerCombo.SelectedItem as CustomerItem;
                // An empty time string is sent when starting now; a trimmed HH:mm string only for
                // back-dated starts.
                var time = backStart.IsChecked == true ? (timeBox.Text ?? "").Trim() : "";
                // The time is checked locally with TimeSpan.TryParse so a malformed entry is
                // rejected before any server call.
                if (backStart.IsChecked == true && !TimeSpan.TryParse(time, out _)) return "Giờ bắt đầu không hợp lệ, nhập theo dạng HH:mm.";
                // Returning null lets the form close; an ApiException message is returned as the
                // form's error text instead.
                try { await Api.BidaOpenSessionAsync(table.Id, cust?.Id, time); return null; }
                catch (ApiException ex) { return ex.Message; }
            }))
        {
            return;
        }
        // Reached only after the form reports success; a cancelled form returns above without
        // refreshing.
        await RefreshAsync(true);
        Notify("Đã mở bàn " + table.Name + ".");
    }

    async Task AddOrderAsync(BidaSession s)
    {
        // Products come from _ref, so a failed reference load also ends here with this message.
        if (_ref.Products.Count == 0) { await Dialog.ErrorAsync(Owner, "Chưa có sản phẩm nào. Vào mục Sản phẩm để thêm đồ ăn, thức uống bán kèm."); return; }
        var picker = UI.Combo(_ref.Products, _ref.Products.FirstOrDefault(), 320);
        var qty = UI.MoneyBox(1, 100);
        // The price box starts with the first product's SalePrice to match the picker's default
        // selection, or 0 if none.
        var price = UI.MoneyBox(_ref.Products.FirstOrDefault()?.SalePrice ?? 0, 150);
        var note = UI.Input("Ghi chú", "");
        // Changing the product overwrites any price typed by hand with that product's SalePrice.
        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedItem is ProductItem p) price.Text = Fmt.Number(p.SalePrice);
        };
        // Danh sách món đã gọi (có nút xoá) — để đồ nhân viên lỡ bấm trùng biến mất ngay tại đây, khỏi phải đợi tất toán mới sửa.
        Control list = UI.Muted("Đang tải danh sách món đã gọi…");
        // The list of ordered items is fetched fresh from the server; if it fails, the dialog
        // still opens with a notice in its place.
        try
        {
            var wrap = await Api.BidaSessionAsync(s.Id);
            if (wrap.Orders.Count == 0) list = UI.Muted("Chưa gọi món nào.");
            else
            {
                var col = UI.Col(0);
                foreach (var order in wrap.Orders)
                {
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
                    var info = UI.Col(1,
                        UI.Text(order.ProductName, 12.5, FontWeight.SemiBold),
                        UI.Faint(Fmt.Qty(order.Quantity) + " × " + Fmt.Money(order.UnitPrice)));
                    var amount = UI.Text(Fmt.Money(order.TotalAmount), 12.5, FontWeight.Bold);
                    // Each delete asks for confirmation and then runs through RunAsync with the
                    // removed item's name in the message.
                    var remove = UI.IconButton("trash", async () =>
                    {
                        if (!await Dialog.ConfirmDeleteAsync(Owner, "món “" + order.ProductName + "”")) return;
                        await RunAsync(() => Api.BidaDeleteOrderAsync(order.Id), "Đã xoá món “" + order.ProductName + "”.", true);
                    }, "Xoá món đã gọi", UI.Danger, 15);
                    Grid.SetColumn(info, 0); Grid.SetColumn(amount, 1); Grid.SetColumn(remove, 2);
                    row.Children.Add(info); row.Children.Add(amount); row.Children.Add(remove);
                    col.Children.Add(new Border { Child = row, Padding = new Thickness(0, 6), BorderBrush = UI.LineSoft, BorderThickness = new Thickness(0, 0, 0, 1) });
                }
                list = col;
            }
        }
        catch { list = UI.Muted("Không tải được danh sách món đã gọi."); }
        // The list sits in a scroll viewer capped at 200 pixels so a long order does not push the
        // input fields out of the dialog.
        if (!await Dialog.FormAsync(Owner, "Gọi thêm đồ — bàn " + s.TableName, UI.Col(12,
                UI.Heading("Món đã gọi"),
                new ScrollViewer { Content = list, MaxHeight = 200, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto },
                UI.Divider(),
                UI.Heading("Thêm món mới"),
                UI.Field("Sản phẩm", picker),
                UI.FormRow(UI.Field("Số lượng", qty), UI.Field("Đơn giá", price)),
                UI.Field("Ghi chú", note)
            ),
            "Thêm vào bàn", 560, async () =>
            {
                if (picker.SelectedItem is not ProductItem p) return "Chọn sản phẩm.";
                // The quantity is read with ParseMoney; zero or a negative result is rejected
                // before calling the API.
                var q = UI.ParseMoney(qty.Text);
                if (q <= 0) return "Số lượng phải lớn hơn 0.";
                // The product name and the edited unit price are sent together with the product
                // id.
                try { await Api.BidaAddOrderAsync(s.Id, p.Id, p.Name, q, UI.ParseMoney(price.Text), (note.Text ?? "").Trim()); return null; }
                catch (ApiException ex) { return ex.Message; }
            }))
        {
            return;
        }
        await RefreshAsync(true);
        Notify("Đã thêm món vào bàn " + s.TableName + ".");
    }

    async Task TransferAsync(BidaSession s)
    {
        // Candidate tables are the free ones across all of _floor, so both billiard and order
        // tables are offered; tables under maintenance are not.
        var free = _floor.Where(f => !f.IsOccupied && !f.IsMaintenance).ToList();
        if (free.Count == 0) { await Dialog.ErrorAsync(Owner, "Không còn bàn trống để chuyển."); return; }
        var names = free.Select(f => f.Name).ToList();
        // The combo lists names, and the first free table is preselected so the form always starts
        // with a choice.
        var combo = UI.Combo(names, names[0], 260);
        if (!await Dialog.FormAsync(Owner, "Chuyển bàn " + s.TableName, UI.Col(12,
                UI.Wrap("Toàn bộ thời gian đã chơi và các món đã gọi sẽ được chuyển sang bàn mới."),
                UI.Field("Chuyển sang bàn", combo)),
            "Chuyển bàn", 460, async () =>
            {
                // The chosen entry is mapped back to a table by its position, so two free tables
                // that share a name stay apart.
                var target = free.ElementAtOrDefault(combo.SelectedIndex);
                if (target == null) return "Chọn bàn đích.";
                try { await Api.BidaTransferSessionAsync(s.Id, target.Id); return null; }
                catch (ApiException ex) { return ex.Message; }
            }))
        {
            return;
        }
        await RefreshAsync(true);
        // The message uses the session's original table name, not the target.
        Notify("Đã chuyển bàn " + s.TableName + ".");
    }

    async Task PayAsync(BidaFloorItem table, BidaSession s)
    {
        var orders = new List<BidaOrder>();
        // The session and its items are reloaded for current figures; on failure the card's
        // session is kept and the item list stays empty.
        try { var wrap = await Api.BidaSessionAsync(s.Id); s = wrap.Session; orders = wrap.Orders; } catch { /* ignore */ }

        // Tiền giờ gốc + phụ phí — chỉ để app hiển thị. Số thu thực tế do máy chủ tính khi thanh toán, không tự tính ở đây.
        var isOrder = table.IsOrderTable;
        // Order tables contribute no time amount, so their gross is items plus carry only.
        var timeAmount = isOrder ? 0d : s.EstimateTimeAmount(table.EffectiveRate);
        var extras = s.ExtraAmount;
        var carry = s.CarryAmount;
        // Gross is for display and prefill only. Example: time 90000 plus items 45000 plus carry
        // 15000 gives gross 150000.
        var gross = timeAmount + extras + carry;
        var discount = UI.MoneyBox(0, 160);
        // Amount paid is prefilled with the gross, so with no discount the dialog starts at fully
        // paid.
        var paid = UI.MoneyBox(gross, 180);
        var ghiNo = new CheckBox { Content = "Ghi nợ phần còn thiếu vào công nợ khách" };
        var methods = new[] { "Tiền mặt", "Chuyển khoản" };
        var method = UI.Combo(methods, methods[0], 180);
        // The customer is preselected by matching the session's CustomerName; no match leaves it
        // empty.
        var customerCombo = UI.SearchPicker(_ref.Customers,
            _ref.Customers.FirstOrDefault(x => x.Name == s.CustomerName),
            c => c.Name, c => [c.Name, c.Phone, c.Email, c.Code], _ => { },
            "Khách vãng lai — gõ tên, SĐT hoặc email để tìm");
        var note = UI.Input("Ghi chú", "");
        var col = UI.Col(6);
        var totalText = UI.Text(Fmt.Money(gross), 24, FontWeight.Black, UI.Brand);
        var remainText = UI.Muted("");
        // Rewrites the total and the balance line from the current inputs; it runs on each edit of
        // discount or paid and on the debt checkbox.
        void Recompute()
        {
            var d = UI.ParseMoney(discount.Text);
            // The discount cannot push the total below 0: gross 150000 with discount 200000 gives
            // total 0.
            var total = Math.Max(0, gross - d);
            totalText.Text = Fmt.Money(total);
            var paidNow = UI.ParseMoney(paid.Text);
            var remain = total - paidNow;
            // A half-unit tolerance treats tiny differences as paid in full. Example: total
            // 130000, paid 100000 leaves 30000 owing (debt or warning text); paid 150000 leaves
            // -20000, shown as 20000 change.
            if (remain > 0.5)
            {
                remainText.Text = ghiNo.IsChecked == true ? "Ghi nợ " + Fmt.Money(remain) + " vào công nợ khách." : "⚠ Còn thiếu " + Fmt.Money(remain) + " — tick “ghi nợ” hoặc thu đủ.";
                remainText.Foreground = ghiNo.IsChecked == true ? UI.Warning : UI.Danger;
            }
            else if (remain < -0.5) { remainText.Text = "Tiền thối lại khách: " + Fmt.Money(-remain); remainText.Foreground = UI.Success; }
            else { remainText.Text = "Thu đủ."; remainText.Foreground = UI.Success; }
        }
        discount.TextChanged += (_, _) => Recompute();
        paid.TextChanged += (_, _) => Recompute();
        ghiNo.IsCheckedChanged += (_, _) => Recompute();

        col.Children.Add(SalesHistoryPage.Row("Bàn", s.TableName));
        col.Children.Add(SalesHistoryPage.Row("Bắt đầu", Fmt.DateTime(s.StartedAt)));
        if (isOrder)
        {
            col.Children.Add(SalesHistoryPage.Row("Loại bàn", "Bàn ngồi · không tính giờ", UI.InkMuted));
        }
        else
        {
            col.Children.Add(SalesHistoryPage.Row("Thời gian chơi", Fmt.Duration(s.ElapsedMinutes)));
            col.Children.Add(SalesHistoryPage.Row("Giá giờ đang áp", Fmt.Money(table.EffectiveRate)));
            col.Children.Add(SalesHistoryPage.Row("Tiền giờ", Fmt.Money(timeAmount), UI.Brand));
        }
        col.Children.Add(SalesHistoryPage.Row($"Đồ ăn / uống ({orders.Count} món)", Fmt.Money(extras)));
        if (carry > 0) col.Children.Add(SalesHistoryPage.Row("Từ bàn trước chuyển sang", Fmt.Money(carry), UI.Warning));
        if (orders.Count > 0)
        {
            var list = UI.Col(2);
            foreach (var o in orders) list.Children.Add(UI.Faint($"• {o.ProductName} × {Fmt.Qty(o.Quantity)} = {Fmt.Money(o.TotalAmount)}"));
            col.Children.Add(list);
        }
        // Called once before the dialog opens so the total and balance line show real values from
        // the start.
        Recompute();

        if (!await Dialog.FormAsync(Owner, "Thanh toán bàn " + s.TableName, UI.Col(12,
                col,
                UI.Divider(),
                UI.FormRow(UI.Field("Giảm giá", discount), UI.Field("Hình thức", method)),
                UI.Field("Khách hàng (bắt buộc nếu ghi nợ)", customerCombo),
                UI.Field("Khách trả", paid),
                ghiNo,
                UI.Field("Ghi chú", note),
                UI.Divider(),
                UI.Row(10, UI.Muted("TỔNG PHẢI THU"), UI.Spacer(), totalText),
                remainText
            ),
            "Xác nhận thanh toán", 600, async () =>
            {
                // The total is recomputed here rather than read from the display text, so
                // submission uses the same rule as Recompute.
                var d = UI.ParseMoney(discount.Text);
                var total = Math.Max(0, gross - d);
                var p = UI.ParseMoney(paid.Text);
                var allowDebt = ghiNo.IsChecked == true;
                // A shortfall beyond the tolerance is allowed only with the debt box ticked.
                if (p < total - 0.5 && !allowDebt) return "Số tiền khách trả chưa đủ. Tick “ghi nợ” nếu muốn cho nợ phần còn thiếu.";
                var cust = customerCombo.SelectedItem as CustomerItem;
                // Debt is also refused without a selected customer, since it has to be charged to
                // a customer record.
                if (allowDebt && p < total - 0.5 && cust == null) return "Muốn ghi nợ thì phải chọn khách hàng có hồ sơ.";
                // The discount, amount paid and debt flag go to the server, which computes the
                // real charge; the method label is converted with Fmt.MethodCode.
                try { await Api.BidaPaySessionAsync(s.Id, d, p, allowDebt, Fmt.MethodCode(method.SelectedItem as string), cust?.Id, (note.Text ?? "").Trim()); return null; }
                catch (ApiException ex) { return ex.Message; }
            }))
        {
            return;
        }
        await RefreshAsync(true);
        // The receipt offer comes only after a successful payment and a refresh; with "Tự mở trang
        // in" set, the receipt opens for printing at once, without the question.
        var printNow = Session.Settings.AutoPrintAfterPayment;
        if (printNow || await Dialog.ConfirmAsync(Owner, "Đã thanh toán", "Bạn có muốn xem phiếu tính tiền để in không?", "Xem phiếu", "primary"))
        {
            // The session is reloaded after payment, so the bill's total is the amount billed; any
            // error opening it is shown rather than thrown.
            try { var receipt = await Api.BidaReceiptAsync(s.Id); s = (await Api.BidaSessionAsync(s.Id))?.Session ?? s; await ShowBackendBillAsync("Phiếu tính tiền — " + s.TableName, receipt, s.SessionNumber, s.TotalAmount, s.StartedAt, printNow); }
            catch (Exception ex) { await Dialog.ErrorAsync(Owner, "Không tải được phiếu: " + ex.Message); }
        }
    }

    async Task CancelAsync(BidaSession s)
    {
        // Confirmation comes first; declining leaves the session untouched.
        if (!await Dialog.ConfirmAsync(Owner, "Huỷ phiên chơi", "Huỷ phiên tại bàn " + s.TableName + "? Toàn bộ thời gian và món đã gọi sẽ bị bỏ, bàn về trạng thái trống. Thao tác này được ghi vào nhật ký nhân viên.", "Huỷ phiên", "danger")) return;
        await RunAsync(() => Api.BidaCancelSessionAsync(s.Id), "Đã huỷ phiên chơi.", true);
    }

    /// <summary>
    /// Links a table to the text blocks that the clock updates; Elapsed and TimeCost are null for
    /// order tables, while Total is always set.
    /// </summary>
    sealed record LiveCard(BidaFloorItem Table, TextBlock? Elapsed, TextBlock? TimeCost, TextBlock Total);
}
