/*
 * Loads the kitchen's order items, splits them into waiting, cooking and ready columns by exact
 * status string, and shows counters with the longest wait. Each ticket has one button that sends
 * the item to the next status, so a dish moves pending → preparing → ready → served. Build reads
 * only the list that FetchAsync last stored. The page reloads on the interval set in the session
 * settings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using Dock = Avalonia.Controls.Dock;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>Màn hình bếp: chia cột theo trạng thái, tự động sắp theo thời gian chờ.</summary>
public sealed class RestaurantKdsPage : PageBase
{
    /// <summary>
    /// Starts empty, so a Build before the first fetch shows the empty kitchen state.
    /// </summary>
    private List<KdsItem> _items = [];
    public RestaurantKdsPage(SessionService s) : base(s) { }
    protected override string PageTitle => "Màn hình bếp";
    protected override string PageSubtitle => "Món đang chờ chế biến, xếp theo thời gian gọi";
    protected override int AutoRefreshSeconds => Session.Settings.KdsRefreshSeconds;
    protected override Control[] HeaderActions() => [RefreshButton()];

    protected override async Task FetchAsync(CancellationToken ct) => _items = await Api.RKdsAsync(ct);

    protected override Control Build()
    {
        // Statuses must match exactly, so an item with any other status appears in no column. It
        // is still counted in the longest-wait tile and the empty check, which use the whole list.
        var pending = _items.Where(i => i.Status == "pending").ToList();
        var preparing = _items.Where(i => i.Status == "preparing").ToList();
        var ready = _items.Where(i => i.Status == "ready").ToList();

        // The longest-wait tile checks for an empty list first because Max throws on an empty
        // sequence.
        var kpis = UI.Row(20,
            UI.StatTile("Chờ chế biến", Fmt.Number(pending.Count), null, UI.Warning),
            UI.StatTile("Đang làm", Fmt.Number(preparing.Count), null, UI.Brand),
            UI.StatTile("Sẵn sàng ra món", Fmt.Number(ready.Count), null, UI.Success),
            UI.StatTile("Chờ lâu nhất", _items.Count == 0 ? "—" : Fmt.Duration(_items.Max(i => i.WaitMinutes)), "Tính từ lúc gọi món", UI.Danger));

        // With no items, the three-column board is replaced by an empty-state message under the
        // counters.
        if (_items.Count == 0)
            return UI.Scroll(UI.Col(16, kpis, UI.Empty("Bếp đang trống", "Chưa có món nào chờ chế biến.", "chef")));

        var board = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
        // The last two arguments give each column's button its target status and label. For
        // example, a waiting ticket's button sends "preparing".
        var colPending = Column("Chờ chế biến", pending, UI.Warning, "preparing", "Bắt đầu làm");
        var colPrep = Column("Đang chế biến", preparing, UI.Brand, "ready", "Xong món");
        var colReady = Column("Sẵn sàng ra món", ready, UI.Success, "served", "Đã phục vụ");
        // Only the middle column gets a horizontal margin, which leaves a 12-unit gap on each side
        // of it.
        colPrep.Margin = new Thickness(12, 0);
        Grid.SetColumn(colPending, 0); Grid.SetColumn(colPrep, 1); Grid.SetColumn(colReady, 2);
        board.Children.Add(colPending);
        board.Children.Add(colPrep);
        board.Children.Add(colReady);
        return UI.Scroll(UI.Col(16, kpis, board));
    }

    private Control Column(string title, List<KdsItem> items, IBrush color, string nextStatus, string actionLabel)
    {
        var list = UI.Col(10);
        // Oldest orders come first, so the dish that has waited longest sits at the top of its
        // column.
        foreach (var it in items.OrderBy(x => x.OrderedAt))
        {
            // The check is inclusive: 15 minutes counts as overdue and 14 does not. Overdue
            // tickets get red wait text and a 2-unit red border instead of a 1-unit neutral one.
            var overdue = it.WaitMinutes >= 15;  // quá 15' tô đỏ, để bếp biết ưu tiên
            var ticket = UI.Col(6,
                UI.Row(8, UI.Text(it.TableName, 13, FontWeight.Bold), UI.Badge($"Lượt {it.Round}", UI.LineSoft, UI.InkMuted), UI.Spacer(),
                    UI.Text(Fmt.Duration(it.WaitMinutes), 12, FontWeight.Bold, overdue ? UI.Danger : UI.InkMuted)),
                UI.Wrap($"{it.ItemName} × {it.Quantity}", 14),
                string.IsNullOrEmpty(it.Note) ? new Panel() : UI.Faint("Ghi chú: " + it.Note),
                UI.Button(actionLabel, () => UpdateAsync(it, nextStatus), "primary", true));
            list.Children.Add(new Border
            {
                Child = ticket,
                Padding = new Thickness(13, 11),
                Background = UI.Surface,
                BorderBrush = overdue ? UI.Danger : UI.Line,
                BorderThickness = new Thickness(overdue ? 2 : 1),
                CornerRadius = new CornerRadius(11)
            });
        }
        // An empty column shows a placeholder line instead of no tickets.
        if (items.Count == 0) list.Children.Add(UI.Muted("Không có món nào."));

        return UI.Card(UI.Col(12,
            UI.Row(8, UI.Text(title, 14, FontWeight.Bold, color), UI.Spacer(), UI.Badge(items.Count.ToString(), UI.LineSoft, UI.Ink)), list));
    }

    private async Task UpdateAsync(KdsItem item, string status)
    {
        // The status picks the success message. "ready", which the cooking column sends, has no
        // case of its own and gets the general "updated" text.
        await RunAsync(() => Api.RUpdateOrderItemStatusAsync(item.ItemId, status), status switch
        {
            "preparing" => $"Đang chế biến: {item.ItemName}.",
            "served" => $"Đã phục vụ: {item.ItemName}.",
            "cancelled" => $"Đã huỷ món: {item.ItemName}.",
            _ => $"Đã cập nhật: {item.ItemName}."
        });
    }
}
