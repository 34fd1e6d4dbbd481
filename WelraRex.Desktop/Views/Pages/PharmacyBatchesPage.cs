/*
 * Loads the batch list, then builds a search card, four summary tiles and a batch table placed in
 * Host. The tiles are computed in Build from every batch, so typing in the search box changes only
 * the table, which Rebuild refills. Rows are sorted by earliest expiry. Managers get a per-row
 * write-off button that opens a dialog, checks quantity and reason, posts the write-off, then
 * forces a reload so the tiles and table show the reduced stock.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using UI = WelraRex.Desktop.Controls.UI;
using Dialog = WelraRex.Desktop.Controls.Dialog;

namespace WelraRex.Desktop.Views.Pages;

public sealed class PharmacyBatchesPage : PageBase
{
    private List<DrugBatch> _batches = [];
    private string _search = "";

    public PharmacyBatchesPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Lô & Hạn dùng";
    protected override string PageSubtitle => "Tồn kho theo số lô, ngày sản xuất và hạn sử dụng";

    protected override Control[] HeaderActions() => [RefreshButton()];

    protected override async Task FetchAsync(CancellationToken ct)
        => _batches = await Api.PBatchesAsync(ct: ct);

    protected override Control Build()
    {
        var search = UI.SearchBox("Tìm theo tên thuốc hoặc số lô…", v => { _search = v; Rebuild(); }, 320);
        int expired = _batches.Count(b => b.IsExpired);
        // The `is <= 90` pattern is false when DaysToExpiry is null, so batches without a computed
        // expiry are never counted as near-expiry, and expired batches are excluded first so no
        // batch is counted in both tiles.
        int near = _batches.Count(b => !b.IsExpired && b.DaysToExpiry is <= 90);

        var stats = UI.Row(20,
            UI.StatTile("Tổng số lô", Fmt.Number(_batches.Count)),
            UI.StatTile("Giá trị tồn", Fmt.Money(_batches.Sum(b => b.QtyBase * b.UnitCost)), null, UI.Brand),
            UI.StatTile("Cận date (≤90 ngày)", Fmt.Number(near), null, UI.Warning),
            UI.StatTile("Đã hết hạn", Fmt.Number(expired), null, UI.Danger));

        // Host is filled here before it is returned, so the table is present on first display;
        // later search changes call Rebuild alone.
        Rebuild();
        return UI.Scroll(UI.Col(16,
            UI.Card(UI.Field("Tìm kiếm", search), 14),
            stats,
            Host), 20);
    }

    private void Rebuild()
    {
        var rows = _batches
            .Where(b => Fmt.Match(b.ProductName, _search) || Fmt.Match(b.BatchNo, _search))
            .OrderBy(b => b.ExpiryDate ?? DateTimeOffset.MaxValue)
            .ToList();

        Host.Content = rows.Count == 0
            ? UI.Empty("Chưa có lô hàng nào", "Nhập thuốc theo lô ở mục “Nhập thuốc”.", "tag")
            : UI.Table(rows,
                UI.Column("Thuốc", "ProductName", 2, true),
                UI.Column("Số lô", "BatchNo", 140),
                UI.TemplateColumn<DrugBatch>("NSX", b => UI.Text(b.MfgDate is null ? "—" : Fmt.Date(b.MfgDate.Value), 12), 110),
                UI.TemplateColumn<DrugBatch>("Hạn dùng", PharmacyStockTakePage.ExpiryText, 170),
                UI.TemplateColumn<DrugBatch>("Tồn", b => UI.Text(Fmt.Qty(b.QtyBase), 12.5, FontWeight.SemiBold), 100),
                UI.TemplateColumn<DrugBatch>("Đã nhập", b => UI.Text(Fmt.Qty(b.ReceivedQtyBase), 12), 110),
                UI.MoneyColumn<DrugBatch>("Giá vốn", b => b.UnitCost, 130),
                UI.MoneyColumn<DrugBatch>("Giá trị", b => b.QtyBase * b.UnitCost, 140, UI.Brand),
                UI.TemplateColumn<DrugBatch>("", b => UI.ButtonIf(Session.CanManage && b.QtyBase > 0, "Huỷ lô", () => DisposeAsync(b)), 110));

        // The minimum height applies only when the table is shown, not the empty-state
        // placeholder.
        if (Host.Content is DataGrid g) g.MinHeight = 460;
    }

    private async Task DisposeAsync(DrugBatch b)
    {
        var qty = UI.MoneyBox(b.QtyBase, 160);
        var reason = UI.Input("Lý do huỷ (hết hạn, hỏng, thu hồi…)");

        var ok = await Dialog.FormAsync(Owner!, "Huỷ lô " + b.BatchNo, UI.Col(12,
            SalesHistoryPage.Row("Thuốc", b.ProductName),
            SalesHistoryPage.Row("Tồn hiện tại", Fmt.Qty(b.QtyBase)),
            SalesHistoryPage.Row("Hạn dùng", b.ExpiryDate is null ? "—" : Fmt.Date(b.ExpiryDate.Value)),
            UI.Divider(),
            UI.Field("Số lượng huỷ *", qty),
            UI.Field("Lý do *", reason),
            UI.Faint("Số lượng huỷ được ghi vào sổ và trừ khỏi tồn kho, không thể hoàn tác.")), "Huỷ lô", 500,
            async () =>
            {
                // A non-null string returned here is the error message for the form; null is
                // returned only after the write-off call completes without ApiException.
                double n = UI.ParseMoney(qty.Text);
                if (n <= 0) return "Số lượng huỷ phải lớn hơn 0.";
                // The quantity may equal the stock but not exceed it: with QtyBase 50, entering 50
                // passes while 60 is rejected.
                if (n > b.QtyBase) return "Số lượng huỷ vượt quá tồn của lô.";
                if (string.IsNullOrWhiteSpace(reason.Text)) return "Vui lòng nhập lý do huỷ.";
                // Only ApiException is turned into a message; any other exception propagates out
                // of the callback.
                try { await Api.PDisposeBatchAsync(b.Id, n, reason.Text!.Trim()); return null; }
                catch (ApiException ex) { return ex.Message; }
            });
        // The forced refresh reloads all batches, because the write-off changes both the row's
        // stock and the value totals.
        if (ok) { await RefreshAsync(true); Notify("Đã ghi nhận huỷ lô."); }
    }
}
