/*
 * Restaurant floor page that loads tables, areas, dining sessions and the menu, draws one card per
 * table, and sends each card button to a dialog that calls the restaurant API. FetchAsync fills
 * the shared lists, and Build and TableCard read them. Every action that changes server state ends
 * with RefreshAsync(true), so the lists are fetched again and the page is redrawn. A table counts
 * as occupied only through SessionOf, which matches it to an active or billing session. The
 * manager dialog reloads areas and tables itself and rebuilds its own content in place, and the
 * floor refreshes once that dialog closes.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using MenuItem = WelraRex.Core.Models.MenuItem;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>
/// Sơ đồ bàn của nhà hàng / quán ăn: mở bàn theo số khách, gọi món theo từng
/// lượt (mỗi lần gọi là một round), chuyển bàn, xuất bill
/// rồi đẩy bill sang quy trình thu tiền.
/// </summary>
public sealed class RestaurantFloorPage : PageBase
{
    /// <summary>
    /// Cached lists that FetchAsync and the manager's reload replace wholesale. Build and every
    /// dialog read these lists rather than the server, so they can lag behind until the next
    /// refresh.
    /// </summary>
    private List<RestaurantTable> _tables = new();
    private List<RestaurantArea> _areas = new();
    private List<DiningSession> _sessions = new();
    private List<MenuItem> _menu = new();
    private List<MenuCategory> _categories = new();
    /// <summary>
    /// Selected area name for the filter, where an empty string means all areas. It lives on the
    /// page, so it survives refreshes and Build reapplies it every time.
    /// </summary>
    private string _area = "";

    public RestaurantFloorPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Sơ đồ bàn";
    protected override string PageSubtitle => "Mở bàn, gọi món, chuyển bàn và xuất hoá đơn";
    protected override int AutoRefreshSeconds => Session.Settings.FloorRefreshSeconds;

    protected override Control[] HeaderActions() => new Control[]
    {
        UI.ButtonIf(Session.CanManage, "Quản lý bàn", () => _ = ManageTablesAsync(), "primary"),
        RefreshButton(),
    };

    protected override async Task FetchAsync(CancellationToken ct)
    {
        // Tables and sessions are awaited directly, so a failure there propagates out of the
        // fetch. The other three lists go through SafeList and just come back empty. The calls run
        // one after another, not in parallel.
        _tables = await Api.RTablesAsync(ct);
        _areas = await SafeList(() => Api.RAreasAsync(ct));
        _sessions = await Api.RSessionsAsync(ct);
        _categories = await SafeList(() => Api.RMenuCategoriesAsync(ct));
        _menu = await SafeList(() => Api.RMenuItemsAsync("", ct));
    }

    /// <summary>
    /// Turns any exception from the call, not only ApiException, into an empty list. A missing
    /// optional list therefore shows up as empty data instead of an error.
    /// </summary>
    private static async Task<List<T>> SafeList<T>(Func<Task<List<T>>> f)
    {
        try { return await f(); } catch { return new List<T>(); }
    }

    /// <summary>
    /// Picks the first session on this table whose status is active or billing; any other status
    /// leaves the table free. A table in billing therefore still counts as serving and cannot be
    /// chosen as a move target.
    /// </summary>
    private DiningSession? SessionOf(RestaurantTable t)
        => _sessions.FirstOrDefault(s => s.TableId == t.Id && (s.Status == "active" || s.Status == "billing"));

    protected override Control Build()
    {
        // The first entry is the all-areas label and stands for the empty filter value in _area.
        var areas = new List<string> { "Tất cả khu vực" };
        areas.AddRange(_areas.Select(a => a.Name));
        // Area names are also taken from the tables themselves, so the filter still has entries
        // when the area list failed to load. Distinct then removes the overlap and keeps
        // first-seen order.
        areas.AddRange(_tables.Where(t => !string.IsNullOrEmpty(t.AreaName)).Select(t => t.AreaName!));
        areas = areas.Distinct().ToList();
        var areaCombo = UI.Combo(areas, _area == "" ? areas[0] : _area, onChanged: v =>
        {
            // Choosing the first entry stores an empty filter, and a null selection also falls
            // back to empty. The refresh redraws the grid with the new filter.
            _area = v == areas[0] ? "" : v ?? "";
            _ = RefreshAsync(true);
        });

        // Serving means every table with an open session, and free tables are the rest, so the two
        // tiles always add up to the total. For example, open sessions of 4 and 3 guests give a
        // guest total of 7.
        var serving = _tables.Where(t => SessionOf(t) is not null).ToList();
        var strip = UI.Row(20,
            UI.StatTile("Tổng số bàn", Fmt.Number(_tables.Count)),
            UI.StatTile("Đang phục vụ", Fmt.Number(serving.Count), accent: UI.Brand),
            UI.StatTile("Bàn trống", Fmt.Number(_tables.Count - serving.Count), accent: UI.Success),
            UI.StatTile("Tổng khách", Fmt.Number(serving.Sum(t => SessionOf(t)?.GuestCount ?? 0)), "Đang ngồi tại quán"));

        // With no tables at all, the page shows only the stats strip and an empty state, without
        // the area filter. Managers also get a shortcut into the table manager.
        if (_tables.Count == 0)
        {
            var empty = UI.Col(12,
                UI.Empty("Chưa khai báo bàn nào", "Tạo khu vực và bàn ăn để bắt đầu.", "table"));
            if (Session.CanManage)
            {
                var declare = UI.PrimaryButton("+ Khai báo bàn ngay", () => _ = ManageTablesAsync());
                declare.HorizontalAlignment = HorizontalAlignment.Center;
                empty.Children.Add(declare);
            }
            return UI.Scroll(UI.Col(16, strip, empty));
        }

        var grid = UI.CardGrid(14);
        // Exact match on AreaName. Tables with no area appear only while all areas are selected.
        foreach (var t in _tables.Where(t => string.IsNullOrEmpty(_area) || t.AreaName == _area))
            grid.Children.Add(TableCard(t));

        return UI.Scroll(UI.Col(16,
            UI.Card(UI.Field("Khu vực", areaCombo), 14),
            strip,
            grid));
    }

    private Control TableCard(RestaurantTable t)
    {
        var s = SessionOf(t);
        // This flag drives the badge, the button set and the thicker brand-coloured border. The s!
        // uses below rely on it being true.
        bool open = s is not null;
        var body = UI.Col(8,
            UI.Row(8, Icons.Get("table", 17, UI.Brand), UI.Text(t.Name, 15, FontWeight.Bold), UI.Spacer(),
                open ? UI.StatusBadge(s!.Status) : UI.Badge("Trống", UI.SuccessSoft, UI.Success)),
            UI.Faint($"{t.AreaName ?? "Không thuộc khu vực"} · {t.Capacity} chỗ"));

        if (open)
        {
            body.Children.Add(UI.Divider());
            body.Children.Add(UI.Text($"{s!.GuestCount} khách", 18, FontWeight.Bold, UI.Brand));
            body.Children.Add(UI.Faint($"Mở lúc {Fmt.Time(s.OpenedAt)} · {Fmt.Duration(s.ElapsedMinutes)}"));
            if (!string.IsNullOrEmpty(s.Note)) body.Children.Add(UI.Faint($"Ghi chú: {s.Note}"));
            body.Children.Add(UI.Row(6,
                UI.Button("Gọi món", () => _ = OrderAsync(s!), "primary", true),
                UI.Button("Xem bàn", () => _ = ViewSessionAsync(s!), "ghost", true)));
            body.Children.Add(UI.Row(6,
                UI.SuccessButton("Xuất bill", () => _ = BillAsync(s!)),
                UI.Button("Chuyển bàn", () => _ = MoveAsync(s!), "ghost", true)));
            // ButtonIf gates the cancel action on CanManage, while other staff can still order,
            // view, bill and move.
            body.Children.Add(UI.Row(6, UI.ButtonIf(Session.CanManage, "Huỷ bàn", () => _ = CancelAsync(s!), "danger")));
        }
        else
        {
            // Fixed spacer placed above the open button on free tables.
            body.Children.Add(new Border { Height = 16 });
            var openButton = UI.PrimaryButton("Mở bàn", () => _ = OpenAsync(t));
            openButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            body.Children.Add(openButton);
        }

        return new Border
        {
            Child = body, Width = 256, Padding = new Avalonia.Thickness(15, 14), Background = UI.Surface,
            BorderBrush = open ? UI.Brand : UI.Line, BorderThickness = new Avalonia.Thickness(open ? 2 : 1),
            CornerRadius = new Avalonia.CornerRadius(14),
        };
    }

    private async Task CancelAsync(DiningSession s)
    {
        // The confirm text warns that cancelling drops every ordered item, and it points staff to
        // billing when guests have already eaten. Nothing is sent unless the user confirms.
        if (!await Dialog.ConfirmAsync(Owner, "Huỷ bàn",
            $"Huỷ phiên tại bàn {s.TableName}? Toàn bộ món đã gọi sẽ bị bỏ và bàn về trạng thái trống. Nếu khách đã ăn thì hãy xuất bill để thu tiền thay vì huỷ.",
            "Huỷ bàn", "danger")) return;
        await RunAsync(() => Api.RCloseSessionAsync(s.Id), $"Đã huỷ bàn {s.TableName}.", true);
    }

    // ---- Quản lý khu vực & bàn ----

    /// <summary>
    /// Mở cửa sổ quản lý bàn, khu vực. Dùng lại <see cref="Dialog.FormAsync"/>
    /// cho các form sửa nhỏ để giữ nguyên giao diện của ứng dụng.
    /// </summary>
    private async Task ManageTablesAsync()
    {
        // The manager content lives in this ContentControl so that Reload can swap it while the
        // dialog stays open.
        var body = new ContentControl();

        // Reload fetches areas and tables again, rebuilds the manager, and passes itself along, so
        // each nested editor can call it after a successful save or delete.
        async Task Reload()
        {
            _areas = await SafeList(() => Api.RAreasAsync());
            _tables = await Api.RTablesAsync();
            body.Content = BuildManager(body, Reload);
        }

        await Reload();
        await Dialog.FormAsync(Owner, "Quản lý bàn và khu vực", body, "Đóng", 720, null);
        // Once the dialog closes, the floor refreshes so the cards pick up any table or area
        // changes.
        await RefreshAsync(true);
    }

    private Control BuildManager(Control anchor, Func<Task> reload)
    {
        // Resolves the window that holds the manager content, so nested dialogs open over the
        // manager dialog. It falls back to Owner when the anchor is not yet attached.
        Window? win() => (Window?)(TopLevel.GetTopLevel(anchor) ?? Owner);

        // --- Khu vực ---
        var areaList = UI.Col(0);
        if (_areas.Count == 0)
            areaList.Children.Add(UI.Muted("Chưa có khu vực nào. Bàn có thể để trống khu vực."));
        // Areas are listed by SortOrder, then by name. The count of tables using each area is
        // passed to the delete confirmation.
        foreach (var a in _areas.OrderBy(x => x.SortOrder).ThenBy(x => x.Name))
        {
            var used = _tables.Count(t => t.AreaId == a.Id);
            var info = UI.Col(1,
                UI.Text(a.Name, 12.5, FontWeight.SemiBold),
                UI.Faint($"Thứ tự {a.SortOrder} · {used} bàn" + (string.IsNullOrWhiteSpace(a.Description) ? "" : $" · {a.Description}")));
            var actions = UI.Row(4,
                UI.Button("Sửa", () => _ = EditAreaAsync(win()!, a, reload), "link", true),
                UI.Button("Xoá", () => _ = DeleteAreaAsync(win()!, a, used, reload), "link", true));
            areaList.Children.Add(ManagerRow(info, actions));
        }

        // --- Bàn ---
        var tableList = UI.Col(0);
        if (_tables.Count == 0)
            tableList.Children.Add(UI.Muted("Chưa có bàn nào. Bấm “+ Thêm bàn” để khai báo bàn đầu tiên."));
        // Tables with no area sort under an empty string, so they come first.
        foreach (var t in _tables.OrderBy(x => x.AreaName ?? "").ThenBy(x => x.Name))
        {
            // Delete is enabled only when the table's own Status is "empty" or "available"; any
            // other status disables it and adds the tooltip. This reads t.Status, not SessionOf.
            bool isFree = t.Status is "empty" or "available";
            var info = UI.Col(1,
                UI.Row(8, UI.Text(t.Name, 12.5, FontWeight.SemiBold), UI.StatusBadge(t.Status)),
                UI.Faint($"{t.AreaName ?? "Không phân khu"} · {t.Capacity} chỗ" +
                         (string.IsNullOrWhiteSpace(t.Note) ? "" : $" · {t.Note}")));
            var del = UI.Button("Xoá", () => _ = DeleteTableAsync(win()!, t, reload), "link", true);
            del.IsEnabled = isFree;
            if (!isFree) ToolTip.SetTip(del, "Bàn đang có khách — kết thúc phiên trước khi xoá.");
            var actions = UI.Row(4,
                UI.Button("Sửa", () => _ = EditTableAsync(win()!, t, reload), "link", true),
                del);
            tableList.Children.Add(ManagerRow(info, actions));
        }

        return UI.Col(16,
            UI.Card(UI.Col(10,
                UI.Row(8, UI.Heading($"Khu vực ({_areas.Count})"), UI.Spacer(), UI.Button("+ Thêm khu vực", () => _ = EditAreaAsync(win()!, null, reload), "ghost", true)),
                UI.Divider(),
                areaList), 14),
            UI.Card(UI.Col(10,
                UI.Row(8, UI.Heading($"Bàn ({_tables.Count})"), UI.Spacer(), UI.Button("+ Thêm bàn", () => _ = EditTableAsync(win()!, null, reload), "primary", true)),
                UI.Divider(),
                tableList), 14));
    }

    /// <summary>Dòng quản lý dùng chung: thông tin bên trái, thao tác bên phải.</summary>
    private static Border ManagerRow(Control info, Control actions)
    {
        // The star column gives the info block all the remaining width, and the Auto column keeps
        // the action buttons at their natural size on the right.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(info, 0); Grid.SetColumn(actions, 1);
        g.Children.Add(info); g.Children.Add(actions);
        return new Border
        {
            Child = g, Padding = new Avalonia.Thickness(0, 8),
            BorderBrush = UI.LineSoft, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
        };
    }

    private async Task EditAreaAsync(Window owner, RestaurantArea? a, Func<Task> reload)
    {
        // A null area means create; otherwise the same form edits the given area.
        bool isNew = a is null;
        var name = UI.Input("Tên khu vực (Tầng 1, Sân vườn, Phòng VIP…)", a?.Name ?? "", double.NaN);
        var desc = UI.Input("Mô tả (tuỳ chọn)", a?.Description ?? "", double.NaN);
        // A new area defaults its sort order to one past the current count, so with 3 areas it
        // starts at 4.
        var sort = UI.MoneyBox(a?.SortOrder ?? _areas.Count + 1, 120);

        string? Validate()
        {
            if (string.IsNullOrWhiteSpace(name.Text)) return "Vui lòng nhập tên khu vực.";
            return null;
        }

        // Returns null on success or a message on failure. Only ApiException is turned into a
        // message; validation runs first, so an empty name never reaches the API.
        async Task<string?> SaveAsync()
        {
            var error = Validate();
            if (error is not null) return error;
            // The sort order box is read through ParseMoney and truncated to int.
            int order = (int)UI.ParseMoney(sort.Text);
            var description = (desc.Text ?? "").Trim();
            try
            {
                if (isNew)
                    await Api.RCreateAreaAsync(name.Text!.Trim(), description, order);
                else
                    await Api.RUpdateAreaAsync(a!.Id, name.Text!.Trim(), description, order);
                return null;
            }
            catch (ApiException ex) { return ex.Message; }
        }

        var form = UI.Col(12,
            UI.Field("Tên khu vực *", name),
            UI.Field("Mô tả", desc),
            UI.Field("Thứ tự hiển thị", sort));

        // Reload and notify happen only when FormAsync reports true.
        if (await Dialog.FormAsync(owner, isNew ? "Thêm khu vực" : $"Sửa khu vực {a!.Name}",
                form, "Lưu", 460, SaveAsync))
        {
            await reload();
            Notify(isNew ? "Đã thêm khu vực." : "Đã lưu khu vực.");
        }
    }

    private async Task DeleteAreaAsync(Window owner, RestaurantArea a, int tableCount, Func<Task> reload)
    {
        // The wording depends on the table count taken when the manager was built; tables in the
        // area are described as kept but left without an area.
        string note = tableCount > 0
            ? $"Khu vực “{a.Name}” đang có {tableCount} bàn. Các bàn này sẽ không còn thuộc khu vực nào nhưng vẫn giữ nguyên dữ liệu. Xoá khu vực?"
            : $"Bạn chắc chắn muốn xoá khu vực “{a.Name}”?";
        if (!await Dialog.ConfirmAsync(owner, "Xác nhận xoá", note, "Xoá", "danger")) return;
        try
        {
            await Api.RDeleteAreaAsync(a.Id);
            await reload();
            Notify($"Đã xoá khu vực “{a.Name}”.");
        }
        catch (ApiException ex) { await Dialog.ErrorAsync(owner, ex.Message); }
    }

    private async Task EditTableAsync(Window owner, RestaurantTable? t, Func<Task> reload)
    {
        bool isNew = t is null;
        var areaNames = new List<string> { "— Không phân khu —" };
        areaNames.AddRange(_areas.Select(x => x.Name));
        // The current area is matched by id. A table with no area or an unknown id starts on the
        // no-area label.
        string selected = _areas.FirstOrDefault(x => x.Id == t?.AreaId)?.Name ?? "— Không phân khu —";
        var areaCombo = UI.Combo(areaNames, selected, 240);
        var name = UI.Input("Tên bàn (Bàn 1, B01…)", t?.Name ?? "", double.NaN);
        // The lifted comparison is false when t is null, so new tables and tables with a capacity
        // of zero or less default to 4 seats.
        var capacity = UI.MoneyBox(t?.Capacity > 0 ? t.Capacity : 4, 120);
        var note = UI.Input("Ghi chú (tuỳ chọn)", t?.Note ?? "", double.NaN);

        string? Validate()
        {
            if (string.IsNullOrWhiteSpace(name.Text)) return "Vui lòng nhập tên bàn.";
            // Capacity must parse to a positive integer before anything is sent.
            if ((int)UI.ParseMoney(capacity.Text) <= 0) return "Sức chứa phải lớn hơn 0.";
            return null;
        }

        async Task<string?> SaveAsync()
        {
            var error = Validate();
            if (error is not null) return error;
            // The area id is looked up by name, taking the first match if names repeat. The
            // no-area label or a name with no match sends null.
            string? areaId = areaCombo.SelectedItem is string picked && picked != "— Không phân khu —"
                ? _areas.FirstOrDefault(x => x.Name == picked)?.Id
                : null;
            int cap = (int)UI.ParseMoney(capacity.Text);
            var noteText = (note.Text ?? "").Trim();
            try
            {
                if (isNew)
                    await Api.RCreateTableAsync(name.Text!.Trim(), areaId, cap, noteText);
                else
                    await Api.RUpdateTableAsync(t!.Id, name.Text!.Trim(), areaId, cap, noteText);
                return null;
            }
            catch (ApiException ex) { return ex.Message; }
        }

        var form = UI.Col(12,
            UI.FormRow(UI.Field("Tên bàn *", name), UI.Field("Sức chứa (chỗ)", capacity)),
            UI.Field("Khu vực", areaCombo),
            UI.Field("Ghi chú", note),
            UI.Faint("Tên bàn không được trùng với bàn khác trong quán."));

        if (await Dialog.FormAsync(owner, isNew ? "Thêm bàn" : $"Sửa bàn {t!.Name}",
                form, "Lưu", 520, SaveAsync))
        {
            await reload();
            Notify(isNew ? "Đã thêm bàn mới." : "Đã lưu bàn.");
        }
    }

    private async Task DeleteTableAsync(Window owner, RestaurantTable t, Func<Task> reload)
    {
        // ConfirmDeleteAsync gets the quoted table label; on an API error the manager stays open
        // and shows the message.
        if (!await Dialog.ConfirmDeleteAsync(owner, $"bàn “{t.Name}”")) return;
        try
        {
            await Api.RDeleteTableAsync(t.Id);
            await reload();
            Notify($"Đã xoá bàn “{t.Name}”.");
        }
        catch (ApiException ex) { await Dialog.ErrorAsync(owner, ex.Message); }
    }

    private async Task OpenAsync(RestaurantTable t)
    {
        // The guest count defaults to the table capacity, or to 2 when no capacity is set.
        var guests = UI.MoneyBox(t.Capacity > 0 ? t.Capacity : 2, 120);
        var note = UI.Input("Ghi chú (khách đặt trước, dị ứng…)", "", double.NaN);
        var form = UI.Col(12, SalesHistoryPage.Row("Khu vực", t.AreaName ?? "—"), SalesHistoryPage.Row("Sức chứa", t.Capacity + " chỗ"),
            UI.Divider(),
            UI.Field("Số khách *", guests), UI.Field("Ghi chú", note));
        if (!await Dialog.FormAsync(Owner, $"Mở bàn {t.Name}", form, "Mở bàn", 460, async () =>
        {
            // A guest count of zero or less is rejected before the open call.
            int g = (int)UI.ParseMoney(guests.Text);
            if (g <= 0) return "Số khách phải lớn hơn 0.";
            try { await Api.ROpenSessionAsync(t.Id, g, (note.Text ?? "").Trim()); return null; }
            catch (ApiException ex) { return ex.Message; }
        })) return;
        await RefreshAsync(true);
        Notify($"Đã mở bàn {t.Name}.");
    }

    private async Task OrderAsync(DiningSession s)
    {
        // An empty menu, including one that failed to load, stops here before the dialog opens.
        if (_menu.Count == 0) { await Dialog.ErrorAsync(Owner, "Thực đơn đang trống. Vào mục Thực đơn để thêm món."); return; }
        // Items picked for this round, one entry per menu item, each with a quantity and a note.
        var picked = new List<(MenuItem Item, int Qty, string Note)>();
        var listPanel = UI.Col(0);
        var totalText = UI.Text("0 đ", 18, FontWeight.ExtraBlack, UI.Brand);
        // The whole list is rebuilt on every change. Each row captures its index, which stays
        // valid only until the next rebuild replaces the row.
        void ReloadList()
        {
            listPanel.Children.Clear();
            if (picked.Count == 0) listPanel.Children.Add(UI.Muted("Chưa chọn món nào."));
            for (int i = 0; i < picked.Count; i++)
            {
                int idx = i; var p = picked[idx];
                // Writes the new quantity while keeping the row's latest note, then rebuilds.
                void SetQty(int q) { picked[idx] = (p.Item, q, picked[idx].Note); ReloadList(); }
                var noteBox = UI.Input("Ghi chú món (ít cay, không hành…)", p.Note, 200);
                // The note is stored on focus loss. The bounds check covers a row that was removed
                // before its box lost focus.
                noteBox.LostFocus += (_, _) => { if (idx < picked.Count) picked[idx] = (picked[idx].Item, picked[idx].Qty, noteBox.Text ?? ""); };
                // The line total is price times quantity, for example 45,000 × 3 = 135,000.
                var lineTotal = UI.Text(Fmt.Money(p.Item.Price * p.Qty), 12.5, FontWeight.Bold);
                lineTotal.HorizontalAlignment = HorizontalAlignment.Right;
                listPanel.Children.Add(new Border
                {
                    Padding = new Avalonia.Thickness(0, 8),
                    BorderBrush = UI.LineSoft,
                    BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                    Child = UI.Col(6,
                    UI.Row(6, UI.Text(p.Item.Name, 12.5, FontWeight.SemiBold), UI.Spacer(), lineTotal,
                        UI.IconButton("close", () => { picked.RemoveAt(idx); ReloadList(); }, "Xoá dòng này", UI.Danger, 15)),
                    UI.Row(6, UI.Button("−", () => SetQty(Math.Max(1, p.Qty - 1)), "ghost", true),
                        UI.Text("× " + p.Qty, 12.5, FontWeight.Bold), UI.Button("+", () => SetQty(p.Qty + 1), "ghost", true),
                        noteBox)),
                });
            }
            // The round total is the sum of every line; it shows 0 when nothing is picked.
            totalText.Text = Fmt.Money(picked.Sum(p => p.Item.Price * p.Qty));
        }

        var cats = new List<string> { "Tất cả" }; cats.AddRange(_categories.Select(c => c.Name));
        var catCombo = UI.Combo(cats, cats[0], 180);
        var searchBox = UI.Input("Tìm món…", "", 220);
        var menuPanel = UI.CardGrid(8);
        // Shows only available items in the chosen category that match the search text, capped at
        // 120 cards.
        void ReloadMenu()
        {
            menuPanel.Children.Clear();
            var cat = catCombo.SelectedItem as string; var q = searchBox.Text ?? "";
            foreach (var item in _menu.Where(x => x.IsAvailable)
                                         .Where(x => cat == cats[0] || x.CategoryName == cat)
                                         .Where(x => Fmt.Match(x.Name, q)).Take(120))
            {
                // Items already in the round are drawn as selected.
                var inRound = picked.Any(p => p.Item.Id == item.Id);
                var card = UI.Col(5,
                    RemoteImage.Thumb(item.ImageUrl, item.Name, 124, 68, 9),
                    new TextBlock { Text = item.Name, FontSize = 12, FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxLines = 2, LineHeight = 16, Height = 32 },
                    UI.Text(Fmt.Money(item.Price), 12.5, FontWeight.Bold, UI.Brand));
                menuPanel.Children.Add(UI.CardButton(card, () =>
                {
                    // Clicking an item again adds one to its existing row instead of creating a
                    // duplicate line.
                    int idx = picked.FindIndex(p => p.Item.Id == item.Id);
                    if (idx >= 0) picked[idx] = (item, picked[idx].Qty + 1, picked[idx].Note);
                    else picked.Add((item, 1, ""));
                    // The menu is rebuilt as well, so the selected highlight follows the list.
                    ReloadList(); ReloadMenu();
                }, width: 142, selected: inRound, padding: 9));
            }
            if (menuPanel.Children.Count == 0) menuPanel.Children.Add(UI.Muted("Không có món phù hợp."));
        }
        catCombo.SelectionChanged += (_, _) => ReloadMenu();
        searchBox.TextChanged += (_, _) => ReloadMenu();
        // First fill of both panels, before the dialog is shown.
        ReloadMenu(); ReloadList();

        var scroll = new ScrollViewer { Content = menuPanel, MaxHeight = 240,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        var listScroll = new ScrollViewer { Content = listPanel, MaxHeight = 220,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };

        var form = UI.Col(12,
            UI.Row(10, catCombo, searchBox),
            scroll,
            UI.Divider(),
            UI.Heading("Món đã chọn cho lượt này"),
            listScroll,
            UI.Row(10, UI.Muted("TẠM TÍNH LƯỢT NÀY"), UI.Spacer(), totalText));

        if (await Dialog.FormAsync(Owner, $"Gọi món — bàn {s.TableName}", form, "Gửi bếp", 760, async () =>
        {
            // An empty round is refused and keeps the dialog open.
            if (picked.Count == 0) return "Chưa chọn món nào.";
            try
            {
                // Each line sends snake_case fields, and unit_price is the menu price captured
                // when the item was picked.
                await Api.RCreateOrderAsync(s.Id, new
                {
                    items = picked.Select(p => new { menu_item_id = p.Item.Id, item_name = p.Item.Name,
                        quantity = p.Qty, unit_price = p.Item.Price, note = p.Note }).ToList(),
                });
                return null;
            }
            catch (ApiException ex) { return ex.Message; }
        }))
        {
            await RefreshAsync(true);
            Notify("Đã gửi món xuống bếp.");
        }
    }

    private async Task ViewSessionAsync(DiningSession s)
    {
        try
        {
            // Orders are fetched fresh, not read from the page cache, then grouped by Round in
            // ascending order under a badge for each round.
            var orders = await Api.RSessionOrdersAsync(s.Id);
            Control content;
            if (orders.Count == 0) content = UI.Muted("Bàn chưa gọi món nào.");
            else
            {
                var col = UI.Col(0);
                foreach (var group in orders.GroupBy(o => o.Round).OrderBy(g => g.Key))
                {
                    col.Children.Add(UI.Badge($"Lượt {group.Key}", bg: UI.BrandSoft, fg: UI.Brand));
                    foreach (var o in group)
                    {
                        var lineTotal = UI.Text(Fmt.Money(o.LineTotal), 12.5, FontWeight.Bold);
                        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
                        var lineText = UI.Col(1, UI.Text(o.ItemName, 12.5, FontWeight.SemiBold),
                            UI.Faint($"× {o.Quantity} · {Fmt.Money(o.UnitPrice)}" + (string.IsNullOrEmpty(o.Note) ? "" : $" · {o.Note}")));
                        var badge = UI.StatusBadge(o.Status); badge.Margin = new Avalonia.Thickness(8, 0);
                        Grid.SetColumn(lineText, 0); Grid.SetColumn(badge, 1); Grid.SetColumn(lineTotal, 2);
                        row.Children.Add(lineText); row.Children.Add(badge); row.Children.Add(lineTotal);
                        col.Children.Add(new Border { Child = row, Padding = new Avalonia.Thickness(0, 7),
                            BorderBrush = UI.LineSoft, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1) });
                    }
                }
                col.Children.Add(UI.Divider());
                // The subtotal adds the line totals across all rounds.
                col.Children.Add(SalesHistoryPage.Row("Tạm tính", Fmt.Money(orders.Sum(o => o.LineTotal)), UI.Brand));
                content = col;
            }
            var c = UI.Col(12, SalesHistoryPage.Row("Bàn", s.TableName), SalesHistoryPage.Row("Số khách", s.GuestCount.ToString()),
                    SalesHistoryPage.Row("Mở lúc", Fmt.DateTime(s.OpenedAt)), SalesHistoryPage.Row("Thời gian ngồi", Fmt.Duration(s.ElapsedMinutes)),
                    UI.Divider(), new ScrollViewer { Content = content, MaxHeight = 380,
                            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
            await Dialog.FormAsync(Owner, $"Chi tiết bàn {s.TableName}", c, "Đóng", 620);
        }
        catch (Exception ex) { await Dialog.ErrorAsync(Owner, ex.Message); }
    }

    private async Task MoveAsync(DiningSession s)
    {
        // Free tables come from the cached sessions, so a table opened elsewhere since the last
        // refresh can still be listed.
        var free = _tables.Where(t => SessionOf(t) is null).ToList();
        if (free.Count == 0) { await Dialog.ErrorAsync(Owner, "Không còn bàn trống."); return; }
        // The combo holds the table objects themselves, which is why the save check
        // pattern-matches SelectedItem to RestaurantTable.
        var combo = UI.Combo(free, free[0], 260);
        if (!await Dialog.FormAsync(Owner, $"Chuyển bàn {s.TableName}",
            UI.Col(12, UI.Wrap("Toàn bộ món đã gọi sẽ chuyển sang bàn mới."), UI.Field("Bàn đích", combo)), "Chuyển", 460, async () =>
        {
            if (combo.SelectedItem is not RestaurantTable target) return "Chọn bàn đích.";
            try { await Api.RMoveTableAsync(s.Id, target.Id); return null; }
            catch (ApiException ex) { return ex.Message; }
        })) return;
        await RefreshAsync(true);
        Notify($"Đã chuyển bàn {s.TableName}.");
    }

    private async Task BillAsync(DiningSession s)
    {
        // VAT is off by default, and service charge and discount both start at 0.
        var includeVat = new CheckBox { Content = "Tính thuế VAT trên hoá đơn", IsChecked = false };
        var serviceCharge = UI.MoneyBox(0, 140);
        var discount = UI.MoneyBox(0, 140);
        // The subtotal is only displayed and never sent. If the order fetch fails, it shows 0 and
        // the bill can still be issued.
        double subtotal = 0;
        try
        {
            var orders = await Api.RSessionOrdersAsync(s.Id);
            subtotal = orders.Sum(o => o.LineTotal);
        }
        catch { }

        if (!await Dialog.FormAsync(Owner, $"Xuất hoá đơn — bàn {s.TableName}", UI.Col(12,
            SalesHistoryPage.Row("Tạm tính tiền món", Fmt.Money(subtotal), UI.Brand), UI.Divider(),
            UI.FormRow(UI.Field("Phí phục vụ (%)", serviceCharge), UI.Field("Giảm giá (tiền)", discount)),
            includeVat, UI.Faint("Sau khi xuất bill, bàn chuyển sang trạng thái chờ thanh toán. Thanh toán ở mục Hoá đơn.")), "Xuất hoá đơn", 520, async () =>
        {
            try
            {
                // A null checkbox state counts as no VAT. The service charge is sent as a percent
                // and the discount as an amount, both read through ParseMoney.
                await Api.RGenerateBillAsync(s.Id, new { include_vat = includeVat.IsChecked == true,
                    service_charge_percent = UI.ParseMoney(serviceCharge.Text), discount_amount = UI.ParseMoney(discount.Text) });
                return null;
            }
            catch (ApiException ex) { return ex.Message; }
        })) return;
        // After billing, the refresh reloads sessions; the session now in billing keeps its table
        // shown as occupied.
        await RefreshAsync(true);
        Notify("Đã xuất hoá đơn. Vào mục “Hoá đơn” để thu tiền.");
    }
}
