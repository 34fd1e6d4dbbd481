/*
 * Lists every drug batch with its system stock and lets managers record a physically counted
 * quantity along with a reason. FetchAsync loads all batches once, and Rebuild filters them
 * locally by drug name or batch number, swapping only the table inside Host so the search box
 * stays in place. The adjustment dialog previews the difference as the user types and, after a
 * successful submit, forces a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using static WelraRex.Desktop.Controls.UI;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>
/// Pharmacy: kiểm kê kho — đếm tồn thực tế theo từng lô và điều chỉnh chênh lệch.
/// </summary>
public sealed class PharmacyStockTakePage : PageBase
{
    private List<DrugBatch> _batches = new();
    private string _search = "";

    public PharmacyStockTakePage(SessionService s) : base(s) { }

    protected override string PageTitle => "Kiểm kê kho";
    protected override string PageSubtitle => "Đếm tồn thực tế theo từng lô và điều chỉnh chênh lệch";

    protected override Control[] HeaderActions() => new Control[] { RefreshButton() };

    protected override async Task FetchAsync(CancellationToken ct)
        => _batches = await Api.PBatchesAsync("", ct);

    protected override Control Build()
    {
        var search = SearchBox("Tìm theo tên thuốc hoặc số lô…", v => { _search = v; Rebuild(); }, 320);
        // Rebuild fills Host before Host is placed in the layout, so the first render already
        // shows the table or the empty state.
        Rebuild();
        return Scroll(Col(16, Card(Field("Tìm kiếm", search)), Host));
    }

    private void Rebuild()
    {
        // A batch is shown when either its product name or its batch number matches the search
        // text.
        var view = _batches.Where(b => Fmt.Match(b.ProductName, _search) || Fmt.Match(b.BatchNo, _search)).ToList();
        Host.Content = view.Count == 0
            ? Empty("Chưa có lô hàng nào", "Nhập thuốc theo lô để bắt đầu kiểm kê.", "clipboard-list")
            : Table(view, new DataGridColumn[]
            {
                Column("Thuốc", nameof(DrugBatch.ProductName), 2, true),
                Column("Số lô", nameof(DrugBatch.BatchNo), 140),
                TemplateColumn<DrugBatch>("Hạn dùng", b => ExpiryText(b), 140),
                TemplateColumn<DrugBatch>("Tồn hệ thống", b => Text(Fmt.Qty(b.QtyBase), 12.5, FontWeight.SemiBold), 130),
                MoneyColumn<DrugBatch>("Giá vốn", b => b.UnitCost, 130),
                TemplateColumn<DrugBatch>("", b => ButtonIf(Session.CanManage, "Điều chỉnh", () => _ = AdjustAsync(b), variant: "link"), 130),
            });
        // Only the grid gets a minimum height; the empty-state control keeps its natural size.
        if (Host.Content is DataGrid g) g.MinHeight = 460;
    }

    internal static Control ExpiryText(DrugBatch b)
    {
        if (b.ExpiryDate is null) return Text("—", 12, color: InkFaint);
        // Uses the server's DaysToExpiry when present; otherwise it takes the whole days until
        // expiry, truncated, so 90.7 days becomes 90.
        var days = b.DaysToExpiry ?? (int)(b.ExpiryDate.Value - DateTimeOffset.Now).TotalDays;
        // Expired takes precedence over the day count. For example, 45 days gives " (45 ngày)" in
        // Warning, 200 days gives no tag in Ink, and an expired batch gives Danger.
        var color = b.IsExpired ? Danger : days <= 90 ? Warning : Ink;
        var tag = b.IsExpired ? " (hết hạn)" : days <= 90 ? $" ({days} ngày)" : "";
        return Text(Fmt.Date(b.ExpiryDate.Value) + tag, 12, FontWeight.SemiBold, color);
    }

    private async Task AdjustAsync(DrugBatch b)
    {
        // Prefilled with the system quantity, so the difference starts at zero.
        var actual = MoneyBox(b.QtyBase, 160);
        var note = Input("Lý do chênh lệch", "", double.NaN);
        var diffText = Muted("");
        void UpdateDiff()
        {
            // The counted quantity minus the system quantity; for example, counting 105 against
            // 100 gives +5 in Success, and counting 95 gives a difference of -5 in Danger.
            var diff = UI.ParseMoney(actual.Text) - b.QtyBase;
            diffText.Text = diff == 0 ? "Không có chênh lệch." : "Chênh lệch: " + (diff > 0 ? "+" : "") + Fmt.Qty(diff);
            diffText.Foreground = diff > 0 ? Success : (diff < 0 ? Danger : InkMuted);
        }
        actual.TextChanged += (_, __) => UpdateDiff();
        // Run once so the difference line has text before the dialog opens.
        UpdateDiff();
        var result = await Dialog.FormAsync(Owner, "Điều chỉnh tồn lô " + b.BatchNo, Col(12,
            SalesHistoryPage.Row("Thuốc", b.ProductName),
            SalesHistoryPage.Row("Số lô", b.BatchNo),
            SalesHistoryPage.Row("Tồn hệ thống", Fmt.Qty(b.QtyBase)),
            Divider(),
            Field("Tồn đếm thực tế *", actual),
            diffText,
            Field("Lý do *", note)), "Điều chỉnh", validate: async () =>
        {
            // A reason is required; the value sent is the counted quantity itself, not the
            // difference.
            if (string.IsNullOrWhiteSpace(note.Text)) return "Vui lòng ghi lý do chênh lệch.";
            try
            {
                await Api.PStockTakeAsync(b.Id, UI.ParseMoney(actual.Text), (note.Text ?? "").Trim());
                return null;
            }
            catch (ApiException ex) { return ex.Message; }
        });
        // Reloads only after a successful submit, so the table shows the adjusted stock.
        if (result) { await RefreshAsync(true); Notify("Đã điều chỉnh tồn kho."); }
    }
}
