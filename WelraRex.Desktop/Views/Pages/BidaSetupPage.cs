/*
 * Shows the venue's billiard tables in a grid and lets staff with manage rights create, edit and
 * delete tables and attach hourly price slots. FetchAsync loads the table list into _tables, and
 * Build draws from that cached list, so every change calls RefreshAsync to reload and redraw it.
 * Each editor opens a form dialog whose async callback checks the input, calls the API, and
 * returns null on success or a message to show. The page refreshes and shows a toast only when the
 * dialog reports a completed save. Slot start and end times are sent as minutes past midnight.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages;

public sealed class BidaSetupPage : PageBase
{
    /// <summary>
    /// Cached result of the last fetch. Build and the default display order in EditTableAsync both
    /// read it, and FetchAsync replaces it whole rather than merging.
    /// </summary>
    private List<BidaTable> _tables = new();

    public BidaSetupPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Quản lý bàn";

    protected override string PageSubtitle => "Thêm bàn, đặt giá cố định và cấu hình khung giá theo khung giờ";

    protected override Control[] HeaderActions() =>
    [
        UI.ButtonIf(Session.CanManage, "+ Thêm bàn", () => EditTableAsync(null), "primary"),
        RefreshButton()
    ];

    protected override async Task FetchAsync(CancellationToken ct) => _tables = await Api.BidaTablesAsync(ct);

    protected override Control Build()
    {
        // With no tables the grid and tip are skipped and an empty-state prompt is shown instead.
        // The add button in the header still works.
        if (_tables.Count == 0)
        {
            return UI.Empty("Chưa có bàn nào", "Thêm bàn để bắt đầu vận hành quán.", "wrench");
        }

        // Rows are ordered by SortOrder with Name breaking ties, so two tables both at order 3
        // appear alphabetically. Unknown TableType keys fall through and are shown raw. The edit
        // and delete buttons render only when the session can manage, but the price-slot button is
        // always present.
        DataGrid table = UI.Table(_tables.OrderBy(t => t.SortOrder).ThenBy(t => t.Name).ToList(),
            UI.Column("Tên bàn", "Name", 2, true),
            UI.TemplateColumn<BidaTable>("Loại bàn", t => UI.Text(t.TableType switch
            {
                "pool" => "Pool (lỗ)",
                "carom" => "Carom (phăng)",
                "snooker" => "Snooker",
                _ => t.TableType
            }, 12, FontWeight.Regular), width: 150),
            UI.MoneyColumn<BidaTable>("Giá cố định / giờ", t => t.HourlyRate, 160, UI.Brand),
            UI.MoneyColumn<BidaTable>("Giá đang áp", t => t.CurrentRate, 150),
            UI.TemplateColumn<BidaTable>("Trạng thái", t => UI.StatusBadge(t.Status), 120),
            UI.TemplateColumn<BidaTable>("", t => UI.Row(4,
                UI.Button("Khung giá", () => PriceSlotsAsync(t), "link"),
                UI.ButtonIf(Session.CanManage, "Sửa", () => EditTableAsync(t), "link"),
                UI.ButtonIf(Session.CanManage, "Xoá", () => DeleteTableAsync(t), "link")), width: 220));
        table.MinHeight = 460;

        Border tip = UI.Card(UI.Col(8, UI.Heading("Cách tính giá"),
            UI.Wrap("Nếu bàn có khung giá theo giờ, hệ thống dùng khung giá khớp thời điểm mở bàn. Không có khung giá nào khớp thì dùng giá cố định của bàn. Cột “Giá đang áp” cho biết mức giá có hiệu lực ngay lúc này.",
                12.5, UI.InkMuted)), 16);
        return UI.Scroll(UI.Col(16, tip, table), 20);
    }

    /// <summary>
    /// Passing null creates a new table. Otherwise the form is prefilled from t and saves through
    /// the update call with t.Id.
    /// </summary>
    private async Task EditTableAsync(BidaTable? t)
    {
        bool isNew = t is null;
        TextBox name = UI.Input("Tên bàn (Bàn 1, Bàn VIP…)", t?.Name ?? "");
        string[] types = { "Pool (lỗ)", "Carom (phăng)", "Snooker" };
        // Maps the stored key to its combo label. A missing or unrecognised key preselects Pool,
        // so saving such a table without touching the combo stores pool.
        string typeLabel = t?.TableType switch { "pool" => types[0], "carom" => types[1], "snooker" => types[2], _ => types[0] };
        ComboBox type = UI.Combo(types, typeLabel, width: 200);
        TextBox rate = UI.MoneyBox(t?.HourlyRate ?? 0, width: 180);
        // New tables default to one past the current count, e.g. 6 when five tables are loaded.
        TextBox sort = UI.MoneyBox(t?.SortOrder ?? _tables.Count + 1, width: 120);

        if (!await Dialog.FormAsync(Owner!,
                isNew ? "Thêm bàn bida" : "Sửa bàn " + t!.Name,
                UI.Col(12,
                    UI.Field("Tên bàn *", name),
                    UI.FormRow(UI.Field("Loại bàn", type), UI.Field("Thứ tự hiển thị", sort)),
                    UI.Field("Giá cố định mỗi giờ *", rate),
                    UI.Faint("Có thể đặt thêm khung giá theo giờ sau khi lưu.")),
                "Lưu", 520,
                async () =>
                {
                    string n = (name.Text ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(n)) return "Vui lòng nhập tên bàn.";
                    double hourly = UI.ParseMoney(rate.Text);
                    if (hourly <= 0) return "Giá mỗi giờ phải lớn hơn 0.";
                    // Reverse of the label mapping above. Anything other than Carom or Snooker,
                    // including no selection, becomes pool.
                    string typeKey = (type.SelectedItem as string) switch
                    {
                        "Carom (phăng)" => "carom",
                        "Snooker" => "snooker",
                        _ => "pool"
                    };
                    // Display order goes through the money parser and is truncated to int.
                    int order = (int)UI.ParseMoney(sort.Text);
                    // API rejections are returned as the form's error text. Other exception types
                    // are not caught here.
                    try
                    {
                        if (isNew) await Api.BidaCreateTableAsync(n, typeKey, hourly, order);
                        else await Api.BidaUpdateTableAsync(t!.Id, n, typeKey, hourly, order);
                        return null;
                    }
                    catch (ApiException ex) { return ex.Message; }
                }))
        {
            return;
        }

        // Runs only after a confirmed save, so cancelling skips both the reload and the toast. The
        // toast re-reads the name box and shows the trimmed name just saved.
        await RefreshAsync(true);
        Notify(isNew ? "Đã thêm bàn bida." : "Đã lưu bàn " + (name.Text ?? "").Trim() + ".");
    }

    private async Task DeleteTableAsync(BidaTable t)
    {
        if (!await Dialog.ConfirmDeleteAsync(Owner!, "bàn “" + t.Name + "”"))
        {
            return;
        }
        // Reached only after the user confirms. RunAsync is given the delete call together with
        // its success message.
        await RunAsync(() => Api.BidaDeleteTableAsync(t.Id), "Đã xoá bàn.");
    }

    private async Task PriceSlotsAsync(BidaTable t)
    {
        List<BidaPriceSlot> slots;
        // Slots are fetched before the dialog opens. Any failure, not just an ApiException, shows
        // an error and the dialog is never opened.
        try { slots = await Api.BidaPriceSlotsAsync(t.Id); }
        catch (Exception ex) { await Dialog.ErrorAsync(Owner!, ex.Message); return; }

        StackPanel list = UI.Col(0);
        if (slots.Count == 0)
        {
            list.Children.Add(UI.Muted("Chưa có khung giá nào — bàn đang dùng giá cố định."));
        }
        foreach (BidaPriceSlot slot in slots)
        {
            // Name and time range stretch in the first column, while the rate and delete button
            // size to their content on the right.
            Grid row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            StackPanel info = UI.Col(1,
                UI.Text(slot.SlotName, 12.5, FontWeight.SemiBold),
                UI.Faint(slot.TimeRange + " · " + DayMaskLabel(slot.DayMask)));
            TextBlock rateText = UI.Text(Fmt.Money(slot.Rate) + "/giờ", 12.5, FontWeight.Bold, UI.Brand);
            Control remove = UI.IconButtonIf(Session.CanManage, "trash", async () =>
            {
                if (!await Dialog.ConfirmDeleteAsync(Owner!, "khung giá “" + slot.SlotName + "”"))
                {
                    return;
                }
                // A successful delete reloads the page data and shows a toast naming the slot. API
                // errors show an error dialog instead.
                try { await Api.BidaDeletePriceSlotAsync(slot.Id); await RefreshAsync(true); Notify("Đã xoá khung giá “" + slot.SlotName + "”."); }
                catch (ApiException ex) { await Dialog.ErrorAsync(Owner!, ex.Message); }
            }, "Xoá khung giá", UI.Danger);
            Grid.SetColumn(info, 0);
            Grid.SetColumn(rateText, 1);
            Grid.SetColumn(remove, 2);
            row.Children.Add(info);
            row.Children.Add(rateText);
            row.Children.Add(remove);
            list.Children.Add(new Border
            {
                Child = row,
                Padding = new Avalonia.Thickness(0, 8),
                BorderBrush = UI.LineSoft,
                BorderThickness = new Avalonia.Thickness(0, 0, 0, 1)
            });
        }

        TextBox slotName = UI.Input("Tên khung (Giờ vàng, Ca tối…)");
        TextBox start = UI.Input("HH:mm", "18:00", width: 110);
        TextBox end = UI.Input("HH:mm", "23:00", width: 110);
        // The new slot's rate starts at the table's fixed hourly price.
        TextBox rate = UI.MoneyBox(t.HourlyRate, width: 160);
        CheckBox alwaysBox = new CheckBox { Content = "Áp dụng tất cả các ngày trong tuần", IsChecked = true };
        CheckBox weekendOnly = new CheckBox { Content = "Chỉ cuối tuần (T7, CN)" };

        if (!await Dialog.FormAsync(Owner!, "Khung giá theo giờ — " + t.Name,
                UI.Col(12,
                    UI.Heading("Khung giá hiện có"),
                    list,
                    UI.Divider(),
                    UI.Heading("Thêm khung giá"),
                    UI.Field("Tên khung *", slotName),
                    UI.FormRow(UI.Field("Từ giờ", start), UI.Field("Đến giờ", end), UI.Field("Giá mỗi giờ", rate)),
                    alwaysBox,
                    weekendOnly,
                    UI.Faint("Khung giá qua đêm được hỗ trợ: ví dụ 22:00 → 02:00.")),
                "Thêm khung giá", 580,
                async () =>
                {
                    string n = (slotName.Text ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(n)) return "Nhập tên khung giá.";
                    // Times are trimmed, parsed as TimeSpan and sent as whole minutes, so the
                    // default 18:00 to 23:00 becomes 1080 and 1380. Start may be later than end,
                    // as in the overnight example 22:00 to 02:00, which becomes 1320 and 120.
                    if (!TimeSpan.TryParse((start.Text ?? "").Trim(), out TimeSpan fromT)) return "Giờ bắt đầu không hợp lệ.";
                    if (!TimeSpan.TryParse((end.Text ?? "").Trim(), out TimeSpan toT)) return "Giờ kết thúc không hợp lệ.";
                    double r = UI.ParseMoney(rate.Text);
                    if (r <= 0) return "Giá mỗi giờ phải lớn hơn 0.";
                    // The weekend box selects mask 96, which DayMaskLabel shows as weekend.
                    // Otherwise the all-days box gives 127, the whole week, and unticked it gives
                    // 31, Monday to Friday.
                    int mask = (weekendOnly.IsChecked ?? false)
                        ? 96
                        : (alwaysBox.IsChecked ?? false) ? 127 : 31;
                    try
                    {
                        await Api.BidaCreatePriceSlotAsync(t.Id, n, (int)fromT.TotalMinutes, (int)toT.TotalMinutes, r, mask);
                        return null;
                    }
                    catch (ApiException ex) { return ex.Message; }
                }))
        {
            return;
        }

        // As in the table editor, the reload and toast happen only after the add succeeded.
        await RefreshAsync(true);
        Notify("Đã thêm khung giá cho bàn " + t.Name + ".");
    }

    /// <summary>
    /// Turns a slot's day mask into a label for the slot list. Only 96, 31 and 127 have names; any
    /// other mask is shown as a custom selection.
    /// </summary>
    private static string DayMaskLabel(int mask) => mask switch
    {
        96 => "Cuối tuần",
        31 => "Thứ 2–6",
        127 => "Cả tuần",
        _ => "Tuỳ chọn"
    };
}
