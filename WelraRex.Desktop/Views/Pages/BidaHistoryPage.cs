/*
 * Shows past table sessions for the status picked in the header and derives summary totals from
 * them. The dropdown stores its label and triggers a refresh. FetchAsync maps that label to a
 * backend status code and reloads the list. Build then turns the loaded list into stat tiles and a
 * table whose last column opens a session's receipt.
 */
using Avalonia.Controls;
using Avalonia.Media;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using static WelraRex.Desktop.Controls.UI;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>Per-table session history from the backend.</summary>
public sealed class BidaHistoryPage : PageBase
{
    /// <summary>
    /// Replaced as a whole on every fetch, and read by Build.
    /// </summary>
    private List<BidaSession> _sessions = [];
    /// <summary>
    /// Holds the visible dropdown label, not a backend code, and falls back to the first label when
    /// the selection is null.
    /// </summary>
    private string _status = "Tất cả";

    public BidaHistoryPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Lịch sử phiên chơi";
    protected override string PageSubtitle => "Toàn bộ phiên đã kết thúc, doanh thu và công nợ theo bàn";

    protected override Control[] HeaderActions() => new Control[]
    {
        Combo(["Tất cả", "Đã thanh toán", "Đang chơi", "Đã huỷ"], _status, 160, v
            => { _status = v ?? "Tất cả"; RefreshAsync(false); }),
        RefreshButton()
    };

    protected override async Task FetchAsync(CancellationToken ct)
    {
        // Maps the three specific labels to backend codes; every other label, including the
        // default one, falls to the last arm.
        var status = _status switch
        {
            "Đã thanh toán" => "completed",
            "Đang chơi" => "active",
            "Đã huỷ" => "cancelled",
            _ => ""
        };
        _sessions = await Api.BidaSessionsAsync(status, "", 200, ct);
    }

    protected override Control Build()
    {
        // Cancelled sessions count toward the session total but not toward any money tile. For
        // example, three sessions with one cancelled give a count of 3 and revenue from only the
        // other two.
        var billed = _sessions.Where(s => s.Status != "cancelled").ToList();
        // Compares each session's start date in its own offset with the local current date.
        var today = billed.Where(s => s.StartedAt.Date == DateTimeOffset.Now.Date).ToList();
        var stats = Row(20,
            StatTile("Số phiên", Fmt.Number(_sessions.Count)),
            StatTile("Doanh thu", Fmt.Money(billed.Sum(s => s.TotalAmount)), accent: Brand),
            StatTile("Hôm nay", Fmt.Money(today.Sum(s => s.TotalAmount)), $"{today.Count} phiên", Success),
            StatTile("Còn nợ", Fmt.Money(billed.Sum(s => s.DebtAmount)), accent: Warning));

        // The stat tiles are still shown when the list is empty, so every figure reads zero.
        if (_sessions.Count == 0)
            return Scroll(Col(16, stats,
                Empty("Chưa có phiên chơi nào", icon: "receipt")), 20);

        // Duration prefers DurationMinutes and uses ElapsedMinutes only when it is null. The staff
        // column prefers the closer, then the opener.
        var table = Table(_sessions,
            Column("Mã phiên", nameof(BidaSession.SessionNumber), 140),
            Column("Bàn", nameof(BidaSession.TableName), 110),
            TemplateColumn<BidaSession>("Bắt đầu", s => Text(Fmt.DateTime(s.StartedAt), 12), 140, false),
            TemplateColumn<BidaSession>("Thời lượng",
                s => Text(Fmt.Duration(s.DurationMinutes ?? s.ElapsedMinutes), 12, FontWeight.SemiBold), 100, false),
            MoneyColumn<BidaSession>("Tiền giờ", s => s.TimeAmount),
            MoneyColumn<BidaSession>("Đồ ăn/uống", s => s.ExtraAmount),
            MoneyColumn<BidaSession>("Giảm giá", s => s.DiscountAmount, width: 110),
            MoneyColumn<BidaSession>("Tổng thu", s => s.TotalAmount, width: 130, accent: Brand),
            MoneyColumn<BidaSession>("Còn nợ", s => s.DebtAmount, width: 110, accent: Warning),
            TemplateColumn<BidaSession>("Khách", s => Text(
                string.IsNullOrEmpty(s.CustomerName) ? "Khách lẻ" : s.CustomerName, 12), 150, false),
            TemplateColumn<BidaSession>("Nhân viên", s => Text(s.ClosedByName ?? s.OpenedByName ?? "", 12),
                140, false),
            TemplateColumn<BidaSession>("Trạng thái", s => StatusBadge(s.Status), 130, false),
            TemplateColumn<BidaSession>("", s => Button("Phiếu",
                () => ReceiptAsync(s), "link", true), 80, false));

        table.MinHeight = 460;
        return Scroll(Col(16, stats, table), 20);
    }

    /// <summary>
    /// Any failure while loading or showing the bill is shown in an error dialog rather than
    /// propagated.
    /// </summary>
    private async Task ReceiptAsync(BidaSession s)
    {
        try
        {
            var bill = await Api.BidaReceiptAsync(s.Id);
            // The header, number, total and start time come from the listed session rather than
            // from the fetched bill.
            await ShowBackendBillAsync($"Phiếu tính tiền — {s.TableName}", bill,
                s.SessionNumber, s.TotalAmount, s.StartedAt);
        }
        catch (Exception ex) { await Dialog.ErrorAsync(Owner, ex.Message); }
    }
}
