/*
 * Shows the drug sales invoices for a date range, with summary totals and per-invoice actions to
 * reprint or return. The range lives in _from and _to, which FetchAsync passes to PSalesAsync;
 * Build reads the resulting _sales list to draw the stat tiles and the grid. The filter button
 * writes the typed dates back into those fields before asking for a refresh. A return goes through
 * a form dialog whose submit calls the API, and only a successful dialog reloads the list and
 * shows a notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using static WelraRex.Desktop.Controls.UI;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>
/// Pharmacy: lịch sử bán thuốc — tra hoá đơn, in lại bill, hoàn trả hoá đơn.
/// </summary>
public sealed class PharmacySalesPage : PageBase
{
    /// <summary>
    /// Replaced as a whole on each fetch; it starts empty, so Build shows the empty state until
    /// data has loaded.
    /// </summary>
    private List<PharmacySaleRow> _sales = new();
    private string _from;
    private string _to;

    public PharmacySalesPage(SessionService s) : base(s)
    {
        // The default range runs from seven days ago to today, both as yyyy-MM-dd strings, which
        // is the format sent to PSalesAsync.
        _from = DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd");
        _to = DateTime.Today.ToString("yyyy-MM-dd");
    }

    protected override string PageTitle => "Lịch sử bán thuốc";
    protected override string PageSubtitle => "Tra cứu hoá đơn, in lại phiếu và xử lý hoàn trả";

    protected override Control[] HeaderActions() => new Control[] { RefreshButton() };

    protected override async Task FetchAsync(CancellationToken ct)
        => _sales = await Api.PSalesAsync(_from, _to, ct);

    protected override Control Build()
    {
        var fromBox = Input("Từ ngày", _from, 150);
        var toBox = Input("Đến ngày", _to, 150);
        var filter = PrimaryButton("Lọc", () =>
        {
            // The dates are only trimmed, not parsed, so PSalesAsync receives exactly what was
            // typed.
            _from = (fromBox.Text ?? "").Trim();
            _to = (toBox.Text ?? "").Trim();
            _ = RefreshAsync();
        });

        // The totals are summed over the loaded list, so they always match the rows in the grid;
        // with no invoices every tile shows zero.
        var stats = Row(20,
            StatTile("Số hoá đơn", Fmt.Number(_sales.Count)),
            StatTile("Doanh thu", Fmt.Money(_sales.Sum(s => s.Total)), accent: Brand),
            StatTile("Đã thu", Fmt.Money(_sales.Sum(s => s.Paid)), accent: Success),
            StatTile("Còn nợ", Fmt.Money(_sales.Sum(s => s.Debt)), accent: Warning));

        var filterCard = Card(Row(10, Field("Từ ngày", fromBox), Field("Đến ngày", toBox), Field(" ", filter)));
        // The filter card and tiles stay visible in the empty state so the user can widen the
        // range and try again.
        if (_sales.Count == 0)
            return Scroll(Col(16, filterCard, stats, Empty("Không có hoá đơn trong khoảng này", icon: "files")));

        var grid = Table(_sales, new DataGridColumn[]
        {
            Column("Số HĐ", nameof(PharmacySaleRow.InvoiceNo), 150),
            TemplateColumn<PharmacySaleRow>("Thời gian", s => Text(Fmt.DateTime(s.IssuedAt), 12), 150),
            Column("Khách hàng", nameof(PharmacySaleRow.CustomerName), 2, true),
            TemplateColumn<PharmacySaleRow>("Số khoản", s => Text(s.ItemCount + " loại", 12), 100),
            MoneyColumn<PharmacySaleRow>("Tổng tiền", s => s.Total, 140, Brand),
            MoneyColumn<PharmacySaleRow>("Đã thu", s => s.Paid, 130),
            MoneyColumn<PharmacySaleRow>("Còn nợ", s => s.Debt, 120, Warning),
            TemplateColumn<PharmacySaleRow>("Trạng thái", s => StatusBadge(s.Status), 130),
            TemplateColumn<PharmacySaleRow>("", s => Row(4,
                Button("In lại", () => _ = ReceiptAsync(s), variant: "link"),
                ButtonIf(Session.CanManage && s.Status != "returned", "Trả hàng", () => _ = ReturnAsync(s), variant: "link")), 160),
        });
        grid.MinHeight = 440;

        return Scroll(Col(16, filterCard, stats, grid));
    }

    /// <summary>
    /// Fetches the receipt text from the backend and passes it with the invoice number, total and
    /// time to ShowBackendBillAsync. Because the button starts this call and discards the task, any
    /// exception is caught here and shown in an error dialog.
    /// </summary>
    private async Task ReceiptAsync(PharmacySaleRow s)
    {
        try
        {
            var text = await Api.PReceiptAsync(s.Id);
            await ShowBackendBillAsync("Hoá đơn " + s.InvoiceNo, text, s.InvoiceNo, s.Total, s.IssuedAt);
        }
        catch (Exception ex) { await Dialog.ErrorAsync(Owner, ex.Message); }
    }

    /// <summary>
    /// The Return button is built only for managers and is hidden once an invoice's status is
    /// "returned", so this page never offers a second return for the same invoice.
    /// </summary>
    private async Task ReturnAsync(PharmacySaleRow s)
    {
        var reason = Input("Lý do hoàn trả", "", double.NaN);
        var result = await Dialog.FormAsync(Owner, "Hoàn trả hoá đơn " + s.InvoiceNo, Col(12,
            Wrap("Thuốc sẽ được nhập trở lại kho theo đúng lô đã xuất và tiền được hoàn cho khách.", 13),
            SalesHistoryPage.Row("Tổng tiền", Fmt.Money(s.Total)),
            Field("Lý do *", reason)), "Hoàn trả", validate: async () =>
        {
            // The submit callback returns a message when the reason is blank or the API raises an
            // ApiException, and returns null after a successful return call.
            if (string.IsNullOrWhiteSpace(reason.Text)) return "Vui lòng nhập lý do hoàn trả.";
            try
            {
                await Api.PReturnSaleAsync(s.Id, new { reason = (reason.Text ?? "").Trim() });
                return null;
            }
            catch (Core.Api.ApiException ex) { return ex.Message; }
        });
        // Reloads with RefreshAsync(true) only when the dialog reports success, so the returned
        // invoice shows its new status.
        if (result) { await RefreshAsync(true); Notify("Đã hoàn trả hoá đơn."); }
    }
}
