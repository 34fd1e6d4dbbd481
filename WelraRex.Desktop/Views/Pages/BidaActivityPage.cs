/*
 * Loads the staff action log and shows a per-staff summary above a full table. Summary tiles and
 * the table's action badges use the same case-insensitive "cancel" substring test to flag
 * cancellations. ActionLabel turns known action codes into display labels and shows any unknown
 * code unchanged.
 */
using Avalonia.Controls;
using Avalonia.Media;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using static WelraRex.Desktop.Controls.UI;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>Audit trail — which staff member did what at the tables.</summary>
public sealed class BidaActivityPage : PageBase
{
    /// <summary>
    /// Replaced on every fetch, and read by Build.
    /// </summary>
    private List<BidaActivityEvent> _events = [];

    public BidaActivityPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Nhật ký nhân viên";
    protected override string PageSubtitle => "Mọi thao tác mở bàn, huỷ phiên, giảm giá đều được ghi lại";
    protected override Control[] HeaderActions() => new Control[] { RefreshButton() };

    protected override async Task FetchAsync(CancellationToken ct)
        => _events = await Api.BidaActivityAsync("", ct);

    protected override Control Build()
    {
        // With no events, only the empty placeholder is returned, without summary tiles or
        // scrolling.
        if (_events.Count == 0)
            return Empty("Chưa có thao tác nào được ghi nhận", icon: "eye");

        // Per-staff summary tiles.
        var byStaff = _events.GroupBy(e => e.StaffName)
            .Select(g => (Name: g.Key, Count: g.Count(),
                          Cancels: g.Count(x => x.Action.Contains("cancel", StringComparison.OrdinalIgnoreCase))))
            .OrderByDescending(x => x.Count).ToList();
        // Staff are ranked by total actions, and only the top six get tiles. For example, a staff
        // member with 10 actions, 2 of them cancels, gets a tile noting 2 cancels with the warning
        // accent.
        var summary = CardGrid(12);
        foreach (var st in byStaff.Take(6))
            summary.Children.Add(StatTile(string.IsNullOrEmpty(st.Name) ? "Không rõ" : st.Name,
                $"{Fmt.Number(st.Count)} thao tác",
                st.Cancels > 0 ? $"{st.Cancels} lần huỷ phiên" : "Không có huỷ phiên",
                st.Cancels > 0 ? Warning : Ink));

        // An action counts as a cancel whenever its code contains "cancel" in any case, so codes
        // ActionLabel does not know are still flagged.
        var table = Table(_events,
            TemplateColumn<BidaActivityEvent>("Thời gian",
                e => Text(Fmt.DateTime(e.CreatedAt), 12), 150, false),
            Column("Nhân viên", nameof(BidaActivityEvent.StaffName), 160),
            Column("Bàn", nameof(BidaActivityEvent.TableName), 110),
            // Arbitrary codes like `cancel_session` are humanised at display time.
            TemplateColumn<BidaActivityEvent>("Thao tác", e => Badge(ActionLabel(e.Action),
                e.Action.Contains("cancel", StringComparison.OrdinalIgnoreCase) ? DangerSoft : LineSoft,
                e.Action.Contains("cancel", StringComparison.OrdinalIgnoreCase) ? Danger : Ink), 160, false),
            MoneyColumn<BidaActivityEvent>("Số tiền", e => e.Amount, width: 130),
            Column("Chi tiết", nameof(BidaActivityEvent.Detail), 2, true));

        table.MinHeight = 440;
        return Scroll(Col(16, summary, table), 20);
    }

    /// <summary>
    /// Codes outside this list are displayed as raw text.
    /// </summary>
    private static string ActionLabel(string action) => action switch
    {
        "open_session" or "open" => "Mở bàn",
        "pay_session" or "pay" => "Thanh toán",
        "cancel_session" or "cancel" => "Huỷ phiên",
        "transfer_session" or "transfer" => "Chuyển bàn",
        "add_order" => "Gọi đồ",
        "delete_order" => "Xoá món",
        _ => action
    };
}
